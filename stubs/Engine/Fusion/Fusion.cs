// Stand-in for the few Photon Fusion types the interaction and player-rig parts name: a network object (one local peer, which holds state authority) and the XR hardware rig.
using UnityEngine;

namespace Fusion
{
    public partial class NetworkObject : MonoBehaviour
    {
        /// <summary>Offline there is one peer, and it owns the state.</summary>
        public bool HasStateAuthority => true;
    }
}

namespace Fusion.XR.Shared.Rig
{
    public partial class HardwareRig : MonoBehaviour { }
}
