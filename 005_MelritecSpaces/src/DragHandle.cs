using Fusion;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.XR;

namespace Melritec.Spaces
{
    /// <summary>
    /// Class to handle dragging of objects
    /// This will modify only the position of the object it is attached to based on the position of the drag target
    /// </summary>
    public class DragHandle : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        public Transform dragTarget;

        [HideInInspector]
        public Pritatec.SYLERIX_Controller interactor;

        /// <summary>
        /// Set to true when the user is dragging
        /// </summary>
        private bool isDragging = false;

        /// <summary>
        /// Distance between the camera and the dragtarget at the start of the drag
        /// does not get changed in the drag
        /// </summary>
        private float distance;

        /// <summary>
        /// Offset between the dragtarget and the pointer point at the start of the drag
        /// </summary>
        private Vector3 startDist;

        /// <summary>
        /// Sends out "its me!!!, I started to be dragged!" -> so other scripts or user can dedide what to do with the information
        /// </summary>
        public UnityEvent<Transform> OnDragStart;

        /// <summary>
        /// Sends out "I stopped being dragged!"
        /// </summary>
        public UnityEvent OnDragEnd;

        /// <summary>
        /// Gets called when the player start dragging the dragtarget
        /// </summary>
        /// <param name="eventData">Gets point in screen space</param>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // Takes network state authority before moving the object, so the new position can be
            // replicated.
            if (TryGetComponent(out Fusion.NetworkObject netObject))
            {
                netObject.RequestStateAuthority();
            }

            isDragging = true;

            Ray ray;
            if (XRSettings.isDeviceActive)
            {
                // The drag keeps this camera distance fixed, so the object moves on a sphere
                // around the camera.
                distance = Vector3.Distance(dragTarget.transform.position, Camera.main.transform.position);
                ray = Camera.main.ScreenPointToRay(eventData.position);
            }
            else
            {
                distance = Vector3.Distance(dragTarget.transform.position, Camera.main.transform.position);
                ray = Camera.main.ScreenPointToRay(eventData.position);
            }

            var point = ray.GetPoint(distance);

            // The offset between the object and the hit point keeps the grab point under the
            // pointer, so the object doesn't jump to its centre.
            startDist = dragTarget.transform.position - point;

            OnDragStart.Invoke(dragTarget);
        }

        /// <summary>
        /// Gets called when the user is dragging and constantly sets the position of the element based on the pointerposition
        /// </summary>
        /// <param name="eventData">Gets a pointer event: in screen space</param>
        public void OnDrag(PointerEventData eventData)
        {
            if (isDragging)
            {
                var ray = Camera.main.ScreenPointToRay(eventData.position);

                var point = ray.GetPoint(distance);

                dragTarget.transform.position = point + startDist;

            }
        }

        /// <summary>
        /// Gets called when the player stops to drag the dragtarget
        /// </summary>
        /// <param name="eventData">Gets a pointer event: in screen space</param>
        public void OnEndDrag(PointerEventData eventData)
        {
            OnDragEnd.Invoke();
            isDragging = false;
        }
    }
}
