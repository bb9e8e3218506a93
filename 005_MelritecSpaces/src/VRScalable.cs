using System.Collections;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// VRScalable Script which is attached to BaseGrabbable.cs and adds a VR scaling function to the grabbable object.
    /// This script should be added to any script with BaseGrabbable as a reference
    /// </summary>
    public class VRScalable : MonoBehaviour
    {
        /// <summary>
        /// Both public fields are not read anywhere in this class.
        /// </summary>
        public float scaleThreshold = 0.3f;
        public float scaleVelocity = 5f;

        private BaseGrabbable grabbable;
        private SYLERIX_XR_Controller oldController;
        private SYLERIX_XR_Controller newController;
        
        private BaseGrabbable oldGrabbable;

        private void Awake()
        {
            grabbable = GetComponent<BaseGrabbable>();
        }
        
        /// <summary>
        /// Subscribing to the grabbable OnGrabbed and OnReleased event
        /// </summary>
        private void OnEnable()
        {
            if (!grabbable) return;

            grabbable.OnGrabbed += OnGrabbed;
            grabbable.OnReleased += OnReleased;

        }

        /// <summary>
        /// Checking which hand, of our two hands, has grabbed the grabbable.
        /// Updating the official and unofficial hands, and then checking for grab inputs.
        /// </summary>
        /// <param name="controller">The controller hand that initially grab the grabbable.</param>
        /// <param name="interactable">The interactable that has been grabed by our controller hand.</param>
        private void OnGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            // Ignores events from any other interactable.
            if (interactable != grabbable)
            {
                Debug.LogWarning("What?!");
                return;
            }

            if (!(controller is SYLERIX_XR_Controller))
                return;
            
            // Checking if we are already holding and refusing to accept the same controller on multiple initial grabs
            if (controller != newController)
            {
                oldController = newController;
                newController = controller as SYLERIX_XR_Controller;
            }

            if (oldController == null || newController == null)
                return;

            // Scaling starts only if the newest hand holds the object this component last recorded
            // as released by the newest hand.
            if (oldGrabbable != newController.grabbedBaseGrabbable)
                return;

            if (IsGrabbedPressed(oldController) && IsGrabbedPressed(newController)) {
                StartCoroutine(ScaleHandler());
            }
            else
            {
                ResetScaleHandler();
            }
            


        }

        /// <summary>
        ///  When we are finally released, we are going to forget the old hand because we don't want to accidently start scaling again with a completly new controller!
        /// </summary>
        /// <param name="controller">The controller that has gotten unattached from our grabbable</param>
        /// <param name="interactable">The interactable that is getting released</param>
        private void OnReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            if (interactable != grabbable) return;
            
            // When the newest hand lets go, the old hand is forgotten. When another hand lets go,
            // it becomes the old hand.
            if (controller == newController)
            {
                oldController = null;
                oldGrabbable = interactable as BaseGrabbable;
                return;
            }
            
            oldController = controller as SYLERIX_XR_Controller;

        }
        
        /// <summary>
        /// Scale Logic uses squared distances between the controllers to modify the grabbable local scale value 
        /// </summary>
        /// <returns>WaitForNextFrame</returns>
        IEnumerator ScaleHandler()
        {
            // distance calculations
            float initialDistance = Vector3.Magnitude(oldController.transform.position - newController.transform.position);
            float controllerDistance = Vector3.Magnitude(oldController.transform.position - newController.transform.position);
            
            // Setting local vars of our scale
            Vector3 initialScale = grabbable.transform.localScale;
            
            // before we can scale, we have to check if we have move our hands really far apart (more than 5cm currently)
            while (Mathf.Abs(controllerDistance - initialDistance) < 0.05f)
            {
                // something is wrong -> quitting
                if (oldController == null) yield break;
                
                // if either buttons aren't pressed, quit scaling
                if (!IsGrabbedPressed(oldController) || !IsGrabbedPressed(newController))
                {
                    ResetScaleHandler();
                    yield break;
                }

                controllerDistance = Vector3.Magnitude(oldController.transform.position - newController.transform.position);

                yield return null;
            }
            
            // set mathematical values, so our mathematical measurements don't get in the way of our scales velocity
            float initialSqrDistance = Vector3.SqrMagnitude(oldController.transform.position - newController.transform.position);

            // Set the effective scaling
            while (oldController != null && IsGrabbedPressed(oldController) && IsGrabbedPressed(newController))
            {
                float currentSqrDistance = Vector3.SqrMagnitude(oldController.transform.position - newController.transform.position);
                // Scale follows the squared distance ratio, so it changes faster than the hand
                // spread. Spreading the hands to twice the distance gives four times the scale.
                grabbable.transform.localScale = initialScale * (currentSqrDistance / initialSqrDistance);
                yield return null;
            }
            yield return null;
        }

        private bool IsGrabbedPressed(SYLERIX_Controller controller)
        {
            if (grabbable == null || controller == null)
            {
                Debug.LogWarning("Why?");
                return false;
            }

            // Each button mode accepts a held button, a recent press within the grace time, or the
            // negative grace window while held.
            if (grabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Trigger &&
                (controller.TriggerPressed || controller.isWithinTriggerDownGraceTime || controller.isWithinGrabNegativeGraceTime && controller.TriggerPressed))
                return true;
            
            if (grabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Grip &&
                (controller.GripPressed || controller.isWithinGripDownGraceTime ||  controller.isWithinGrabNegativeGraceTime && controller.GripPressed))
                return true;

            if (grabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.TriggerAndGrip
                && (controller.TriggerPressed || controller.GripPressed || controller.isWithinGripDownGraceTime || controller.isWithinTriggerDownGraceTime 
                    || controller.isWithinGrabNegativeGraceTime && (controller.TriggerPressed || controller.GripPressed)))
                return true;

            return false;
        }

        private void ResetScaleHandler()
        {
            oldController = null;
        }
    }
}
