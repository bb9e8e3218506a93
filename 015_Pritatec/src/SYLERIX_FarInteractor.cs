using UnityEngine;
using System.Collections;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Far interaction controller. Handles raycasting, beam visual (Bezier curve),
    /// far grab requests, and interaction handoff.
    /// </summary>
    [RequireComponent(typeof(SYLERIX_Controller))]
    [DefaultExecutionOrder(-100)]
    public class SYLERIX_FarInteractor : MonoBehaviour
    {
        [SerializeField, Tooltip("Layers checked for Interactable far-hover candidates. VRButtons are detected on any layer. Defaults to Interactable layers if not set.")]
        private LayerMask rayLayerMask;
        [Header("Ray Settings")]
        [SerializeField, Tooltip("Maximum ray distance for far interaction.")]
        private float maxRayDistance = 20f;
        [SerializeField, Tooltip("Origin transform for the ray. Defaults to this transform if not set.")]
        private Transform rayOrigin;
        [SerializeField, Tooltip("Sphere cast radius for easier targeting.")]
        private float rayRadius = 0.02f;
        [SerializeField, Tooltip("Number of points in the Bezier curve.")]
        private int curveResolution = 20;
        [SerializeField, Tooltip("How fast the beam's midpoint lerps to the actual midpoint (smoothing).")]
        private float beamLerpRate = 5f;

        [Header("Beam Visual")]
        [SerializeField, Tooltip("LineRenderer for the interaction beam. If not set, one will be created.")]
        private LineRenderer lineRenderer;
        [SerializeField, Tooltip("Default beam color shown when nothing is being hovered, aimed, or grabbed.")]
        private Color defaultColor = Color.white;
        [SerializeField, Tooltip("Color of the beam when hovering.")]
        private Color hoverColor = new Color(0.3f, 0.7f, 1f, 1f);
        [SerializeField, Tooltip("Color of the beam when grabbing.")]
        private Color grabColor = new Color(1f, 0.5f, 0.2f, 1f);
        [SerializeField, Tooltip("Color of the beam when aiming at world-space UI.")]
        private Color uiAimColor = new Color(0.6f, 0.85f, 1f, 1f);

        [Header("UI Events")]
        [Tooltip("Fires when the beam first acquires a far-interactive button as its aim target — a world-space UI canvas element/VRUIButton, or a non-canvas 3D VRButton. Drives hover haptic/audio.")]
        public UnityEvent OnUIHoverEnter = new UnityEvent();
        [Tooltip("Fires when the trigger is pressed while the beam is aimed at a world-space UI canvas.")]
        public UnityEvent OnUIClick = new UnityEvent();
        [SerializeField, Tooltip("Duration of beam color transitions.")]
        private float colorLerpDuration = 0.5f;

        [Header("Beam Growth & Shrink")]
        [SerializeField, Tooltip("How fast the beam grows/shrinks (meters per second).")]
        private float beamGrowSpeed = 30f;
        [SerializeField, Tooltip("Minimum beam length when starting to grow / idle beam length when nothing is hovered.")]
        private float beamMinLength = 0.05f;
        [SerializeField, Tooltip("Length multiplier for the idle stub relative to beamMinLength.")]
        private float idleLengthMultiplier = 3f;
        [SerializeField, Tooltip("Width multiplier for the idle beam relative to beamStartWidth.")]
        private float idleWidthMultiplier = 0.75f;

        [Header("Beam Width")]
        [SerializeField, Tooltip("Width of the beam at the start (hand end). Adjust in inspector.")]
        private float beamStartWidth = 0.005f;
        [SerializeField, Tooltip("Angular size of the beam tip. Tip width = distance * this value. Adjust to match cursor size.")]
        private float beamTipAngularSize = 0.03f;

        private readonly RaycastHit[] m_HitBuffer = new RaycastHit[32];

        // Public state
        public Interactable FarHoveredInteractable { get; private set; }
        public RaycastHit? LastHit { get; private set; }
        public bool IsFarHovering => FarHoveredInteractable != null;
        public bool IsFarGrabActive { get; internal set; }
        public Vector3 RayOriginPoint => m_RayOrigin.position;
        public Vector3 RayDirection => m_RayOrigin.forward;
        public SYLERIX_Controller Controller => m_Controller;

        /// <summary>Which hand this interactor belongs to.</summary>
        public ControllerOffset.Hand HandSide => m_HandSide;

        /// <summary>True when the beam is aiming at world-space UI (no 3D interactable hit).</summary>
        public bool IsAimingUI => m_IsAimingUI;

        /// <summary>True when the beam's hit is a UI canvas (handled by PointerEventData).</summary>
        public bool IsBeamOnCanvas => m_BeamHitsCanvas;

        // Cross-component configuration accessors.
        public LayerMask RayLayerMask => rayLayerMask;
        public float MaxRayDistance => maxRayDistance;
        public float RayRadius => rayRadius;

        /// <summary>The far-pressable button currently under the beam, if any.</summary>
        public IFarPressable FarHoveredButton => m_FarHoveredButton;

        // Controller components
        private SYLERIX_Controller m_Controller;
        private Transform m_RayOrigin;

        // Beam state
        private Vector3 m_IntermediateMidpoint;
        private Coroutine m_ColorLerpCoroutine;
        private bool m_BeamVisible;
        private float m_CurrentBeamLength;
        private bool m_IsShrinking;
        private bool m_IsIdle; // idle stub mode
        private bool m_IsAimingUI; // true when aiming at world-space UI (no 3D hit)
        private bool m_BeamHitsCanvas; // true when the beam's hit is a UI canvas
        private bool m_BeamShowingUI; // true while the beam is drawn onto a canvas
        private Vector3 m_UIHitPoint;
        private float m_UIHitDistance;
        private ControllerOffset.Hand m_HandSide;

        // Far-hover button state (VRButtons not on the Interactable layer — handled via OnFarHoverEnter/OnFarAnalogPress/OnFarRelease)
        private IFarPressable m_FarHoveredButton;
        private bool m_FarButtonPressed;
        private bool m_FarButtonRequiresRelease;
        private Object FarButtonObject => m_FarHoveredButton as Object;

        /// <summary>
        /// Resolves the controller, ray origin, hand side and layer mask once. Awake runs before
        /// OnEnable, so m_Controller is set before the listeners are added.
        /// </summary>
        private void Awake()
        {
            m_Controller = GetComponent<SYLERIX_Controller>();

            // Auto-detect ray origin
            m_RayOrigin = rayOrigin != null ? rayOrigin : transform;

            // Auto-detect hand side from parent ControllerOffset
            ControllerOffset offset = GetComponentInParent<ControllerOffset>();
            // With no ControllerOffset in the parents, the interactor is treated as the left hand.
            m_HandSide = offset != null ? offset.hand : ControllerOffset.Hand.Left;

            // Default far-hover detection to the standard interactable layers.
            if (rayLayerMask.value == 0)
            {
                rayLayerMask = LayerMask.GetMask("Interactable")
                             | LayerMask.GetMask("Interactable Handling");
            }

            // Setup LineRenderer
            SetupLineRenderer();

            // Start in idle stub mode — always-on short beam
            m_IsIdle = true;
            // The idle stub is drawn from the first Update, so nothing grows from zero length.
            m_CurrentBeamLength = beamMinLength;
        }

        private void OnEnable()
        {
            m_Controller.OnGrab.AddListener(OnControllerGrab);
            m_Controller.OnRelease.AddListener(OnControllerRelease);
        }

        /// <summary>
        /// The listeners are removed before hover is cleared, and any far button gets
        /// OnFarHoverExit, so no button is left hovered while this interactor is off.
        /// </summary>
        private void OnDisable()
        {
            m_Controller.OnGrab.RemoveListener(OnControllerGrab);
            m_Controller.OnRelease.RemoveListener(OnControllerRelease);
            ClearFarHover();
            ClearFarButton();
            HideBeamImmediate();
        }

        private void SetupLineRenderer()
        {
            if (lineRenderer == null)
            {
                // Try to find existing LineRenderer on this object
                lineRenderer = GetComponent<LineRenderer>();
                if (lineRenderer == null)
                {
                    lineRenderer = gameObject.AddComponent<LineRenderer>();
                }
            }

            // Only curveResolution positions are set here. DrawBezierCurve writes exactly this
            // many, so changing curveResolution at runtime would not resize the line.
            lineRenderer.positionCount = curveResolution;
            lineRenderer.useWorldSpace = true;
            lineRenderer.enabled = false;
            // 32767 is the largest sorting order, which puts the beam above other sorted
            // renderers.
            lineRenderer.sortingOrder = 32767;

            // Configure the material if one is assigned
            if (lineRenderer.sharedMaterial != null)
            {
                // Reading .material makes a copy of the material for this renderer. The render
                // queue and ZTest changes then apply only to this beam and not to the shared
                // asset.
                Material mat = lineRenderer.material;
                mat.renderQueue = 4000; // Overlay queue

                // Disable depth test so beam always renders on top
                if (mat.HasProperty("_ZTest"))
                    mat.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);

                // Set up emission so color appears bright/unlit
                mat.EnableKeyword("_EMISSION");
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                ApplyBeamMaterialColor(defaultColor);
            }
        }

        /// <summary>
        /// Updates run in a fixed priority order, and each branch that returns ends the frame's
        /// beam work: shrinking, then near touch, then far grab, then plain grab, then squeeze with
        /// no target, then the raycast.
        /// </summary>
        private void Update()
        {
            // Drive the EventSystem's SYLERIX_FarPointerInputModule with this controller's ray.
            SYLERIX_FarPointerInputModule.DriveActivePointer(this);

            // Handle shrinking animation
            if (m_IsShrinking)
            {
                // The beam shrinks at the same speed it grows. At 30 m/s, a 6 m beam reaches the
                // stub in about 0.2 s. No raycast runs until the shrink finishes.
                m_CurrentBeamLength -= beamGrowSpeed * Time.deltaTime;
                if (m_CurrentBeamLength <= beamMinLength)
                {
                    m_CurrentBeamLength = beamMinLength;
                    m_IsShrinking = false;
                    m_IsIdle = true;
                }
                Vector3 startPos = m_RayOrigin.position;
                Vector3 direction = m_RayOrigin.forward;
                Vector3 endPos = startPos + direction * m_CurrentBeamLength;
                DrawBeamDirect(startPos, endPos, direction, m_CurrentBeamLength);
                return;
            }

            // Idle mode: always-on stub beam, no ray cast.
            if (m_IsIdle)
            {
                SetBeamVisible(true);
                Vector3 startPos = m_RayOrigin.position;
                Vector3 direction = m_RayOrigin.forward;
                float idleLen = beamMinLength * idleLengthMultiplier;
                Vector3 endPos = startPos + direction * idleLen;
                DrawBezierCurve(startPos, Vector3.Lerp(startPos, endPos, 0.5f), endPos);
                float w = beamStartWidth * idleWidthMultiplier;
                lineRenderer.startWidth = w;
                lineRenderer.endWidth = w;
                // Fall through so hover detection can grow the beam if an interactable appears
            }

            // Touching an interactable up close without far hover: hide the beam
            if (m_Controller.touchedInteractable != null && !m_Controller.isFarHover)
            {
                if (FarHoveredInteractable != null)
                {
                    ClearFarHover();
                }
                ClearFarButton();
                m_IsAimingUI = false;
                HideBeamImmediate();
                return;
            }

            // If grabbing a far object, keep beam alive targeting the object
            if (IsFarGrabActive && m_Controller.grabbedBaseGrabbable != null)
            {
                FarGrabHandler grabHandler = GetComponent<FarGrabHandler>();
                Vector3 grabbedPos = (grabHandler != null ? grabHandler.ProxyGrabPoint : null) ?? m_Controller.grabbedBaseGrabbable.transform.position;
                float distance = Vector3.Distance(m_RayOrigin.position, grabbedPos);
                GrowBeamToward(distance);
                UpdateBeamToTarget(grabbedPos, distance);
                return;
            }

            // While holding an object that is not far-grabbed, hide the beam.
            if (m_Controller.grabbedBaseGrabbable != null)
            {
                if (FarHoveredInteractable != null) ClearFarHover();
                m_IsAimingUI = false;
                HideBeamImmediate();
                return;
            }

            // A pressed trigger or grip with nothing targeted returns the beam to idle.
            if ((m_Controller.TriggerPressed || m_Controller.GripPressed)
                && FarHoveredInteractable == null && FarButtonObject == null && !m_IsAimingUI && !m_BeamHitsCanvas)
            {
                TransitionToIdle();
                return;
            }

            PerformRaycast();

            // Handle button press/release for far button (custom physics VRButtons not on Interactable layer)
            HandleButtonPressRelease();
        }

        /// <summary>
        /// Sphere-casts on all layers, including trigger colliders. The nearest Interactable and
        /// the nearest far button are tracked separately, and a canvas hit reported by the UI
        /// module outranks both.
        /// </summary>
        private void PerformRaycast()
        {
            Vector3 origin = m_RayOrigin.position;
            Vector3 direction = m_RayOrigin.forward;

            // Hits beyond 32 are dropped, because the buffer holds only 32.
            int hitCount = Physics.SphereCastNonAlloc(
                origin,
                rayRadius,
                direction,
                m_HitBuffer,
                maxRayDistance,
                ~0,
                QueryTriggerInteraction.Collide);

            Interactable closestInteractable = null;
            RaycastHit interactableHit = new RaycastHit();
            float closestInteractableDist = float.MaxValue;

            IFarPressable farButton = null;
            RaycastHit farButtonHit = new RaycastHit();
            float closestFarButtonDist = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                ref RaycastHit hit = ref m_HitBuffer[i];

                // Grabbable / ParentGrabbable candidate on the Interactable layer. IFarPressable
                // interactables are skipped here and picked up by the button check below.
                if (((1 << hit.collider.gameObject.layer) & rayLayerMask) != 0)
                {
                    Interactable[] interactables = hit.collider.GetComponentsInParent<Interactable>();
                    foreach (var interactable in interactables)
                    {
                        // IFarPressable interactables are left out of this search so they are
                        // handled only as buttons.
                        if (interactable is IFarPressable) continue;
                        if (!interactable.enabled) continue;
                        if (!interactable.AllowFarInteraction) continue;
                        if (hit.distance < closestInteractableDist)
                        {
                            closestInteractable = interactable;
                            interactableHit = hit;
                            closestInteractableDist = hit.distance;
                        }
                    }
                }

                // IFarPressable candidate (VRButton, etc.) — any layer
                IFarPressable button = hit.collider.GetComponentInParent<IFarPressable>();
                if (button != null && hit.distance < closestFarButtonDist)
                {
                    var btnComponent = button as Behaviour;
                    if (btnComponent != null && btnComponent.enabled &&
                        button.AllowFarInteraction &&
                        btnComponent.GetComponentInParent<Canvas>() == null)
                    {
                        farButton = button;
                        farButtonHit = hit;
                        closestFarButtonDist = hit.distance;
                    }
                }
            }

            // A canvas hit takes precedence over 3D targets. When both a button and an
            // interactable were hit, the nearer one wins; a button bound to the same
            // object as the interactable always wins.
            if (m_BeamHitsCanvas)
            {
                closestInteractable = null;
                farButton = null;
            }
            else if (farButton != null && closestInteractable != null)
            {
                // A button on the same object or the same Rigidbody as the interactable always
                // wins, whatever the distance. Otherwise the nearer one wins, and on a tie the
                // button wins.
                if (IsBoundTo(((Component)farButton).transform, closestInteractable.transform))
                {
                    // Same object: the button takes over.
                    closestInteractable = null;
                }
                else if (closestInteractableDist < closestFarButtonDist) farButton = null;
                else closestInteractable = null;
            }

            if (closestInteractable != null)
            {
                ClearFarButton();
                m_BeamShowingUI = false;
                LastHit = interactableHit;

                // A new target makes the beam grow again from the stub length, starting from a
                // midpoint at the origin.
                if (closestInteractable != FarHoveredInteractable)
                {
                    m_CurrentBeamLength = beamMinLength;
                    m_IntermediateMidpoint = m_RayOrigin.position;
                    FarHoveredInteractable = closestInteractable;
                    m_Controller.SetFarHoverCandidate(closestInteractable);
                    SetBeamColor(false);
                }

                // Grow beam toward hit point
                m_IsShrinking = false;
                float targetDist = interactableHit.distance;
                GrowBeamToward(targetDist);
                UpdateBeamToTarget(interactableHit.point, targetDist);
            }
            else if (farButton != null)
            {
                if (FarHoveredInteractable != null) ClearFarHover();
                m_BeamShowingUI = false;
                LastHit = farButtonHit;

                // Targets are compared as Unity Objects, so a destroyed button counts as a
                // different button.
                if ((Object)farButton != FarButtonObject)
                {
                    ClearFarButton();
                    m_FarHoveredButton = farButton;
                    m_FarButtonPressed = false;
                    // If the trigger is already held when a new button comes under the
                    // beam, wait for it to be released before this button reacts, so a
                    // squeeze started elsewhere doesn't press it.
                    float initialSqueeze = Mathf.Max(m_Controller.TriggerValue, m_Controller.GripValue);
                    // A squeeze above 0.01 when a button is first hovered locks that button until
                    // the squeeze is released.
                    m_FarButtonRequiresRelease = initialSqueeze > 0.01f;
                    m_CurrentBeamLength = beamMinLength;
                    m_IntermediateMidpoint = m_RayOrigin.position;
                    farButton.OnFarHoverEnter();
                    OnUIHoverEnter.Invoke();
                    SetBeamColor(false);
                }

                m_IsShrinking = false;
                float farButtonDist = farButtonHit.distance;
                GrowBeamToward(farButtonDist);
                UpdateBeamToTarget(farButtonHit.point, farButtonDist);
            }
            else if (m_BeamHitsCanvas)
            {
                // No 3D target, but the ray is hitting a world-space UI canvas.
                // Render the beam at the UI plane's depth so it appears
                // to land on the UI surface rather than 3D objects behind it.
                if (FarHoveredInteractable != null) ClearFarHover();
                ClearFarButton();
                // This builds a hit from the UI module's point and distance, with the normal
                // facing back along the ray.
                LastHit = new RaycastHit
                {
                    point = m_UIHitPoint,
                    normal = -direction,
                    distance = m_UIHitDistance
                };

                if (!m_BeamShowingUI)
                {
                    m_BeamShowingUI = true;
                    m_CurrentBeamLength = beamMinLength;
                    m_IntermediateMidpoint = m_RayOrigin.position;
                    SetBeamColor(false);
                }

                m_IsShrinking = false;
                GrowBeamToward(m_UIHitDistance);
                UpdateBeamToTarget(m_UIHitPoint, m_UIHitDistance);
            }
            else
            {
                LastHit = null;
                // The color is reset only if something was targeted before, which avoids starting
                // a new color lerp every idle frame.
                bool shouldNotify = FarHoveredInteractable != null || FarButtonObject != null || m_BeamShowingUI;
                if (FarHoveredInteractable != null) ClearFarHover();
                ClearFarButton();
                m_BeamShowingUI = false;
                if (shouldNotify) SetBeamColor(false);
                TransitionToIdle();
            }
        }

        /// <summary>
        /// Called by SYLERIX_FarPointerInputModule to report whether the controller ray rests
        /// on a world-space UI canvas and/or an interactive element, with the hit point
        /// and distance along the ray.
        /// </summary>
        internal void SetUIAimState(bool overCanvas, bool overInteractive, Vector3 worldHitPoint, float distance)
        {
            m_BeamHitsCanvas = overCanvas;
            m_IsAimingUI = overInteractive;
            m_UIHitPoint = worldHitPoint;
            m_UIHitDistance = distance;
        }

        /// <summary>
        /// True if `child` is the same GameObject or a descendant of `ancestor`.
        /// </summary>
        private static bool IsDescendantOf(Transform child, Transform ancestor)
        {
            if (child == null || ancestor == null) return false;
            Transform t = child;
            while (t != null)
            {
                if (t == ancestor) return true;
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// True when `child` belongs to the same object as `interactable`:
        /// same GameObject, hierarchy descendant either way, or sharing a Rigidbody.
        /// </summary>
        private static bool IsBoundTo(Transform child, Transform interactable)
        {
            if (child == null || interactable == null) return false;
            if (IsDescendantOf(child, interactable)) return true;
            if (IsDescendantOf(interactable, child)) return true;
            Rigidbody childRb = child.GetComponentInParent<Rigidbody>();
            Rigidbody interactableRb = interactable.GetComponentInParent<Rigidbody>();
            return childRb != null && childRb == interactableRb;
        }

        private void ClearFarHover()
        {
            FarHoveredInteractable = null;
            m_Controller.SetFarHoverCandidate(null);
        }

        private void ClearFarButton()
        {
            if (m_FarHoveredButton == null) return;
            if (FarButtonObject != null)
                m_FarHoveredButton.OnFarHoverExit(m_Controller);
            m_FarHoveredButton = null;
            m_FarButtonPressed = false;
            m_FarButtonRequiresRelease = false;
        }

        /// <summary>
        /// Sends the greater of trigger and grip as an analog press while it is above 0.01.
        /// OnFarRelease is sent once, only after a press was sent.
        /// </summary>
        private void HandleButtonPressRelease()
        {
            if (FarButtonObject == null) return;

            float squeeze = Mathf.Max(m_Controller.TriggerValue, m_Controller.GripValue);
            if (m_FarButtonRequiresRelease)
            {
                if (squeeze <= 0.01f) m_FarButtonRequiresRelease = false;
                return;
            }

            if (squeeze > 0.01f)
            {
                m_FarButtonPressed = true;
                m_FarHoveredButton.OnFarAnalogPress(squeeze, m_Controller);
            }
            else if (m_FarButtonPressed)
            {
                m_FarButtonPressed = false;
                m_FarHoveredButton.OnFarRelease(m_Controller);
            }
        }

        private void OnControllerGrab()
        {
            // The controller's OnGrab fires from both near grabs and far grabs. Only
            // treat it as a far-grab handoff when the beam is actively far-hovering.
            if (!m_Controller.isFarHover || m_Controller.grabbedBaseGrabbable == null) return;

            // A Grabbable in far attach mode, or any grabbed object that is not a Grabbable
            // (e.g. a ParentGrabbable proxy), counts as a far grab.
            bool isFarGrab = false;
            var grabbable = m_Controller.grabbedBaseGrabbable as Grabbable;
            if (grabbable != null && grabbable.FarAttachMode == Grabbable.FAR_ATTACH_MODE.Far)
            {
                isFarGrab = true;
            }
            else if (grabbable == null)
            {
                isFarGrab = true;
            }

            if (isFarGrab)
            {
                IsFarGrabActive = true;
                m_IsAimingUI = false;
                SetBeamColor(true);
            }
            else
            {
                // Near grab path — the beam should not stay active.
                IsFarGrabActive = false;
                FarHoveredInteractable = null;
                LastHit = null;
                TransitionToIdle();
            }
        }

        private void OnControllerRelease()
        {
            IsFarGrabActive = false;
            // The beam color is reset even when the released grab was not a far grab.
            SetBeamColor(false);
        }

        /// <summary>
        /// Grow the beam toward a target distance at beamGrowSpeed m/s.
        /// </summary>
        private void GrowBeamToward(float targetDistance)
        {
            // Growth is linear. When the beam is longer than the target, it eases back toward the
            // target by a lerp with factor deltaTime * beamGrowSpeed. At 30 m/s and 90 fps that
            // factor is about 0.33, and at frame times of 1/30 s or longer it snaps straight to
            // the target.
            if (m_CurrentBeamLength < targetDistance)
            {
                m_CurrentBeamLength += beamGrowSpeed * Time.deltaTime;
                if (m_CurrentBeamLength > targetDistance)
                    m_CurrentBeamLength = targetDistance;
            }
            else
            {
                // Ease back toward target if already past it
                m_CurrentBeamLength = Mathf.Lerp(m_CurrentBeamLength, targetDistance, Time.deltaTime * beamGrowSpeed);
            }
        }

        /// <summary>
        /// Transition back to idle stub mode. If beam is long, shrink first; if already short, go straight to idle.
        /// </summary>
        private void TransitionToIdle()
        {
            // A call that is already idle does nothing, so calling this every frame costs nothing.
            if (m_IsIdle && !m_IsShrinking) return;

            if (m_CurrentBeamLength <= beamMinLength)
            {
                // Already near stub size — snap straight to idle
                m_CurrentBeamLength = beamMinLength;
                m_IsShrinking = false;
                m_IsIdle = true;
                SetBeamVisible(true);
            }
            else
            {
                m_IsShrinking = true;
                m_IsIdle = false;
            }
        }

        /// <summary>
        /// Hide the beam completely (no idle stub). Used when grabbing or other active state.
        /// </summary>
        private void HideBeamImmediate()
        {
            m_BeamVisible = false;
            lineRenderer.enabled = false;
            m_CurrentBeamLength = beamMinLength;
            m_IsShrinking = false;
            m_IsIdle = false;
        }

        private void SetBeamVisible(bool visible)
        {
            if (m_BeamVisible == visible) return;

            m_BeamVisible = visible;
            lineRenderer.enabled = visible;

            if (visible)
            {
                m_IntermediateMidpoint = m_RayOrigin.position;
            }
            else
            {
                m_CurrentBeamLength = beamMinLength;
            }
        }

        private void UpdateBeamToTarget(Vector3 targetPosition, float targetDistance)
        {
            m_IsIdle = false;
            m_IsShrinking = false;

            if (!m_BeamVisible)
                SetBeamVisible(true);

            Vector3 rayOriginPos = m_RayOrigin.position;
            Vector3 direction = m_RayOrigin.forward;

            // Clamp beam drawn length to the actual target distance so the beam
            // never extends past the hit point (e.g. past a UI canvas).
            float drawDist = Mathf.Min(m_CurrentBeamLength, targetDistance);

            // If the beam is still animating (hasn't reached target distance yet),
            // further clamp the end point to the drawn distance so it appears to
            // extend toward the target rather than jumping straight to it.
            Vector3 finalEnd = targetPosition;
            // While the beam is still growing, it ends at its current length along the forward
            // axis instead of at the hit point. Once it is grown, it ends exactly at the hit.
            if (m_CurrentBeamLength < targetDistance)
            {
                finalEnd = rayOriginPos + direction * drawDist;
            }

            DrawBeamDirect(rayOriginPos, finalEnd, direction, drawDist);
        }

        /// <summary>
        /// Draw the beam from start to end, bending it along the controller's
        /// forward axis over the given drawn length.
        /// </summary>
        private void DrawBeamDirect(Vector3 start, Vector3 end, Vector3 controllerForward, float drawDist)
        {
            // Curve bulges forward along the controller's ray (not toward the 3D hit point)
            Vector3 forwardOffset = start + controllerForward * (drawDist * 0.5f);

            // Midpoint blend: UI gets ~10% forward bias, 3D gets ~60%.
            float midBias = m_BeamShowingUI ? 0.1f : 0.6f;
            // A bias of 0.6 bends the 3D beam forward along the ray, while 0.1 keeps a beam on a
            // canvas almost straight.
            Vector3 targetMidpoint = Vector3.Lerp(Vector3.Lerp(start, end, 0.5f), forwardOffset, midBias);

            // Lerp speed: faster on short beams, gentler on long beams.
            float lerpSpeed = beamLerpRate * (5f / Mathf.Max(drawDist, 0.1f));
            m_IntermediateMidpoint = Vector3.Lerp(
                m_IntermediateMidpoint,
                targetMidpoint,
                Time.deltaTime * lerpSpeed);

            DrawBezierCurve(start, m_IntermediateMidpoint, end);

            // Tip width scales with grown length (kept constant on-screen size)
            float tipWidth = Mathf.Max(drawDist * beamTipAngularSize, beamStartWidth);
            lineRenderer.startWidth = beamStartWidth;
            lineRenderer.endWidth = tipWidth;
        }

        /// <summary>
        /// Generate Bezier curve points from start to end with a control midpoint.
        /// </summary>
        private void DrawBezierCurve(Vector3 start, Vector3 control, Vector3 end)
        {
            for (int i = 0; i < curveResolution; i++)
            {
                // Dividing by curveResolution - 1 places the last point at t = 1, the exact end. A
                // resolution of 1 would divide by zero.
                float t = i / (curveResolution - 1f);
                float invT = 1f - t;

                // Quadratic Bezier formula: B(t) = (1-t)^2 * P0 + 2(1-t)t * P1 + t^2 * P2
                Vector3 point = invT * invT * start + 2f * invT * t * control + t * t * end;

                lineRenderer.SetPosition(i, point);
            }
        }

        /// <summary>
        /// Pick the beam color for the current state and lerp the material color toward it.
        /// </summary>
        private void SetBeamColor(bool isGrabbed)
        {
            Color targetColor;
            if (isGrabbed)
            {
                targetColor = grabColor;
            }
            else if (m_BeamShowingUI || m_IsAimingUI)
            {
                // Aiming at world-space UI.
                targetColor = uiAimColor;
            }
            else if (FarHoveredInteractable != null || FarButtonObject != null)
            {
                targetColor = hoverColor;
            }
            else
            {
                targetColor = defaultColor;
            }

            // A running lerp is stopped first, so two lerps never fight over the color. The new
            // lerp starts from whatever color is showing now.
            if (m_ColorLerpCoroutine != null)
            {
                StopCoroutine(m_ColorLerpCoroutine);
            }

            // StartCoroutine fails on an inactive object, so the color change is skipped there.
            if (gameObject.activeInHierarchy)
                m_ColorLerpCoroutine = StartCoroutine(LerpBeamColor(targetColor, colorLerpDuration));
        }

        private IEnumerator LerpBeamColor(Color targetColor, float duration)
        {
            if (lineRenderer.material == null) yield break;

            // A material with no _EmissionColor starts its lerp from white.
            Color startColor = lineRenderer.material.HasProperty("_EmissionColor")
                ? lineRenderer.material.GetColor("_EmissionColor")
                : Color.white;

            float time = 0f;
            // A duration of zero or less skips the loop and applies the target color at once.
            while (time < duration)
            {
                float t = time / duration;
                ApplyBeamMaterialColor(Color.Lerp(startColor, targetColor, t));
                time += Time.deltaTime;
                yield return null;
            }

            ApplyBeamMaterialColor(targetColor);
            m_ColorLerpCoroutine = null;
        }

        private void ApplyBeamMaterialColor(Color c)
        {
            Material mat = lineRenderer.material;
            if (mat == null) return;
            if (mat.HasProperty("_EmissionColor"))
                mat.SetColor("_EmissionColor", c);
            // _BaseColor is set if the material has it. Otherwise _Color is set.
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", c);
            else if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", c);
        }
    }
}
