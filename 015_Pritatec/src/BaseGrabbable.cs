/*
 * Tracks whether a controller holds this interactable and announces each grab and release through
 * both C# events and inspector UnityEvents. OnGrab does nothing unless the object is interactable;
 * otherwise it records the controller as the interactor and raises the grab events. OnRelease acts
 * only while an interactor is set: it clears grabbed and hovered state, drops the interactor,
 * raises the release events and then ends hover for the former controller.
 * SaveColliderStatesAndSetTrigger and RestoreColliderStates work as a pair around a saved list of
 * trigger flags. Subclasses can override empty per-frame hooks that run while the object is
 * grabbed.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;

namespace Pritatec
{
	/// <summary>
	/// Object that interfaces with SWXs Interactable framerwork 
	/// This class is responsible for handling grab events 
	/// </summary>
	public class BaseGrabbable : Interactable
	{
		/// <summary>
		/// Which controller button may start a grab; the chosen value is stored in grabButton.
		/// </summary>
		public enum INTERACTIONBUTTON
		{
			Trigger,                //Only trigger can be used for grabbing this object
			Grip,                   //Only grip can be used for grabbing this object
			TriggerAndGrip,         //Either button (but not both) can be used for grabbing this object
		}

        /// <summary>
        /// Backing field for IsGrabbed; OnGrab sets it true and OnRelease sets it false.
        /// </summary>
        protected bool isGrabbed;

        /// <summary>Event for when this Interactable is grabbed by an interactor</summary>
        public event ControllerInteraction OnGrabbed;

        /// <summary>Event for when this Interactable is released by an interactor</summary>
        public event ControllerInteraction OnReleased;



        [Tooltip("Which button is used on the controller to grab this object?")]
        public INTERACTIONBUTTON grabButton = INTERACTIONBUTTON.TriggerAndGrip;

        /// <summary>Is this BaseGrabbable currently grabbed by an interactor?</summary>
        public bool IsGrabbed
        {
            get { return isGrabbed; }
            set { this.isGrabbed = value; }
        }

        /// <summary>
        /// Runs a fresh search on every read, inactive children included, so it needs
        /// connectedRigidbody to be set.
        /// </summary>
        public Collider[] colliders => connectedRigidbody.GetComponentsInChildren<Collider>(true);

        [Tooltip("Event for when this BaseGrabbable is grabbed by an SYLERIX_Controller")]
        public UnityEvent OnGrabbedEvent;
        [Tooltip("Event for when this BaseGrabbable is released by an SYLERIX_Controller")]
        public UnityEvent OnReleasedEvent;

        /// <summary>
        /// Trigger flags saved per collider; a non-empty list means a save is still waiting for
        /// RestoreColliderStates.
        /// </summary>
        [Tooltip("Event for when this BaseGrabbable is snapped by a SnapField")]
        private List<ColliderStateBeforeGrab> colliderStates = new System.Collections.Generic.List<ColliderStateBeforeGrab>();
        /// <summary>
        /// A grab on a non-interactable object is ignored entirely: no state change and no events.
        /// </summary>
        public virtual void OnGrab(SYLERIX_Controller controller)
        {
            if (!IsInteractable)
            {
                return;
            }
            this.interactor = controller;
            this.IsGrabbed = true;
            OnGrabbed?.Invoke(controller, this);
            OnGrabbedEvent?.Invoke();
           
        }

        /// <summary>
        /// Does nothing when no interactor is set, so a second call is harmless.
        /// </summary>
        public virtual void OnRelease()
        {
            if (this.interactor != null)
            {
                this.IsGrabbed = false;
                this.IsHovered = false;
                // The interactor is cleared before the events fire, so handlers already see the
                // object as free, and the saved controller is still passed to them and to the
                // hover end.
                var controllerPreGrab = this.interactor;
                this.interactor = null;
                OnReleased?.Invoke(controllerPreGrab, this);
                OnReleasedEvent?.Invoke();

                OnControllerHoverEnd(controllerPreGrab);
            }
        }
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it moves the
        /// object to the layer named "Interactable".
        /// </summary>
        public virtual void Reset()
        {
            gameObject.layer = LayerMask.NameToLayer("Interactable");
        }
        /// <summary>
        /// Hands the release to the holding controller rather than clearing state here; does
        /// nothing when nothing holds the object.
        /// </summary>
        public virtual void ReleaseFromInteractor()
        {
            if (this.interactor != null)
            {
                this.interactor.Release();
            }
        }

        /// <summary>
        /// Records each collider's current trigger flag, then makes every collider except
        /// MeshColliders a trigger.
        /// </summary>
        protected virtual void SaveColliderStatesAndSetTrigger()
        {
            Collider[] colliders = connectedRigidbody.GetComponentsInChildren<Collider>(true);
            // When states are already saved, the earlier flags are kept, so a second call cannot
            // replace the real originals with trigger values. The colliders are still set to
            // triggers.
            if (colliderStates.Count > 0)
            {
                Debug.LogWarning("SaveColliderStates called while already holding SavedColliderStates. This should not happen!");
            }
            else
            {
                for (int index = 0; index < colliders.Length; index++)
                {
                    ColliderStateBeforeGrab colliderState = new ColliderStateBeforeGrab(colliders[index]);
                    colliderStates.Add(colliderState);
                }
            }
            foreach (Collider collider in colliders)
            {
                // MeshColliders keep their present trigger flag.
                if (!(collider is MeshCollider))
                {
                    collider.isTrigger = true;
                }
            }
        }

        /// <summary>
        /// Writes each saved flag back and empties the list, so the next save starts fresh.
        /// </summary>
        protected virtual void RestoreColliderStates()
        {
            foreach (ColliderStateBeforeGrab savedCollider in colliderStates)
            {
                savedCollider.Restore();
            }
            colliderStates.Clear();
        }
        /// <summary>
        /// Empty hooks for subclasses to fill with per-frame, physics-step and pre-render work
        /// while grabbed.
        /// </summary>
        public virtual void GrabbedUpdate() { }
        public virtual void GrabbedFixedUpdate() { }
        public virtual void GrabbedOnBeforeRender() { }


        /// <summary>
        /// One collider paired with the trigger flag it had when it was saved.
        /// </summary>
        internal class ColliderStateBeforeGrab
        {
            protected Collider collider;
            protected bool isTrigger;

            internal Collider Collider => collider;

            internal ColliderStateBeforeGrab(Collider collider)
            {
                this.collider = collider;
                this.isTrigger = collider.isTrigger;
            }

            internal void Restore()
            {
                // Colliders destroyed since the save compare equal to null under Unity's equality
                // and are skipped.
                if (collider != null)
                {
                    collider.isTrigger = this.isTrigger;
                }
            }
        }

        


    }
}
