/*
 * Turns its object about one local axis, either by following a grabbing controller or by being set
 * to an angle, and keeps the accumulated angle in totalTurnedAngle. OnGrab stores the grab point
 * in local space. Each GrabbedUpdate then measures the angle from that point, carried along with
 * the object, to the hand, adds it to the total, enforces limits and blocked areas and rotates the
 * transform. Every change passes through ManageStates, which turns the angle into limit and
 * threshold flags and fires events when they flip. On release, an optional spring coroutine drives
 * the object to a limit chosen from those flags. SetupRotationValues, run in Start, must capture
 * the start pose before any limit rotation or absolute angle is applied.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Rotatable component.
    /// Complex rotatable Component, which rotates around a single axis.
    /// 
    /// When using this script for a simple rotatable, there is no 
    /// input calculation necessary, you can just subscribe to
    /// the TotalTurnAngle event and use the TotalTurnedAngle property.
    /// 
    /// !The rotations will all be saved in local space!
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Rotatable : BaseGrabbable
    {
        /// <summary>
        /// Rotating about this axis leaves it fixed in local space, so converting it to world space
        /// with the current rotation gives the axis each grab step turns around.
        /// </summary>
        [Header("Simple Rotateable Settings")]
        [SerializeField]
        [Tooltip("Local Axis around which the object is rotated.")]
        protected Vector3 localRotationAxis = Vector3.forward;

        [Tooltip("Does rotation have limits?")]
        [Space]
        [SerializeField]
        protected bool useLimits;
        /// <summary>
        /// Both limits are degrees measured from the pose captured in SetupRotationValues, and are
        /// used for clamping, spring targets and the threshold flags.
        /// </summary>
        [SerializeField]
        [Tooltip("Rotationary range in negative direction.")]
        protected float lowerLimit;
        [SerializeField]
        [Tooltip("Rotationary range in positive direction.")]
        protected float upperLimit;
        [Tooltip("Shall rotation be locked when upperLimit is reached?")]
        [SerializeField]
        protected bool lockOnUpperLimit;
        /// <summary>
        /// Set by reaching the upper limit with lockOnUpperLimit, or by Lock. While true,
        /// GrabbedUpdate skips GrabBehaviour and release starts no spring.
        /// </summary>
        protected bool isLocked = false;

        [Tooltip("Shall object be pulled back to certain positions when released from grab? Only works if limits are enabled!")]
        [Header("Spring")]
        public bool useSpring = false;
        [SerializeField]
        [Tooltip("Spring force which pulls the object back to start position. Acceleration in degrees per square second.")]
        protected float springForce = 10f;
        /// <summary>
        /// Shared by ManageStates, which derives the lower threshold flag from it, and
        /// GrabBehaviour, which uses it for the floor of the blocked lower area.
        /// </summary>
        [SerializeField]
        [Range(0, 1)]
        [Tooltip("Threshold when spring direction is being changed. Representation in per centage of lowerLimit reached. \nLeave at 0 to ignore.")]
        protected float springDirectionThresholdToLowerLimit = .5f;
        /// <summary>
        /// Shared by ManageStates for the upper threshold flag and by GrabBehaviour for the cap of
        /// the blocked upper area.
        /// </summary>
        [Range(0, 1)]
        [Tooltip("Threshold when spring direction is being changed. Representation in per centage of upperLimit reached. \nLeave at 0 to ignore.")]
        [SerializeField]
        protected float springDirectionThresholdToUpperLimit = .5f;
        [Tooltip("Stop rotation in negative direction.")]
        public bool stopNegativeRotation = false;
        [Space]
        [Tooltip("Stop rotation in positive direction.")]
        [SerializeField]
        public bool stopPositiveRotation = false;

        [Tooltip("Don't hide controller on grab, overrider controller setting")]
        [SerializeField]
        protected bool dontHideOnGrabOverride = false;
        /// <summary>
        /// Grab point in local space, so it turns along with the object; reset to zero on release.
        /// </summary>
        protected Vector3 localGrabPosition = Vector3.zero;
        protected float initialAngleOffset = 0;
        /// <summary>
        /// Accumulated angle in degrees from the start pose. Without limits it is never wrapped, so
        /// two full turns read as 720.
        /// </summary>
        protected float totalTurnedAngle = 0;

        protected Quaternion localLowerLimitRot = Quaternion.identity;
        protected Quaternion localUpperLimitRot = Quaternion.identity;
        /// <summary>
        /// Captured once by SetupRotationValues; every absolute pose is built as this rotation
        /// times a turn about the local axis.
        /// </summary>
        protected Quaternion localRotOnStart = Quaternion.identity;

        protected bool isUpperLimitReached = false;
        protected bool isLowerLimitReached = false;
        protected bool isBelowUpperThreshold = false;
        protected bool isAboveLowerThreshold = false;
        protected bool isUpperAreaBlocked = false;
        protected bool isLowerAreaBlocked = false;
        /// <summary>
        /// Which limit was reached last, written only by the limit events in ManageStates;
        /// InitializeSpringBehaviour uses it to pick the spring direction.
        /// </summary>
        protected bool lastPositionWasLower = true;
        protected bool areRotationValuesSetup = false;
        /// <summary>
        /// Kept so grabbing, SetToLimit and SetTotalturnangle can stop a running spring before they
        /// set the angle themselves.
        /// </summary>
        protected Coroutine springRoutine = null;

        /// <summary>
        /// OnTurnAngleChanged fires on every ManageStates call, even without limits; the other five
        /// fire only when their flag changes, and only while useLimits is on.
        /// </summary>
        public UnityEvent OnTurnAngleChanged;
        public UnityEvent OnUpperThresholdReached;
        public UnityEvent OnLowerThresholdReached;
        public UnityEvent OnCentralAreaEntered;
        public UnityEvent OnUpperLimitReached;
        public UnityEvent OnLowerLimitReached;

        //GETTERS
        public float LowerLimit => lowerLimit;
        public float UpperLimit => upperLimit;

        public float TotalTurnedAngle => totalTurnedAngle;
        public bool IsUpperLimitReached => isUpperLimitReached;
        public bool IsLowerLimitReached => isLowerLimitReached;
        public bool IsBelowUpperThreshold => isBelowUpperThreshold;
        public bool IsAboveLowerThreshold => isAboveLowerThreshold;

        #region private methods
        protected virtual void Start()
        {
            SetupRotationValues();
        }

        public override void Reset()
        {
            base.Reset();
            // A kinematic rigidbody is not moved by physics, so only the rotations set by this
            // component move the object.
            GetComponent<Rigidbody>().isKinematic = true;
        }

        public override void OnGrab(SYLERIX_Controller c)
        {
            IsGrabbed = true;
            // A spring still running would keep changing the angle while the hand turns it.
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }
            localGrabPosition = transform.InverseTransformPoint(c.attachTransform.position);
            // Both vectors here come from the same attach position at this moment; the result is
            // subtracted from every per-frame angle in GrabBehaviour.
            initialAngleOffset = CalculateAngleDifference(GetRotationNormal(false), GetVectorOnPlaneOfRotation(), c.attachTransform.position - transform.position);
            if (dontHideOnGrabOverride)
            {
                c.ToggleControllerVisibility(true);
            }
            base.OnGrab(c);
        }

        public override void GrabbedUpdate()
        {
            // When locked, the object ignores the hand, but base grab handling still runs.
            if (!isLocked)
            {
                GrabBehaviour();
            }
            base.GrabbedUpdate();
        }

        public override void OnRelease()
        {
            localGrabPosition = Vector3.zero;
            base.OnRelease();

            // A locked object stays where it is, for example held at the upper limit by
            // lockOnUpperLimit.
            if (useSpring && !isLocked)
            {
                InitializeSpringBehaviour();
            }
        }

        /// <summary>
        /// Caclulates rotation values.
        /// </summary>
        public void SetupRotationValues()
        {
            // Keeps a later call from capturing an already turned rotation as the new start pose.
            if (areRotationValuesSetup)
            {
                return;
            }
            localRotOnStart = transform.localRotation;
            // Post-multiplying applies the turn about the local axis, giving the exact poses that
            // GrabBehaviour and the springs snap to at the limits.
            localLowerLimitRot = localRotOnStart * Quaternion.AngleAxis(lowerLimit, GetRotationNormal(true));
            localUpperLimitRot = localRotOnStart * Quaternion.AngleAxis(upperLimit, GetRotationNormal(true));
            areRotationValuesSetup = true;
            ManageStates();
        }

        protected virtual void GrabBehaviour()
        {
            if (interactor == null)
            {
                return;
            }

            // The increment is the angle from the grab point, which has turned with the object
            // since the last frame, to the hand's current position. Rotating by it brings the grab
            // point back under the hand, so the angle builds up frame by frame.
            float tempAngle = CalculateAngleDifference(GetRotationNormal(false), GetVectorOnPlaneOfRotation(), interactor.attachTransform.position - transform.position) - initialAngleOffset;

            // A zero increment returns before ManageStates, so a still hand fires no
            // OnTurnAngleChanged.
            if ((stopNegativeRotation && tempAngle < 0) || tempAngle == 0 || (stopPositiveRotation && tempAngle > 0))
            {
                return;
            }
            totalTurnedAngle += tempAngle;

            if (useLimits)
            {
                // Blocked areas cap the angle before the limits are checked. Example with
                // lowerLimit 0, upperLimit 90 and both thresholds 0.5: a blocked upper area caps
                // at 90 * 0.5 = 45, and a blocked lower area floors at 0 + 90 * 0.5 = 45. The
                // increment is zeroed so the transform is not rotated further this frame.
                if (isUpperAreaBlocked)
                {
                    if (totalTurnedAngle > upperLimit * springDirectionThresholdToUpperLimit)
                    {
                        totalTurnedAngle = upperLimit * springDirectionThresholdToUpperLimit;
                        tempAngle = 0;
                    }
                }
                else if (isLowerAreaBlocked && totalTurnedAngle < lowerLimit + Mathf.Abs(upperLimit - lowerLimit) * springDirectionThresholdToLowerLimit)
                {
                    totalTurnedAngle = lowerLimit + Mathf.Abs(upperLimit - lowerLimit) * springDirectionThresholdToLowerLimit;
                    tempAngle = 0;
                }

                // Past a limit, the pose is snapped to the precomputed limit rotation rather than
                // rotated by the increment, which would overshoot.
                if (totalTurnedAngle < lowerLimit)
                {
                    totalTurnedAngle = lowerLimit;
                    transform.localRotation = localLowerLimitRot;
                }
                else if (totalTurnedAngle > upperLimit)
                {
                    totalTurnedAngle = upperLimit;
                    transform.localRotation = localUpperLimitRot;
                    // Locking here stops GrabBehaviour on later frames until Unlock is called.
                    if (lockOnUpperLimit)
                    {
                        isLocked = true;
                    }
                }
                else
                {
                    transform.Rotate(GetRotationNormal(false), tempAngle, Space.World);
                }
            }
            else
            {
                transform.Rotate(GetRotationNormal(false), tempAngle, Space.World);
            }
            ManageStates();
        }

        protected virtual void InitializeSpringBehaviour()
        {
            // The checks run in order, and the first two send the object away from the limit it
            // last reached once it has passed that side's threshold. Example with limits 0 and 90
            // and both thresholds 0.3: above-lower means over 27 and below-upper means under 63,
            // so when released at 50 it springs up if it last reached 0 and down if it last
            // reached 90. If no flag matches, nothing starts, and without limits there is no
            // spring at all.
            if (useLimits)
            {
                if (isBelowUpperThreshold && !lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsLowerLimit());
                    return;
                }
                if (isAboveLowerThreshold && lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsUpperLimit());
                    return;
                }
                if (isBelowUpperThreshold && lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsLowerLimit());
                    return;
                }
                if (isAboveLowerThreshold && !lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsUpperLimit());
                    return;
                }
            }
        }

        protected IEnumerator RotateTowardsLowerLimit()
        {
            float changeAngle = 0;
            float time = 0;

            // Runs once per frame until the lower limit is reached; grabbing and the setters can
            // stop it through springRoutine.
            while (totalTurnedAngle > lowerLimit)
            {
                time += Time.deltaTime;
                // Speed grows with the time since the spring started, so the spring speeds up. It
                // step is scaled by frame time, so the result doesn't depend on frame rate.
                changeAngle = springForce * time * Time.deltaTime * (-1);
                totalTurnedAngle += changeAngle;
                if (totalTurnedAngle < lowerLimit)
                {
                    // On overshoot the step is cut back so the rotation ends exactly at the limit.
                    // Example: 1 degree above lowerLimit, a step of -2 lands 1 below it, and the
                    // corrected step is 1 + (-2) = -1.
                    changeAngle = (lowerLimit - totalTurnedAngle) + changeAngle;
                    totalTurnedAngle = lowerLimit;
                }
                transform.Rotate(GetRotationNormal(false), changeAngle, Space.World);
                ManageStates();
                yield return null;
            }

            // Snapping to the stored pose removes float drift left by the many small Rotate calls.
            transform.localRotation = localLowerLimitRot;
            springRoutine = null;
        }

        protected IEnumerator RotateTowardsUpperLimit()
        {
            float changeAngle = 0;
            float time = 0;

            while (totalTurnedAngle < upperLimit)
            {
                time += Time.deltaTime;
                // Same accelerating step as the lower spring, but positive.
                changeAngle = springForce * time * Time.deltaTime;
                totalTurnedAngle += changeAngle;
                if (totalTurnedAngle > upperLimit)
                {
                    changeAngle = (upperLimit - totalTurnedAngle) + changeAngle;
                    totalTurnedAngle = upperLimit;
                }
                transform.Rotate(GetRotationNormal(false), changeAngle, Space.World);
                ManageStates();
                yield return null;
            }
            transform.localRotation = localUpperLimitRot;
            springRoutine = null;
        }

        /// <summary>
        /// Manages all events that rely on a certain state of the rotatable.
        /// </summary>
        protected void ManageStates()
        {
            // The previous flags are kept so events fire only on a change, not on every frame the
            // state holds.
            if (useLimits)
            {
                bool tempWasBelow = isBelowUpperThreshold;
                bool tempWasAbove = isAboveLowerThreshold;
                bool tempWasUpper = isUpperLimitReached;
                bool tempWasLower = isLowerLimitReached;

                // A threshold of 0 leaves its flag at its previous value, which starts as false.
                if (springDirectionThresholdToLowerLimit > 0)
                {
                    // Example with limits 0 and 90 and both thresholds 0.5: above-lower is angle >
                    // 45 and below-upper is angle < 45, so exactly 45 counts as neither, which is
                    // the central area.
                    isAboveLowerThreshold = totalTurnedAngle > lowerLimit + Mathf.Abs(UpperLimit - lowerLimit) * springDirectionThresholdToLowerLimit;
                }
                isLowerLimitReached = totalTurnedAngle <= lowerLimit;

                if (springDirectionThresholdToUpperLimit > 0)
                {
                    isBelowUpperThreshold = totalTurnedAngle < upperLimit - Mathf.Abs(UpperLimit - lowerLimit) * springDirectionThresholdToUpperLimit;
                }
                isUpperLimitReached = totalTurnedAngle >= upperLimit;

                // At most one threshold event fires per call, and the upper one is checked first.
                if (isBelowUpperThreshold && tempWasBelow != isBelowUpperThreshold)
                {
                    OnUpperThresholdReached?.Invoke();
                }
                else if (isAboveLowerThreshold && tempWasAbove != isAboveLowerThreshold)
                {
                    OnLowerThresholdReached?.Invoke();
                }
                if (isUpperLimitReached && tempWasUpper != isUpperLimitReached)
                {
                    OnUpperLimitReached?.Invoke();
                    // The limit events also record which limit was reached last, for the spring.
                    lastPositionWasLower = false;
                }
                else if (isLowerLimitReached && tempWasLower != isLowerLimitReached)
                {
                    OnLowerLimitReached?.Invoke();
                    lastPositionWasLower = true;
                }
                else if ((!isBelowUpperThreshold && !isAboveLowerThreshold))
                {
                    if (tempWasBelow != isBelowUpperThreshold || tempWasAbove != isAboveLowerThreshold)
                    {
                        OnCentralAreaEntered?.Invoke();
                    }
                }
            }
            OnTurnAngleChanged?.Invoke();
        }

        protected Vector3 GetRotationNormal(bool inLocalSpace)
        {
            // TransformDirection applies the current world rotation, including any parent
            // rotation.
            return inLocalSpace ? localRotationAxis : transform.TransformDirection(localRotationAxis);
        }
        protected Vector3 GetVectorOnPlaneOfRotation()
        {
            // The stored grab point is carried along with the object's current rotation, taken
            // relative to the pivot, then flattened into the plane of rotation.
            Vector3 tempVectorOnPlaneOfRotation = transform.TransformPoint(localGrabPosition) - transform.position;
            return Vector3.ProjectOnPlane(tempVectorOnPlaneOfRotation, GetRotationNormal(false));
        }
        protected float CalculateAngleDifference(Vector3 rotationNormal, Vector3 vectorOnPlaneOfRotation, Vector3 worldDirection)
        {
            Vector3 tempRelativeGrabPosition = Vector3.ProjectOnPlane(worldDirection, rotationNormal);
            // SignedAngle returns degrees in [-180, 180] with the same sign convention Rotate uses
            // about that axis, so the result can be applied directly as an increment.
            return Vector3.SignedAngle(vectorOnPlaneOfRotation.normalized, tempRelativeGrabPosition.normalized, rotationNormal);
        }
        #endregion

        #region public methods
        /// <summary>
        /// Sets the TotalTurnAngle to a certain Limit and releases the object if it is grabbed atm.
        /// </summary>
        /// <param name="setToUpperLimit">Whether to set it to upper (true) or lower (false) limit.</param>
        public void SetToLimit(bool setToUpperLimit)
        {
            if (IsGrabbed)
            {
                // Releasing first makes sure the hand no longer sets the angle. A spring that
                // OnRelease starts is stopped by the check below.
                OnRelease();
            }

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            // Moving to a limit clears the block on that side. If the object is already there, it
            // returns without calling ManageStates, since the flags already match.
            if (setToUpperLimit)
            {
                isUpperAreaBlocked = false;
                if (isUpperLimitReached)
                {
                    return;
                }
                totalTurnedAngle = upperLimit;
                transform.localRotation = localUpperLimitRot;
            }
            else
            {
                isLowerAreaBlocked = false;
                if (isLowerLimitReached)
                {
                    return;
                }
                totalTurnedAngle = lowerLimit;
                transform.localRotation = localLowerLimitRot;
            }
            ManageStates();
        }

        public virtual void SetTotalturnangle(float newTotalTurnedAngle)
        {
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }
            if (useLimits)
            {
                // With limits the request is clamped; for example, 120 with limits 0 and 90
                // becomes 90.
                totalTurnedAngle = Mathf.Clamp(newTotalTurnedAngle, LowerLimit, UpperLimit);
            }
            else
            {
                totalTurnedAngle = newTotalTurnedAngle;
            }
            // The pose is rebuilt from the start rotation instead of turned from the current one,
            // so the angle is absolute. This needs SetupRotationValues to have run.
            transform.localRotation = localRotOnStart * Quaternion.AngleAxis(totalTurnedAngle, localRotationAxis);
            ManageStates();
        }
        /// <summary>
        /// Exposes the isUpperAreaBlocked boolean of the Rotateable.
        /// If block is true, it will also call SetToLimit(false) if the upper limit is already reached.
        /// (That is to get out of the limit area into the spring area.)
        /// </summary>
        /// <param name="block">Whether to block or release.</param>
        /// <returns>Always true.</returns>
        public bool BlockUpperArea(bool block)
        {
            // The check reads the upper limit flag, which ManageStates only keeps current while
            // useLimits is on.
            if (block && IsUpperLimitReached == block && springDirectionThresholdToLowerLimit > 0)
            {
                SetToLimit(false);
            }
            isUpperAreaBlocked = block;
            return true;
        }
        /// <summary>
        /// Exposes the isLowerAreaBlocked boolean of the Rotateable.
        /// If block is true, it will also call SetToLimit(true) if the lower limit is already reached.
        /// (That is to get out of the limit area into the spring area.)
        /// </summary>
        /// <param name="block">Whether to block or release.</param>
        /// <returns>Always true.</returns>
        public bool BlockLowerArea(bool block)
        {
            // Mirrors BlockUpperArea: blocking the lower area while at the lower limit first moves
            // the object to the upper limit, but only when the upper threshold is above 0.
            if (block && IsLowerLimitReached == block && springDirectionThresholdToUpperLimit > 0)
            {
                SetToLimit(true);
            }
            isLowerAreaBlocked = block;
            return true;
        }

        /// <summary>
        /// Locks further movement of this Rotateable.
        /// </summary>
        public void Lock()
        {
            // Takes effect on the next GrabbedUpdate; it does not release the grab or stop a
            // running spring.
            isLocked = true;
        }

        /// <summary>
        /// Unlocks movement for this Rotateable.
        /// </summary>
        /// <param name="resetTurnedAngle">If true, resets the currently turned Angle.
        /// If not and springs are active, it will start to spring back automatically.</param>
        public void Unlock(bool resetTurnedAngle)
        {
            isLocked = false;
            if (resetTurnedAngle)
            {
                // Back to the start pose, from which the limits are measured.
                totalTurnedAngle = 0;
                transform.localRotation = localRotOnStart;
                ManageStates();
            }
            else if (useSpring)
            {
                InitializeSpringBehaviour();
            }
        }

        #endregion
    }
}
