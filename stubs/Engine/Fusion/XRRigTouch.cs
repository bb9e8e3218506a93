// Stand-in for the Fusion XR Shared addon's hand and touch pieces (Fusion.XR.Shared.Rig): HardwareHand, and Touchable, whose touch callbacks a subclass overrides.
using UnityEngine;

namespace Fusion.XR.Shared.Rig
{
    /// <summary>A hand of the local hardware rig.</summary>
    public partial class HardwareHand : MonoBehaviour { }

    /// <summary>Something a toucher (any component) can touch.</summary>
    public partial class Touchable : MonoBehaviour
    {
        public virtual void OnTouchStart(Component toucher) { }
        public virtual void OnTouchStay(Component toucher) { }
        public virtual void OnTouchEnd(Component toucher) { }
    }
}
