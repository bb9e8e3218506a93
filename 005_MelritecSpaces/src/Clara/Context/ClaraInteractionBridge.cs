/*
 * Forwards grab, release, hover-start and hover-end events from components on its own GameObject
 * to the current ClaraFocusTracker instance. Awake caches the components, OnEnable subscribes to
 * their events, and OnDisable removes the same handlers. Each handler passes this GameObject
 * rather than the event's interactable argument. When no tracker instance exists, the call does
 * nothing.
 */
using UnityEngine;
using Melritec.Spaces.ClaraContext;
using Pritatec;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Bridges Pritatec BaseGrabbable/Interactable events to ClaraFocusTracker.
    /// Attach alongside BaseGrabbable and/or Interactable components.
    /// Requires a ClaraContextProvider on the same GameObject.
    /// </summary>
    public class ClaraInteractionBridge : MonoBehaviour
    {
        #region Private Fields

        private ClaraContextProvider contextProvider;
        private BaseGrabbable grabbable;
        private Interactable interactable;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// Runs before OnEnable, so the subscriptions below see these cached references; a
        /// component added after Awake is not picked up.
        /// </summary>
        private void Awake()
        {
            contextProvider = GetComponent<ClaraContextProvider>();
            grabbable = GetComponent<BaseGrabbable>();
            interactable = GetComponent<Interactable>();
        }

        private void OnEnable()
        {
            // The null checks let the bridge sit on objects that carry only one of the two
            // components.
            if (grabbable != null)
            {
                grabbable.OnGrabbed += HandleGrabbed;
                grabbable.OnReleased += HandleReleased;
            }

            if (interactable != null)
            {
                interactable.OnHoverStart += HandleHoverStart;
                interactable.OnHoverEnd += HandleHoverEnd;
            }
        }

        /// <summary>
        /// Removing the same method groups stops a disabled object from reporting to the tracker
        /// and prevents duplicate handlers when it is enabled again.
        /// </summary>
        private void OnDisable()
        {
            if (grabbable != null)
            {
                grabbable.OnGrabbed -= HandleGrabbed;
                grabbable.OnReleased -= HandleReleased;
            }

            if (interactable != null)
            {
                interactable.OnHoverStart -= HandleHoverStart;
                interactable.OnHoverEnd -= HandleHoverEnd;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Attaches to Pritatec grab and hover events and forwards them to the tracker's notify
        /// methods; the tracker ignores the object if it has no ClaraContextProvider.
        /// </summary>
        private void HandleGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            // The right controller maps to slot 0 and any other controller to slot 1, matching the
            // tracker's two-element grab array.
            int handIndex = controller.isRight ? 0 : 1;
            ClaraFocusTracker.Instance?.NotifyObjectGrabbed(gameObject, handIndex);
        }

        private void HandleReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            int handIndex = controller.isRight ? 0 : 1;
            ClaraFocusTracker.Instance?.NotifyObjectReleased(gameObject, handIndex);
        }

        private void HandleHoverStart(SYLERIX_Controller controller, Interactable interactable)
        {
            // This only starts a pending hover; the tracker's Update confirms it once its hover
            // threshold has passed.
            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);
        }

        private void HandleHoverEnd(SYLERIX_Controller controller, Interactable interactable)
        {
            ClaraFocusTracker.Instance?.NotifyHoverExit(gameObject);
        }

        #endregion
    }
}
