/*
 * Drags a connected rigidbody by the point where it was grabbed. OnGrab stores that point in the
 * body's local space, and on each physics step GrabbedFixedUpdate pulls it toward the controller's
 * attach point with a damped spring acceleration. getsPulled mirrors the grab state for
 * subclasses, and HapticOnMove provides hinge-angle haptic ticks plus an end-stop pulse.
 */
using UnityEngine;

namespace Pritatec
{
    public class Pullable : BaseGrabbable
    {
        public bool getsPulled;
        private Quaternion startRotation;
        private Quaternion controllerStartRotation;
        private float forceFactor = 500;
        public float velocityFactor = 600;
        private Vector3 offset;
        private Vector3 localGrabPosition;
        private Vector3 lastWorldGrabPosition;
        private Vector3 lastControllerPosition;
        
        public override void GrabbedFixedUpdate()
        {
            ApplyForceOnRigidbody(connectedRigidbody, interactor, localGrabPosition, forceFactor);
        }

        /// <summary>
        /// The spring term is the offset to the controller times forceFactor. The damping term is
        /// how much more the grab point moved than the controller since the last call, times
        /// velocityFactor. For example, with the point 0.1 m short of the controller and having
        /// moved 0.01 m toward it while the controller stood still, the result is 0.1·500 −
        /// 0.01·600 = 44 along that direction.
        /// </summary>
        public void ApplyForceOnRigidbody(Rigidbody rbToApplyForceOn, SYLERIX_Controller interactor, Vector3 localGrabPosition, float forceFactor)
        {
            // Get current world position of grab point
            Vector3 grabPositionCurrent = rbToApplyForceOn.transform.TransformPoint(localGrabPosition);

            // Calculate the vector from the rigidbody position to the controller position in world space
            Vector3 toController = (interactor.attachTransform.position - grabPositionCurrent) * forceFactor;

            // Compensate for movement of rigidbody itself
            Vector3 grabPointMovement = grabPositionCurrent - lastWorldGrabPosition;
            Vector3 controllerMovement =
                interactor.attachTransform.position - lastControllerPosition;
            Vector3 relativeMovement = grabPointMovement - controllerMovement;

            Vector3 finalForce =
                toController - relativeMovement * velocityFactor;

            // ForceMode.Acceleration ignores mass, so the same gains act alike on light and heavy
            // bodies. Applying it at the grab point also produces torque.
            rbToApplyForceOn.AddForceAtPosition(finalForce, grabPositionCurrent, ForceMode.Acceleration);

            // Store for next frame
            lastWorldGrabPosition = grabPositionCurrent;
            lastControllerPosition = interactor.attachTransform.position;
        }

        public override void OnGrab(SYLERIX_Controller c)
        {
            base.OnGrab(c);
           
            getsPulled = true;
            startRotation = connectedRigidbody.transform.rotation;
            controllerStartRotation = interactor.transform.rotation;

            // Save offset between controller and hinge joint object
            localGrabPosition = connectedRigidbody.transform.InverseTransformPoint(interactor.attachTransform.position);
        }
        
        public override void OnRelease()
        {
            base.OnRelease();
            getsPulled = false;
        }
        
        /// <summary>
        /// Angles are HingeJoint.angle values in degrees. Within 0.05° of either target, a strong
        /// pulse fires once and stays latched until the joint moves more than pulseDist from the
        /// last pulse. Otherwise a light pulse fires every pulseDist degrees. For example, with
        /// pulseDist 5 and the last pulse at 0°, reaching 5.2° ticks and moves the reference to
        /// 5.2°.
        /// </summary>
        public void HapticOnMove(HingeJoint j, SYLERIX_Controller c, float upperTarget, float lowerTarget, float pulseDist)
        {
            if (j.angle != lastPulseAngle)
            {
                if (!hapticEndPulseTriggered)
                {
                    if (Mathf.Abs(upperTarget - j.angle) < 0.05f || Mathf.Abs(lowerTarget - j.angle) < 0.05f)
                    {
                        if (c != null)
                        {
                            c.TriggerHapticPulse(2500, 0f);
                        }
                        lastPulseAngle = j.angle;
                        hapticEndPulseTriggered = true;
                        return;
                    }
                }

                if (Mathf.Abs(j.angle - lastPulseAngle) > pulseDist)
                {
                    hapticEndPulseTriggered = false;
                    if (c != null)
                    {
                        c.TriggerHapticPulse(100, 0f);
                    }
                    lastPulseAngle = j.angle;
                }
            }
        }
        
        private float lastPulseAngle;
        private bool hapticEndPulseTriggered;
    }
}
