/*
 * A UnityEvent that carries a bool, so inspector listeners receive the toggle state.
 */
using UnityEngine.Events;

namespace Pritatec
{
    [System.Serializable]
    public class FlipSwitchToggleEvent : UnityEvent<bool>
    {
    }
}
