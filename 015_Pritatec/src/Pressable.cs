using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Translation-style interactable. An object that slides along an axis can be
    /// "pressed in" by either a directly touching controller (<see cref="OnTriggerEnter"/>
    /// / <see cref="BehaviourOnTouch"/>) or a far interactor pressing at it via
    /// <see cref="IFarPressable"/>. A spring routine returns the object to its
    /// rest pose when no press source is active.
    ///
    /// For a two-direction (push in AND out) control, pair two Pressables: a passive
    /// one that reads the shared target via
    /// <see cref="GetTargetPositionOnAxis"/> and warps along its own axis to the
    /// clamped fraction.
    /// </summary>
    public class Pressable : Interactable, IFarPressable
    {
        /// <summary>
        /// Axis is in this object's space; SetProperties converts it to parent space, where
        /// localPosition lives.
        /// </summary>
        [Tooltip("The direction in this objects' space to translate on.")]
        [SerializeField]
        private Vector3 pressAxis = Vector3.forward;
        [Range(0f, 10f)]
        [Tooltip("The depth the button can be pressed in.")]
        [SerializeField]
        private float pressDepth;

        [SerializeField]
        private bool onlyUseIndexFinger;
        [SerializeField]
        private bool lockAtPressedState;

        // cached vectors
        Vector3 localPressDirection = Vector3.zero;
        Vector3 localStartPos = Vector3.zero;
        Vector3 localEndPos = Vector3.zero;
        Vector3 localOffsetOnPressDirection = Vector3.zero;

        public LayerMask layerMask;

        private bool buttonIsLockedOnPressedState;
        private bool isButtonPressed;
        public bool ButtonIsLockedOnPressedState => buttonIsLockedOnPressedState;
        public Vector3 LocalStartPos => localStartPos;
        public Vector3 LocalEndPos => localEndPos;
        /// <summary>
        /// Pressables support far interaction by default.
        /// </summary>
        protected override bool AllowFarInteractionByDefault => true;

        public bool IsButtonPressed
        {
            get => isButtonPressed;
            set
            {
                if (isButtonPressed == value) return;

                isButtonPressed = value;
                if (isButtonPressed)
                {
                    Debug.Log("Button Pressed", this);
                    OnButtonPressed?.Invoke();
                }
                else
                {
                    Debug.Log("Button Released", this);
                    OnButtonReleased?.Invoke();
                }
            }
        }

        [Space]
        public UnityEvent OnButtonPressed;
        public UnityEvent OnButtonReleased;

        private GameObject touchingGO; // direct-touch source (set by OnTriggerEnter / OnButtonTouched)

        // Far-pressure observers. Updated by OnFarAnalogPress; max value drives press
        // state when no direct touch is active.
        private readonly System.Collections.Generic.Dictionary<SYLERIX_Controller, float> m_FarPressures
            = new System.Collections.Generic.Dictionary<SYLERIX_Controller, float>(2);

        /// <summary>
        /// Visual-only fraction (0–1) at which the object is held while a far ray is
        /// hovering. Has no effect on actual press state — only sustained far
        /// pressure or direct touch can engage the press logic.
        /// </summary>
        private const float farHoverDepthFraction = 0.2f;

        // Tracks how many far rays are currently hovering this Pressable.
        // Multiple rays can hover the same Pressable simultaneously; we want hover
        // feedback whenever any of them is on it.
        private int m_FarHoverCount;

        /// <summary>
        /// Awake captures the rest pose, so the object must be at rest when it wakes or when
        /// SetProperties is run from the context menu.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            SetProperties();
        }

        private Coroutine springRoutine;

        protected void Update()
        {
            BehaviourOnTouch();
        }

        /// <summary>
        /// Subscription is tied to enable state so a disabled pressable ignores flag flips.
        /// </summary>
        protected void OnEnable()
        {
            OnIsInteractableChanged += HandleIsInteractableChanged;
        }

        protected void OnDisable()
        {
            OnIsInteractableChanged -= HandleIsInteractableChanged;
            // A locked button keeps its pressed pose and state across disable. Otherwise the field
            // is written directly, bypassing the setter, so no Released event fires.
            if (!buttonIsLockedOnPressedState)
            {
                transform.localPosition = localStartPos;
                isButtonPressed = false;
            }

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            touchingGO = null;
            m_FarHoverCount = 0;
            m_FarPressures.Clear();
        }

        /// <summary>
        /// Called from <see cref="Interactable.IsInteractable"/> when the flag flips.
        /// If the flag just went false, drop all far pressure so the object springs back.
        /// Locked state is preserved — the lock is user-driven.
        /// </summary>
        private void HandleIsInteractableChanged()
        {
            if (IsInteractable) return;
            if (buttonIsLockedOnPressedState) return;

            m_FarPressures.Clear();
            FarSpringBack();
        }

        protected void OnTriggerEnter(Collider other)
        {
            // Ignores a second touch while one is active. When not interactable, a new touch may
            // still replace touchingGO, but BehaviourOnTouch then drops it.
            if (touchingGO != null && IsInteractable)
                return;

            if (buttonIsLockedOnPressedState)
                return;

            // Layer test: bit N of the mask must be set for a collider on layer N.
            if (((1 << other.gameObject.layer) & layerMask.value) == 0)
                return;

            if (onlyUseIndexFinger)
            {
                if (other.CompareTag(TagData.indexFingerTag))
                {
                    OnButtonTouched(other.gameObject, other.ClosestPoint(transform.position));
                }
            }
            else
            {
                if (other.CompareTag(TagData.handTag) || other.CompareTag(TagData.indexFingerTag))
                {
                    OnButtonTouched(other.gameObject, other.ClosestPoint(transform.position));
                }
            }
        }

        protected void OnTriggerExit(Collider other)
        {
            if (touchingGO == null)
                return;

            if (buttonIsLockedOnPressedState)
                return;

            if (((1 << other.gameObject.layer) & layerMask.value) == 0)
                return;

            if (other.gameObject == touchingGO)
            {
                touchingGO = null;
                OnTouchExited();
            }
        }

        protected void OnMouseDown()
        {
            if (!IsInteractable) return;
            if (buttonIsLockedOnPressedState) return;

            if (touchingInteractor != null)
            {
                touchingGO = touchingInteractor.gameObject;
            }
                
            if (springRoutine != null)
            { 
                StopCoroutine(springRoutine);
            }
            // Mouse press jumps straight to full depth instead of tracking motion.
            transform.localPosition = localEndPos;
            IsButtonPressed = true;
            if (audioSource != null)
            {
                audioSource.Play();
            }
            if (lockAtPressedState)
            {
                buttonIsLockedOnPressedState = true;
                IsInteractable = false;
            }
        }


        protected void OnMouseUp()
        {
            if (!IsInteractable) return;
            if (ButtonIsLockedOnPressedState) return;

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
            }

            springRoutine = StartCoroutine(SpringRoutine());

            touchingGO = null;
        }

        /// <summary>
        /// Cache localPosition, globalPosition and pressDirection to avoid expensive calculations on update
        /// </summary>
        [ContextMenu("Reset Press Axis and Depth")]
        public void SetProperties()
        {
            // Axis is taken to parent space and normalized, so pressDepth is in parent units.
            // Example: depth 0.02 along forward puts the end 0.02 from the start.
            localPressDirection = transform.parent.InverseTransformDirection(transform.TransformDirection(pressAxis)).normalized;
            localStartPos = transform.localPosition;
            localEndPos = localStartPos + localPressDirection * pressDepth;
        }

        /// <summary>
        /// Called when the button is touched by a controller.
        /// </summary>
        /// <param name="objectOnTouch">The GameObject that has touched the button (e.g. controller)</param>
        /// <param name="closestPointOnColl">The closes point to the button on the touching GameObject's collider</param>
        protected void OnButtonTouched(GameObject objectOnTouch, Vector3 closestPointOnColl)
        {
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
            }

            // Only a touch coming from the side opposite the press direction counts: the offset
            // from the contact to the button must point along the press axis.
            Vector3 localPointOnCollider = transform.parent.InverseTransformPoint(closestPointOnColl);
            Vector3 localOffsetToPressDir = (transform.localPosition - localPointOnCollider);

            if (Vector3.Dot(localPressDirection, localOffsetToPressDir.normalized) > 0f)
            {
                touchingGO = objectOnTouch;
            }

            // If a valid touching object was assigned, cache the offset along the press axis
            // so the button can be driven smoothly while pressed.
            if (touchingGO != null)
            {
                // Keeps the button's initial gap to the toucher along the axis, so the press
                // begins from contact rather than snapping to the toucher's centre.
                localOffsetOnPressDirection = Vector3.Project(transform.localPosition - transform.parent.InverseTransformPoint(touchingGO.transform.position), localPressDirection);
                return;
            }
            else
            {
                // The touch came from behind, so nothing is pressed and the button returns to
                // rest.
                springRoutine = StartCoroutine(SpringRoutine());
            }
        }

        /// <summary>
        /// Moves the button along its press axis while it is being physically touched by a controller.
        /// </summary>
        protected void BehaviourOnTouch()
        {
            if (touchingGO == null || buttonIsLockedOnPressedState)
                return;

            if (touchingInteractor == null)
                return;

            // Mouse-driven controllers are handled by OnMouseDown/Up instead.
            if (touchingGO?.GetComponentInParent<SYLERIX_Mouse_Controller>())
                return;

            // Disabled while the parent flag is false: drop the touch and spring back.
            if (!IsInteractable)
            {
                touchingGO = null;
                OnTouchExited();
                return;
            }

            Vector3 targetPosition = GetTargetPositionOnAxis();

            // Cap the button position to unintended opposite-direction movement caused by object rotation.
            if (Vector3.Distance(targetPosition, localStartPos) > pressDepth)
            {
                transform.localPosition = localEndPos;
            }
            else if (Vector3.Distance(targetPosition, localEndPos) > pressDepth)
            {
                transform.localPosition = localStartPos;
            }
            else
            {
                transform.localPosition = targetPosition;
            }

            CheckForPressedState();
        }

        /// <summary>
        /// Computes where the button should sit given the current direct-touch controller
        /// position, projected onto the press axis. Used both for direct touch (every frame
        /// while <see cref="touchingGO"/> is set) and for the passive side of a
        /// <see cref="BidirectionalPressable"/> pair. Returns the unclamped position; callers
        /// are responsible for the <c>pressDepth</c> guard rails.
        /// </summary>
        public Vector3 GetTargetPositionOnAxis()
        {
            // Replaces the start's axis component with the toucher's axis position plus the cached
            // offset, keeping the start's off-axis components. Requires touchingGO to be non-null.
            return Vector3.Project(transform.parent.InverseTransformPoint(touchingGO.transform.position), localPressDirection)
                   + localOffsetOnPressDirection
                   - Vector3.Project(localStartPos, localPressDirection)
                   + localStartPos;
        }
        
        /// <summary>
        /// Invokes events based on the current pressed state
        /// </summary>
        protected void CheckForPressedState()
        {
            // The ratios below divide by pressDepth; at 0 they yield NaN or infinity, so presses
            // never register through this path.
            float dist = Vector3.Distance(transform.localPosition, localEndPos);

            if (IsButtonPressed)
            {
                // Check if end position moved too far (> 15% of depth)
                if ((dist / pressDepth) > 0.15f)
                {
                    IsButtonPressed = false;
                    // Short haptic pulse on release.
                    touchingGO?.GetComponentInParent<SYLERIX_Controller>()?.TriggerHapticPulse(2500, 0);
                }
            }
            else
            {
                // If near enough to the end, register pressed state
                if ((dist / pressDepth) <= 0.05f)
                {
                    IsButtonPressed = true;

                    if (touchingGO != null)
                    {
                        // Only direct touch applies the lock here; the far path sets it in
                        // ApplyFarPressState.
                        buttonIsLockedOnPressedState = lockAtPressedState;
                    }
                    
                    touchingGO?.GetComponentInParent<SYLERIX_Controller>()?.TriggerHapticPulse(2500, 0);
                    
                    if (audioSource != null)
                    {
                        audioSource.Play();
                    }

                    if (buttonIsLockedOnPressedState)
                    {
                        // Dropping the toucher once locked stops BehaviourOnTouch from moving the
                        // locked button.
                        touchingGO = null;
                    }
                }
            }
        }

        /// <summary>
        /// Button is locked in pressed state and can be unlocked by pressing again
        /// (only functional if LockAtPressedState is true)
        /// </summary>
        public void ReleaseFromLockedState()
        {
            if (!buttonIsLockedOnPressedState) return;
            buttonIsLockedOnPressedState = false;
            IsInteractable = true;

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
            }

            springRoutine = StartCoroutine(SpringRoutine());
        }

        /// <summary>
        /// Button is locked in pressed state and can be unlocked by pressing again
        /// (only functional if LockAtPressedState is true)
        /// </summary>
        public void LockInPressedState()
        {
            buttonIsLockedOnPressedState = true;
            IsInteractable = false;
            transform.localPosition = localEndPos;
            IsButtonPressed = true;
        }

        private void OnTouchExited()
        {
            if (!buttonIsLockedOnPressedState)
            {
                springRoutine = StartCoroutine(SpringRoutine());
            }
        }

        // ---------------------------------------------------------------------
        // IFarPressable
        // ---------------------------------------------------------------------

        /// <summary>
        /// Highest analog pressure across currently-observing far interactors (0–1).
        /// </summary>
        private float GetMaxFarPressure()
        {
            float max = 0f;
            foreach (float p in m_FarPressures.Values)
                if (p > max) max = p;
            return max;
        }

        /// <summary>True when this Pressable can be far-pressed right now.</summary>
        private bool CanFarPress => IsInteractable && !buttonIsLockedOnPressedState && pressDepth > 0f;

        /// <summary>
        /// Drives <see cref="transform.localPosition"/> toward
        /// <see cref="LocalEndPos"/> scaled by the effective far pressure, then runs the
        /// standard press-state check (which fires <see cref="OnButtonPressed"/> once
        /// the depth threshold is crossed). Locks the button into its pressed position
        /// when <see cref="lockAtPressedState"/> is set, just like direct touch.
        /// </summary>
        private void ApplyFarPressState(float maxPressure, SYLERIX_Controller hapticTarget)
        {
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            // Example: pressure 0.5 gives a depth of 0.2 + 0.8 × 0.5 = 0.6 of pressDepth.
            float depthFraction = Mathf.Lerp(farHoverDepthFraction, 1f, Mathf.Clamp01(maxPressure));
            transform.localPosition = Vector3.Lerp(localStartPos, localEndPos, depthFraction);

            bool wasPressed = IsButtonPressed;
            CheckForPressedState();

            if (!wasPressed && IsButtonPressed)
            {
                if (lockAtPressedState) buttonIsLockedOnPressedState = true;
                if (hapticTarget != null) hapticTarget.TriggerHapticPulse(2500, 0f);
            }
        }

        private void FarSpringBack()
        {
            if (springRoutine != null) StopCoroutine(springRoutine);
            // Coroutines cannot start on inactive objects, so the button is placed at rest
            // directly and its state is re-evaluated.
            if (gameObject.activeInHierarchy)
            {
                springRoutine = StartCoroutine(SpringRoutine());
            }
            else
            {
                springRoutine = null;
                transform.localPosition = localStartPos;
                CheckForPressedState();
            }
        }

        public void OnFarHoverEnter()
        {
            // Always track hover count so OnFarHoverExit can balance regardless of
            // current IsInteractable state — otherwise a disabled-then-re-enabled
            // Pressable would have a stale count.
            m_FarHoverCount++;

            if (!CanFarPress) return;

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }
            transform.localPosition = Vector3.Lerp(localStartPos, localEndPos, farHoverDepthFraction);
        }

        public void OnFarHoverExit(SYLERIX_Controller controller)
        {
            // Clamped so an unmatched exit cannot drive the count negative.
            m_FarHoverCount = Mathf.Max(0, m_FarHoverCount - 1);
            m_FarPressures.Remove(controller);

            if (!IsInteractable || buttonIsLockedOnPressedState) return;

            // Other rays still hovering (or analog holds) → keep button at resting depth.
            if (m_FarHoverCount > 0)
            {
                float remaining = GetMaxFarPressure();
                // Pressures of 0.01 or less count as released, so residual analog noise does not
                // hold the button down.
                if (remaining > 0.01f)
                {
                    ApplyFarPressState(remaining, null);
                }
                else if (pressDepth > 0f)
                {
                    if (springRoutine != null)
                    {
                        StopCoroutine(springRoutine);
                        springRoutine = null;
                    }
                    transform.localPosition = Vector3.Lerp(localStartPos, localEndPos, farHoverDepthFraction);
                    CheckForPressedState();
                }
                return;
            }

            FarSpringBack();
        }

        public void OnFarAnalogPress(float pressure, SYLERIX_Controller controller)
        {
            if (!CanFarPress) return;

            // Keyed by controller, so each hand's latest value replaces its previous one; the
            // maximum across hands drives the depth.
            m_FarPressures[controller] = pressure;
            ApplyFarPressState(GetMaxFarPressure(), controller);
        }

        public void OnFarRelease(SYLERIX_Controller controller)
        {
            m_FarPressures.Remove(controller);

            if (!IsInteractable || buttonIsLockedOnPressedState) return;

            float remaining = GetMaxFarPressure();
            if (remaining > 0.01f)
            {
                // Another far analog source still pressing — keep holding.
                ApplyFarPressState(remaining, null);
                return;
            }

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            // After release the button sits at hover depth, since the ray is presumably still on
            // it; the press check then releases it once past the 15% band.
            if (CanFarPress)
            {
                // Return to hover depth; spring back if far pressing isn't possible.
                transform.localPosition = Vector3.Lerp(localStartPos, localEndPos, farHoverDepthFraction);
                CheckForPressedState();
            }
            else
            {
                FarSpringBack();
            }
        }

        /// <summary>
        /// Smoothly returns the button to its starting position when not actively touched.
        /// </summary>
        private System.Collections.IEnumerator SpringRoutine()
        {
            float t = 0f;
            while (t <= 1f)
            {
                // t rises about 3 per second and is also the lerp factor from the current
                // position, so the return eases out and finishes in roughly a third of a second.
                t += Time.deltaTime * 3;
                transform.localPosition = Vector3.Lerp(transform.localPosition, localStartPos, t);
                CheckForPressedState();
                yield return null;
            }

            transform.localPosition = localStartPos;
        }
    }
}
