/*
 * Drives four hand-pose float parameters on an Animator, plus a derived Idle weight, from a
 * requested gesture and from the controller's trigger and grip values. Callers such as trigger
 * zones call SetGesture on every frame they want a pose held. Update eases the Animator floats
 * toward that pose with SmoothStep, and drops back to IDLE once the calls stop for FALLBACK_DELAY
 * seconds. While IDLE, the Grab parameter follows the pressed button instead of a fixed target.
 * Each SetGesture call is forwarded to avatarGestureContoller when it is set, so a second hand
 * mirrors the first.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Triggers animations on the Animator component, based or trigger and grip values of the SYLERIX_Controller.
    /// Also handles copying gestures to another GestureController, so that gestures can be copied to, for example, the avatar. 
    /// </summary>
    public class GestureController : MonoBehaviour
    {
        public enum GESTURE { IDLE, GRAB, POINT, FLAT_HAND, FLIP_SWITCH };
        public Animator animator; 
        [Tooltip("How much to close the hand when trigger or grip button is pressed.")]
        [Range(0, 1)] public float closeFactor = 0.5f;
        [Tooltip("Uses trigger value of that controller to close hand")]
        public SYLERIX_Controller controller;
        [Tooltip("Copy gestures to this GestureController")]
        public GestureController avatarGestureContoller;
        [Tooltip("Optional additional cursor object to activate when POINT gesture is active.")]
        public GameObject pointCursor;

        /// <summary>
        /// Time the current target was chosen; Update measures blend progress from it.
        /// </summary>
        private float setGestureTime;
        /// <summary>
        /// Time of the latest SetGesture call, read by the IDLE fallback in Update.
        /// </summary>
        private float setGestureTimeLastRetrigger;
        private GESTURE targetGesture;
        private GESTURE currentGesture;
        /// <summary>
        /// Seconds without a repeated SetGesture call before Update forces IDLE; at 60 fps that is
        /// about six frames.
        /// </summary>
        private const float FALLBACK_DELAY = 0.1f;

        /// <summary>
        /// Written in Update while a controller is present, but it only reaches the Animator while
        /// the target is IDLE.
        /// </summary>
        public float grabValue;

        void Start()
        {
            if (controller == null)
            {
                // Searches this object and its parents; if nothing is found, Update skips the
                // trigger and grip reading and grabValue keeps its last value.
                controller = GetComponentInParent(typeof(SYLERIX_Controller)) as SYLERIX_Controller;
            }
        }

        void Update()
        {
            void EvaluateTriggerAndGrip()
            {
                // Takes the larger of the two values: trigger 0.3 and grip 0.7 give 0.7.
                if (controller.TriggerValue > controller.GripValue)
                {
                    grabValue = controller.TriggerValue;
                }
                else
                {
                    grabValue = controller.GripValue;
                }
            }

            if (controller != null)
            {
                if (controller.grabbedBaseGrabbable != null)
                {
                    // While an object is held, grabValue follows the button tied to its
                    // grabButton.
                    if (controller.grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Trigger)
                    {
                        grabValue = controller.TriggerValue;
                    }
                    else if (controller.grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Grip)
                    {
                        grabValue = controller.GripValue;
                    }
                    else if (controller.grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.TriggerAndGrip)
                    {
                        EvaluateTriggerAndGrip();
                    }
                }
                else
                {
                    EvaluateTriggerAndGrip();
                }
            }

            // Toggle additional pointCursor, if POINT gesture is active
            if (pointCursor != null)
            {
                // Follows the target rather than the finished blend, so the cursor shows as soon
                // as POINT is requested.
                pointCursor.SetActive(targetGesture == GESTURE.POINT);
            }

            if(animator != null)
            {

                // Set to IDLE after delay
                if(targetGesture != GESTURE.IDLE && Time.time > setGestureTimeLastRetrigger + FALLBACK_DELAY)
                {
                    // The target returns to IDLE unless something re-sent a gesture within
                    // FALLBACK_DELAY; GestureZone's OnTriggerStay does this on every physics step
                    // while a hand stays inside.
                    SetGesture(GESTURE.IDLE);
                }
                // The blend lasts half a second: 0.25 s after the target changed, lerpFactor is
                // 0.5, and from 0.5 s on it is clamped to 1.
                float lerpFactor = (Time.time - setGestureTime) * 2;
                if (lerpFactor > 1)
                {
                    // Finished smoothstep-lerpin'
                    currentGesture = targetGesture;
                    lerpFactor = 1;
                }
                // Each case eases every parameter from its current Animator value toward the
                // pose's target. Because the start value is read again each frame, the motion is
                // not one smoothstep curve, but once lerpFactor reaches 1 every value lands
                // exactly on its target.
                switch (targetGesture)
                {
                    case GESTURE.IDLE:
                        animator.SetFloat("Point", Mathf.SmoothStep(animator.GetFloat("Point"), 0, lerpFactor));
                        // In IDLE, Grab is set directly instead of eased: grabValue 0.8 with
                        // closeFactor 0.5 gives 0.4, so the hand closes partway as the button is
                        // pressed.
                        animator.SetFloat("Grab", grabValue * closeFactor);
                        animator.SetFloat("FlipSwitch", Mathf.SmoothStep(animator.GetFloat("FlipSwitch"), 0, lerpFactor));
                        animator.SetFloat("Flat", Mathf.SmoothStep(animator.GetFloat("Flat"), 0, lerpFactor));
                        break;
                    case GESTURE.POINT:
                        animator.SetFloat("Point", Mathf.SmoothStep(animator.GetFloat("Point"), 1, lerpFactor));
                        animator.SetFloat("Grab", Mathf.SmoothStep(animator.GetFloat("Grab"), 0, lerpFactor));
                        animator.SetFloat("FlipSwitch", Mathf.SmoothStep(animator.GetFloat("FlipSwitch"), 0, lerpFactor));
                        animator.SetFloat("Flat", Mathf.SmoothStep(animator.GetFloat("Flat"), 0, lerpFactor));
                        break;
                    case GESTURE.GRAB:
                        animator.SetFloat("Point", Mathf.SmoothStep(animator.GetFloat("Point"), 0, lerpFactor));
                        animator.SetFloat("Grab", Mathf.SmoothStep(animator.GetFloat("Grab"), 1, lerpFactor));
                        animator.SetFloat("FlipSwitch", Mathf.SmoothStep(animator.GetFloat("FlipSwitch"), 0, lerpFactor));
                        animator.SetFloat("Flat", Mathf.SmoothStep(animator.GetFloat("Flat"), 0, lerpFactor));
                        break;
                    case GESTURE.FLIP_SWITCH:
                        animator.SetFloat("Point", Mathf.SmoothStep(animator.GetFloat("Point"), 0, lerpFactor));
                        animator.SetFloat("Grab", Mathf.SmoothStep(animator.GetFloat("Grab"), 0, lerpFactor));
                        animator.SetFloat("FlipSwitch", Mathf.SmoothStep(animator.GetFloat("FlipSwitch"), 1, lerpFactor));
                        animator.SetFloat("Flat", Mathf.SmoothStep(animator.GetFloat("Flat"), 0, lerpFactor));
                        break;
                    case GESTURE.FLAT_HAND:
                        animator.SetFloat("Point", Mathf.SmoothStep(animator.GetFloat("Point"), 0, lerpFactor));
                        animator.SetFloat("Grab", Mathf.SmoothStep(animator.GetFloat("Grab"), 0, lerpFactor));
                        animator.SetFloat("FlipSwitch", Mathf.SmoothStep(animator.GetFloat("FlipSwitch"), 0, lerpFactor));
                        animator.SetFloat("Flat", Mathf.SmoothStep(animator.GetFloat("Flat"), 1, lerpFactor));
                        break;
                }
                // Idle Blend:
                float gestureBlend = animator.GetFloat("Point") + animator.GetFloat("Grab") + animator.GetFloat("FlipSwitch") + animator.GetFloat("Flat");
                // Idle takes whatever weight the four poses leave: Point 0.6 plus Grab 0.2 leaves
                // Idle 0.2.
                animator.SetFloat("Idle", 1 - gestureBlend);
            }
        }

        public void SetGesture(GESTURE newGesture)
        {
            // Only a change of target restarts the blend timer, so repeating the same gesture
            // every frame does not restart the blend.
            if (newGesture != targetGesture)
            {
                setGestureTime = Time.time;
                targetGesture = newGesture;
            }

            if (newGesture == targetGesture)
            {
                // By this point newGesture equals targetGesture on every call, so each call
                // postpones the IDLE fallback.
                setGestureTimeLastRetrigger = Time.time;
            }

            if(avatarGestureContoller != null)
            {
                // Forwarded on every call, repeats included, so the avatar's fallback timer stays
                // in step with this one.
                avatarGestureContoller.SetGesture(newGesture);
            }

        }

        public GESTURE GetGesture()
        {
            // Returns the requested gesture, which may still be blending in.
            return targetGesture;
        }

    }
}
