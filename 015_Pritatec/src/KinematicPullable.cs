using System.Collections;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A grabbable controller that moves an object along a local-space axis.
/// When released past a spring threshold, the object springs toward that end (fully open or fully closed).
/// </summary>
namespace Pritatec
{
    /// <summary>
    /// Kinematic slider: position is set directly from the controller projection rather than by
    /// forces, and distance is kept in [0, maxDistance] along pullDirectionLocal.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class KinematicPullable : BaseGrabbable
    {
        [Tooltip("Drawing direction in local space")]
        public Vector3 pullDirectionLocal = Vector3.back;
        public float sensitivity = 1f;
        public float maxDistance = 1f;

        /// <summary>
        /// Thresholds are fractions of maxDistance. With maxDistance 1, a release above 0.8 springs
        /// open and one at or below 0.2 springs shut; anything between stays put.
        /// </summary>
        public float openSpringThreshold = 0.8f;
        public float closeSpringThreshold = 0.2f;
        public float springForce = 0.5f;

        // --- Public API ---
        private float _distance;
        /// <summary>
        /// Every assignment clamps the value and moves the transform, so even a setter call with an
        /// unchanged value re-fires end events when the flags allow.
        /// </summary>
        public float distance
        {
            get => _distance;
            set
            {
                _distance = Mathf.Clamp(value, 0, maxDistance);
                RecalculatePosition();
            }
        }

        [Tooltip("Event triggered when the min distance is reached.")]
        public UnityEvent OnMinDistanceReached;
        [Tooltip("Event triggered when the max distance is reached.")]
        public UnityEvent OnMaxDistanceReached;

        // --- Runtime state ---
        private bool isAtMinDistance;
        private bool isAtMaxDistance;

        // Position/grab
        private Vector3 initialPosition;
        private float grabDistance;
        private float distanceAtGrabStart;
        private Quaternion initialRotation;
        private Vector3 initialGrabOffset;

        // Spring
        private float releaseTime;
        private Coroutine springRoutine;

        private void Start() {}
        
        /// <summary>
        /// OnEnable runs after Awake, so Setup has already captured the rest pose before the first
        /// spring starts.
        /// </summary>
        private void OnEnable()
        {
            RestartSpring();
        }

        protected override void Awake()
        {
            base.Awake();
            Setup();
        }
        
        private void OnDisable()
        {
            StopAllCoroutines();
            springRoutine = null;
        }

        /// <summary>
        /// Stores initial transform and applies the initial distance.
        /// Safe to call manually at runtime.
        /// </summary>
        public void Setup()
        {
            // Marking both ends as reached suppresses spurious min/max events from the initial
            // placement below.
            isAtMinDistance = true;
            isAtMaxDistance = true;

            // Local pose is captured relative to the parent. Calling this after moving the object
            // makes the current spot the new zero distance.
            initialPosition = transform.localPosition;
            initialRotation = transform.localRotation;
            distance = _distance;
        }

        /// <summary>
        /// Captures the current grab offset so the object can be pulled from the point of grab.
        /// </summary>
        public override void OnGrab(SYLERIX_Controller _controller)
        {
            base.OnGrab(_controller);

            // Store offset between the controller and the object in world space
            initialGrabOffset = transform.position - _controller.attachTransform.position;

            // Calculate the initial grab position along the interaction direction
            Vector3 worldDirection = transform.parent != null ? transform.parent.TransformDirection(pullDirectionLocal) : pullDirectionLocal;
            // Projects the controller-driven point onto the pull axis relative to the rest
            // position; this baseline is subtracted every frame so the object does not jump on
            // grab.
            Vector3 offsetChange = interactor.attachTransform.position + initialGrabOffset - (transform.parent != null ? transform.parent.TransformPoint(initialPosition) : initialPosition);
            grabDistance = Vector3.Dot(offsetChange, worldDirection.normalized);

            // Track the current distance at the moment of grabbing
            distanceAtGrabStart = distance;
            // A spring still running would fight the hand, so it is stopped before the first
            // GrabbedFixedUpdate.
            StopSpring();
        }

        /// <summary>
        /// Resets offset and restarts the spring.
        /// </summary>
        public override void OnRelease()
        {
            base.OnRelease();

            initialGrabOffset = Vector3.zero;
            // The spring speed grows with time since release, so this must be set before
            // RestartSpring.
            releaseTime = Time.time;
            RestartSpring();
        }

        /// <summary>
        /// Updates the distance each physics frame based on how far the controller
        /// has moved compared to where it was at grab time.
        /// </summary>
        public override void GrabbedFixedUpdate()
        {
            Vector3 worldDirection = transform.parent != null ? transform.parent.TransformDirection(pullDirectionLocal) : pullDirectionLocal;
            Vector3 offsetChange = interactor.attachTransform.position + initialGrabOffset - (transform.parent != null ? transform.parent.TransformPoint(initialPosition) : initialPosition);
            // Example: with grabDistance 0.1, hand projection 0.3, sensitivity 1 and a start of
            // 0.2, the new distance is 0.4 before clamping.
            float newDistance = (Vector3.Dot(offsetChange, worldDirection.normalized) - grabDistance) * sensitivity + distanceAtGrabStart;
            distance = newDistance;
        }

        /// <summary>
        /// Applies the current distance to the transform and fires min/max distance events when needed.
        /// </summary>
        private void RecalculatePosition()
        {
            // Rotation is reset each time so that parent or physics drift cannot tilt the slider
            // off its axis.
            transform.localPosition = initialPosition + (pullDirectionLocal.normalized * _distance);
            transform.localRotation = initialRotation;

            if (_distance <= 0f && !isAtMinDistance)
            {
                OnMinDistanceReached?.Invoke();
                isAtMinDistance = true;
            }
            else if (_distance >= maxDistance && !isAtMaxDistance)
            {
                OnMaxDistanceReached?.Invoke();
                isAtMaxDistance = true;
            }
            else if (_distance > 0f && _distance < maxDistance)
            {
                // Flags reset only strictly between the ends; a value sitting at an end keeps its
                // flag, so the end event fires once per arrival.
                isAtMinDistance = false;
                isAtMaxDistance = false;
            }
        }

        private void StopSpring()
        {
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }
        }

        /// <summary>
        /// Stops any running spring and starts a new one if the object is active.
        /// </summary>
        private void RestartSpring()
        {
            StopSpring();
            // StartCoroutine fails on inactive objects, so the spring is simply skipped there.
            if (gameObject.activeInHierarchy)
            {
                springRoutine = StartCoroutine(SpringRoutine());
            }
        }

        /// <summary>
        /// Stops any running spring and sets the distance directly.
        /// </summary>
        public void Settle(float newDistance)
        {
            StopSpring();
            distance = newDistance;
        }

        /// <summary>
        /// Moves the object toward the end state (fully open or fully closed) whose threshold
        /// has been passed, applying spring force scaled by elapsed time since release.
        /// </summary>
        private IEnumerator SpringRoutine()
        {
            // The normalized distance is read once at start: the direction is chosen at release
            // and is not re-evaluated while moving. A maxDistance of 0 gives NaN, and neither
            // branch runs.
            float currentDistance = Mathf.Clamp01(distance / maxDistance);
            if (currentDistance > openSpringThreshold)
            {
                while (distance < maxDistance)
                {
                    // Speed is springForce times seconds since release, so the motion accelerates.
                    // Example: 0.5 force and 2 s elapsed give 1 unit/s. The clamp in the setter
                    // ends the loop exactly at maxDistance.
                    distance += springForce * (Time.time - releaseTime) * Time.deltaTime;
                    yield return null;
                }
            }
            else if (currentDistance <= closeSpringThreshold)
            {
                while (distance > 0f)
                {
                    distance -= springForce * (Time.time - releaseTime) * Time.deltaTime;
                    yield return null;
                }
            }
        }
        
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawLine(transform.position, transform.position + transform.TransformDirection(pullDirectionLocal.normalized * maxDistance));
        }
    }
}
