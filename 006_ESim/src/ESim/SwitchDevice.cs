/*
 * Opens or closes a group of conductors together. Start applies isClosedOnStart once. After that,
 * SwitchAllConductors pushes a single state to every conductor, records it in isSwitchedOn and
 * then fires OnSwitchedOn or OnSwitchedOff.
 */
using System.Collections.Generic;
using UnityEngine;
namespace ESim
{
    public class SwitchDevice : MonoBehaviour
    {
        [Tooltip("Is this SwitchDevice closed at the start of the scene?")]
        [SerializeField]
        private bool isClosedOnStart = true;
        [Tooltip("Is this SwitchDevice conducting power?")]
        public bool isSwitchedOn;
        [Tooltip("Assign all Conductors that this device shall switch.")]
        public List<Conductor> deviceConductors = new List<Conductor>();

        public UnityEngine.Events.UnityEvent OnSwitchedOn;
        public UnityEngine.Events.UnityEvent OnSwitchedOff;

        void Start()
        {
            // An empty list is only logged; the switch state is still set and the event still
            // fires.
            if (deviceConductors.Count == 0)
                Debug.Log("<color=white>ConductorDevice: </white>"
                    + "There are no conductors assigned to <color=yellow>" + this.name + "</color>.");

            SwitchAllConductors(isClosedOnStart);
        }

        public void SwitchAllConductors(bool isClosed)
        {
            foreach (Conductor conductor in deviceConductors)
            {
                conductor.SwitchConductor(isClosed);
            }
            // Set after all the conductors are switched and before the events fire, so listeners
            // read the new state.
            isSwitchedOn = isClosed;
            if (isClosed)
                OnSwitchedOn?.Invoke();
            else
                OnSwitchedOff?.Invoke();
        }
    }
}
