// Stand-in for the Fusion XR zone addon's Zone (Fusion.XR.Zone): a voice zone's Photon Voice interest group and size, as data.
using UnityEngine;

namespace Fusion.XR.Zone
{
    public partial class Zone : MonoBehaviour
    {
        /// <summary>The voice interest group players inside the zone talk and listen in.</summary>
        public byte PhotonVoiceInterestGroup;
        /// <summary>The zone's radius in metres.</summary>
        public float size = 1f;
    }
}
