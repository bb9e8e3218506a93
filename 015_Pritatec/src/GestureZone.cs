/*
 * Sets its gesture on any hand whose collider enters or stays in this trigger, unless that hand's
 * controller is holding something. OnTriggerStay repeats the call on every physics step, so the
 * hand keeps the gesture only while it is inside. After the hand leaves, GestureController falls
 * back to IDLE on its own.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Changes the Gestures of a GestureController in the Demo Scene. 
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class GestureZone : MonoBehaviour
    {
        /// <summary>
        /// Last hand that touched the zone; only this one is reset to IDLE when the zone is
        /// destroyed.
        /// </summary>
        private GestureController gestureController;

        [Tooltip("Determines which gesture this GestureZone will activate when a hand enters it.")]
        public GestureController.GESTURE gesture;

        [Tooltip("Determines wether this gestureZone will only be activated when an index finger is inside of it.")]
        public bool enableOnlyWithIndexFinger;

        private void Awake()
        {
            if (gameObject.layer != LayerMask.NameToLayer("Ignore Raycast"))
            {
                Debug.LogWarning("Setting GestureZone " + name + " to layer Ignore Raycast, so that it doesn't occlude Interactables for the Mouse Controller. Set layer in Inspector to avoid this Warning.");
                gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // With the flag set, only colliders tagged as the index finger count; other parts of
            // the hand are ignored.
            if (enableOnlyWithIndexFinger && other.tag != TagData.indexFingerTag)
            {
                return;
            }
            // If Collider or GameObject are inactive, don't update AnimatorController
            if (!gameObject.activeInHierarchy || !gameObject.activeSelf || !enabled)
            {
                return;
            }

            // Searches upward from the touching collider, so any child collider of a hand finds
            // that hand's GestureController.
            gestureController = other.GetComponentInParent<GestureController>();
            if (gestureController != null)
            {
                
                // Don't set GestureController to Point if object is grabbed.
                if (gestureController.GetComponentInParent<SYLERIX_Controller>()?.grabbedBaseGrabbable == null)
                {
                    // If no SYLERIX_Controller sits above the GestureController, the
                    // null-conditional yields null and the gesture is still set.
                    gestureController.SetGesture(gesture);
                }
                
            }
        }

        private void OnTriggerStay(Collider other)
        {
            OnTriggerEnter(other);
        }

        private void OnDestroy()
        {
            if (gestureController != null)
            {
                gestureController.SetGesture(GestureController.GESTURE.IDLE);
            }
        }

    }
}
