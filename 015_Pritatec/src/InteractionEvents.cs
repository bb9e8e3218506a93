/*
 * Re-raises a sibling BaseGrabbable's grab, release and hover callbacks as inspector-assignable
 * UnityEvents. OnEnable looks up the component and subscribes four forwarders, and OnDisable
 * removes the same four, so each enable and disable cycle leaves no extra subscription behind.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    [RequireComponent(typeof(Interactable))]
    public class InteractionEvents : MonoBehaviour
    {
        public UnityEvent OnGrabbedEvent;
        public UnityEvent OnReleasedEvent;
        public UnityEvent OnHoverStartEvent;
        public UnityEvent OnHoverEndEvent;
        private BaseGrabbable interactable;


        void OnEnable()
        {
            Debug.LogWarning("This Class is DEPRECATED - please use Events on BaseGrabbable!", this.gameObject);
            interactable = GetComponent<BaseGrabbable>();
            interactable.OnGrabbed += ForwardOnGrabbed;
            interactable.OnReleased += ForwardOnReleased;
            interactable.OnHoverStart += ForwardOnHoverStart;
            interactable.OnHoverEnd += ForwardOnHoverEnd;
        }

        void OnDisable()
        {
            // interactable stays null if OnEnable never ran or found no BaseGrabbable, so this
            // guard prevents a null dereference during teardown.
            if (interactable != null)
            {
                interactable.OnGrabbed -= ForwardOnGrabbed;
                interactable.OnReleased -= ForwardOnReleased;
                interactable.OnHoverStart -= ForwardOnHoverStart;
                interactable.OnHoverEnd -= ForwardOnHoverEnd;
            }
        }
        
        /// <summary>
        /// The controller and interactable arguments are dropped because the UnityEvents take no
        /// parameters. ?. skips an event field that was never assigned.
        /// </summary>
        void ForwardOnGrabbed(SYLERIX_Controller c, Interactable i){ OnGrabbedEvent?.Invoke(); }
        void ForwardOnReleased(SYLERIX_Controller c, Interactable i){ OnReleasedEvent?.Invoke(); }
        void ForwardOnHoverStart(SYLERIX_Controller c, Interactable i){ OnHoverStartEvent?.Invoke(); }
        void ForwardOnHoverEnd(SYLERIX_Controller c, Interactable i){ OnHoverEndEvent?.Invoke(); }
    }
}
