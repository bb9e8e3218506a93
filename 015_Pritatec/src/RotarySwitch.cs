using System;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Rotary Switch component.
    /// You might want to parent this object to a kinematic mesh collider for better collisions, since
    /// the rigidbody is also kinematic by default.
    /// </summary>
    public class RotarySwitch : Rotatable
    {
        /// <summary>
        /// Defines individal steps the RotarySwitch shall be switchable to.
        /// </summary>
        /// <remarks>
        /// Lower and Upper limit from the Rotateable base class do not matter for the steps.
        /// </remarks>
        [Serializable]
        public struct Step
        {
            public string name;
            public float angle;      
            public UnityEvent onFlip;

            public Step(string name, float angle, UnityEvent onFlip)
            {
                this.name = name;
                this.angle = angle;
                this.onFlip = onFlip;
            }            
        }

        [Header("Rotary Switch Settings")]
        [Tooltip("When the RotarySwitch turns to an angle of a step ± the flipAngle, it will switch to that step. Therefore the flipAngle should always be smaller, than half of the smallest distance between " +
            "two neigbouring steps. Very low values might lead to skipping a step, when turning the RotarySwitch fast. ")]
        public float flipAngle = 15f;

        [SerializeField]
        [Tooltip("Set to true if you want the user to automatically release the RotarySwitch on every flip.")]
        protected bool ungrabOnFlip = false;

        [SerializeField]
        [Tooltip("Can be left empty. Sound will be played on every flip.")]
        protected AudioClip stepSwitchSound;

        [SerializeField]
        [Tooltip("The step the RotarySwitch will start off with.")]
        protected int startStepId = 0;

        [SerializeField]
        [Tooltip("Set to 0 to use as a rotary control knob. You can use Roatateable.TotalTurnedAngle and/or Rotateable.OnTurnAngleChanged for that.")]
        protected Step[] steps = new[]
        {
            new Step("On", 0f, new UnityEvent()),
            new Step("Off", 30f, new UnityEvent())
        };

        /// <summary>
        /// Stores a vector of the grabIndicator at the start of the grab.
        /// In local space of the interactor.
        /// </summary>
        protected Vector3 localGrabUp;
        /// <summary>
        /// Stores a vector of the grabIndicator at the start of the grab.
        /// In world space.
        /// </summary>
        protected Vector3 worldControlUp;

        /// <summary>
        /// Axis of rotation.
        /// In world space.
        /// </summary>
        protected Vector3 worldRotationAxis;
        /// <summary>
        /// Angle between the RotarySwitches and the Controllers grabIndicator.
        /// </summary>
        protected float grabAngle;

        /// <summary>
        /// Holds the currently active step id.
        /// </summary>
        protected int currentStepId;

        /// <summary>
        /// The steps the RotarySwitch uses.
        /// </summary>
        public Step[] Steps
        {
            get { return steps; }
        }

        /// <summary>
        /// The currently activated steps id.
        /// </summary>
        public int CurrentStepId
        {
            get { return currentStepId; }
            set { currentStepId = value; }
        }

        protected new virtual void Awake()
        {
            base.Awake();
            // Steps drive the angle directly, so a spring pulling toward the limits would fight
            // the snapping to step angles.
            useSpring = false;

            if (!useLimits)
            {
                // Without limits SetRotation keeps angles in the range 0 to 360, so negative step
                // angles are moved into that range to stay comparable. Example: a step at -30
                // becomes 330.
                for (int i = 0; i < steps.Length; i++)
                {
                    if(steps[i].angle < 0)
                    {
                        steps[i].angle = 360f + steps[i].angle;
                    }
                }
            }

            if (audioSource == null)
            {
                TryGetComponent(out audioSource);
            }
        }

        protected virtual void Start()
        {
            // Start is declared without override, so this calls Rotatable.Start explicitly to
            // capture localRotOnStart before the first SetRotation uses it.
            base.Start();
            if (steps.Length != 0)
            {
                // updateStep runs before SetRotation so the start step's onFlip fires on load. If
                // startStepId equals the initial currentStepId of 0, updateStep returns early and
                // no event fires.
                updateStep(startStepId);
                SetRotation(steps[startStepId].angle);
            }
        }

        public override void GrabbedUpdate()
        {
            base.GrabbedUpdate();
            if (interactor != null)
            {
                if (interactor is SYLERIX_XR_Controller)
                {
                    // The grab direction is kept in the interactor's local space and re-read each
                    // frame, so twisting the controller about the axis turns the switch even if
                    // the hand does not move sideways.
                    Vector3 tempControlUp = Vector3.ProjectOnPlane(interactor.transform.TransformDirection(localGrabUp), worldRotationAxis);
                    // The angle is relative to the value captured at grab time, so the switch
                    // never jumps when grabbed. Example: grabbed at 30, hand twisted 20 degrees,
                    // result is 50.
                    totalTurnedAngle = grabAngle + Vector3.SignedAngle(worldControlUp, tempControlUp, worldRotationAxis);
                }
                SetRotation(totalTurnedAngle);

                if (steps.Length != 0)
                {
                    checkAngleAndUpdate();
                }
                ManageStates();
            }
        }

        public override void OnGrab(SYLERIX_Controller c)
        {
            base.OnGrab(c);

            if (interactor is SYLERIX_XR_Controller)
            {
                worldRotationAxis = transform.TransformDirection(localRotationAxis);
                // Any vector perpendicular to the axis works as a reference because only the
                // change in angle from it is measured.
                worldControlUp = GetPerpendicularVector(worldRotationAxis);
                localGrabUp = interactor.transform.InverseTransformDirection(worldControlUp);
                // Stores the angle at grab time so GrabbedUpdate adds the hand's twist on top of
                // it.
                grabAngle = totalTurnedAngle;
            }
        }

        public override void OnRelease()
        {
            base.OnRelease();
            if (steps.Length != 0)
            {
                // On release the switch snaps to the exact angle of the current step without
                // playing a sound. Hand motion already played a click when the step changed.
                flip(CurrentStepId, false);
            }
        }

        /// <summary>
        /// Switches to the next higher step. The first step being 0 and last step steps.Length - 1.
        /// </summary>
        public virtual void StepUp()
        {
            if (CurrentStepId < steps.Length - 1)
            {
                SetToStep(CurrentStepId + 1);
            }
        }

        /// <summary>
        /// Switches to the next lower step. The first step being 0 and last step steps.Length - 1.
        /// </summary>
        public virtual void StepDown()
        {
            if (CurrentStepId > 0)
            {
                SetToStep(CurrentStepId - 1);
            }
        }

        /// <summary>
        /// Sets the RotarySwitch to a certain step.
        /// </summary>
        /// <param name="stepId">The targeted steps id.</param>
        public virtual void SetToStep(int stepId)
        {
            // Changes from code are ignored while the switch is held, so they don't fight the
            // hand.
            if (interactor != null)
            {
                return;
            }
            if (stepId < 0 || stepId >= steps.Length)
            {
                return;
            }
            updateStep(stepId);
            flip(stepId, true);
        }

        /// <summary>
        /// No spring coroutine is stopped here, and the angle is wrapped or clamped by SetRotation
        /// instead of by the base rules. Step events fire if the new angle is within flipAngle of a
        /// step.
        /// </summary>
        public override void SetTotalturnangle(float newTotalTurnedAngle)
        {
            SetRotation(newTotalTurnedAngle);
            checkAngleAndUpdate();
            ManageStates();
        }

        protected virtual void flip(int index, bool withSound)
        {
            SetRotation(steps[index].angle);

            if (withSound)
            {
                playAudio();
            }
        }

        protected virtual void SetRotation(float angle)
        {
            if (useLimits)
            {
                // Steps outside the limits can never be reached, because the angle is clamped
                // here.
                totalTurnedAngle = Mathf.Clamp(angle, LowerLimit, UpperLimit);
            }
            else
            {
                // Wraps only once. Example: 370 becomes 10, but 800 becomes 440. An angle of
                // exactly 0 becomes 360.
                if(angle >= 360)
                {
                    totalTurnedAngle = angle - 360;
                }
                else if(angle <= 0)
                {
                    totalTurnedAngle = angle + 360;
                }
                else
                {
                    totalTurnedAngle = angle;
                }
            }

            // Sets the absolute rotation from the start pose rather than adding to it, so repeated
            // calls don't build up error.
            transform.localRotation = localRotOnStart * Quaternion.AngleAxis(totalTurnedAngle, localRotationAxis);
            ManageStates();
        }

        protected virtual void checkAngleAndUpdate()
        {
            for (int i = 0; i < steps.Length; i++)
            {
                // The first step found within flipAngle wins. If flipAngle is at least half the
                // gap between two steps, the lower index takes the overlap.
                float angleDiff = useLimits ? totalTurnedAngle - steps[i].angle : Mathf.DeltaAngle(totalTurnedAngle, steps[i].angle);
                if (CurrentStepId != i && Mathf.Abs(angleDiff) <= flipAngle)
                {
                    updateStep(i);
                    playAudio();
                    if (ungrabOnFlip)
                    {
                        // Returns straight away because releasing runs OnRelease, which already
                        // snaps to the new step.
                        ReleaseFromInteractor();
                        return;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Automatically sets the currently active step of the RotarySwitch.
        /// </summary>
        /// <remarks>
        /// Outside this file You can only increase the CurrentStepId manually BEFORE you call a flip method.
        /// </remarks>
        /// <param name="stepId">The id of the step to activate.</param>
        protected virtual void updateStep(int stepId)
        {
            // Repeated calls for the same step do nothing, so onFlip fires only when the step
            // changes.
            if (CurrentStepId == stepId)
            {
                return;
            }

            CurrentStepId = stepId;
            steps[stepId].onFlip?.Invoke();
        }

        protected virtual void playAudio()
        {
            if (audioSource != null && stepSwitchSound != null)
            {
                audioSource.PlayOneShot(stepSwitchSound);
            }
        }

        /// <summary>
        /// Calculates a perpendicular vector to the given vector.
        /// Works for vectors where only 2 of the vector components are nonzero.
        /// (x, y, z) -> (-y, x, 0)     OR
        /// (x, y, z) -> (0, -z, y)     OR
        /// (x, y, z) -> (z, 0, -x)
        /// </summary>
        /// <param name="a">The base vector to find the perpendicular for.</param>
        /// <returns>A vector perpendicular to the provided one.</returns>
        protected virtual Vector3 GetPerpendicularVector(Vector3 a)
        {
            // Crossing with up fails when the axis is parallel to it, so forward is used then,
            // whether the axis points straight up or straight down.
            return (a.normalized == Vector3.up || a.normalized == Vector3.down) ? Vector3.Cross(a, Vector3.forward) : Vector3.Cross(a, Vector3.up);
        }
    }
}
