/*
 * Runs far grabs for a controller whose far ray is hovering the target. It has two modes, chosen
 * by the grabbed object's type. For objects that are not Grabbable (proxy mode), OnBeforeGrab puts
 * a hidden child transform at the ray hit and swaps it in as the controller's attach transform, so
 * the controller's own grab attaches there; Update then keeps that proxy at the same distance
 * along the moving ray. For a Grabbable whose FarAttachMode is Far (full mode), OnGrab takes over
 * the joystick and makes the rigidbody kinematic, and Update pushes, pulls and yaws the object
 * along the ray with smoothing that depends on distance. EndFarGrab undoes whichever mode is
 * active.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Handles both Full Far Grab and Proxy Far Grab via joystick.
    /// Full Far Grab: moves the object directly toward/away along the ray.
    /// Proxy Far Grab: invisible proxy at exact first-hit distance, delegates grab to normal grab logic.
    /// </summary>
    [RequireComponent(typeof(SYLERIX_FarInteractor))]
    public class FarGrabHandler : MonoBehaviour
    {
        /// <summary>
        /// Full-mode distance limits and speed, in meters and meters per second.
        /// </summary>
        [Header("Distance Control (Full Far Grab)")]
        [Tooltip("How fast the object moves closer/further with joystick Y (meters per second at full deflection).")]
        [SerializeField] private float distanceChangeSpeed = 2f;
        [Tooltip("Minimum distance the object can be pulled to.")]
        [SerializeField] private float minDistance = 0.3f;
        [Tooltip("Maximum distance the object can be pushed to.")]
        [SerializeField] private float maxDistance = 20f;
        /// <summary>
        /// Stick travel below this does nothing, and the remaining range is rescaled to 0..1 (see
        /// UpdateFullFarGrab).
        /// </summary>
        [Tooltip("Deadzone for joystick Y axis. Below this threshold, distance does not change.")]
        [SerializeField] private float distanceDeadzone = 0.3f;

        [Header("Rotation Control (Full Far Grab)")]
        [Tooltip("Rotation speed in degrees per second at full joystick deflection.")]
        [SerializeField] private float rotationSpeed = 180f;

        /// <summary>
        /// Smoothing rates are interpolated by distance: close objects follow quickly and far ones
        /// more slowly.
        /// </summary>
        [Header("Smoothing (Full Far Grab)")]
        [Tooltip("Position smooth speed when object is at minDistance (close).")]
        [SerializeField] private float positionSmoothSpeedClose = 20f;
        [Tooltip("Position smooth speed when object is at maxDistance (far).")]
        [SerializeField] private float positionSmoothSpeedFar = 5f;
        [Tooltip("Rotation smooth speed when object is at minDistance (close).")]
        [SerializeField] private float rotationSmoothSpeedClose = 20f;
        [Tooltip("Rotation smooth speed when object is at maxDistance (far).")]
        [SerializeField] private float rotationSmoothSpeedFar = 5f;

        private SYLERIX_FarInteractor m_FarInteractor;
        private SYLERIX_Controller m_Controller;
        /// <summary>
        /// The object under far grab; when it is non-null a far grab is active and Update drives
        /// it.
        /// </summary>
        private BaseGrabbable m_FarGrabbedObject;
        /// <summary>
        /// Picks which update and end path applies to m_FarGrabbedObject.
        /// </summary>
        private bool m_IsProxyMode;

        // Full farGrab
        private float m_CurrentDistance;
        /// <summary>
        /// Joystick yaw in degrees, applied about world up on top of m_InitialObjectRotation.
        /// </summary>
        private float m_AccumulatedYaw;
        private Quaternion m_InitialObjectRotation;
        private Transform m_FarGrabRbTransform;
        /// <summary>
        /// Grabbable position in the rigidbody's local space; zero when the grabbable and rigidbody
        /// share a transform.
        /// </summary>
        private Vector3 m_GrabLocalOffsetToHandle;
        /// <summary>
        /// True only when this handler made the rigidbody kinematic, so release never unsets a flag
        /// it did not set.
        /// </summary>
        private bool m_RestoreNonKinematic;

        // Proxy  Far Grab
        private Transform m_ProxyTransform;
        /// <summary>
        /// The controller's own attach transform while the proxy stands in for it; when it is
        /// non-null the swap still needs undoing.
        /// </summary>
        private Transform m_OriginalAttachTransform;
        /// <summary>
        /// Distance from the ray origin to the grab point, fixed at grab time.
        /// </summary>
        private float m_ProxyDistance;
        /// <summary>
        /// Hit point and normal in the rigidbody's local space, so they move with the object.
        /// </summary>
        private Vector3 m_GrabLocalPoint;
        private Vector3 m_GrabLocalNormal;
        /// <summary>
        /// Null when no proxy point is known; EndFarGrab resets it.
        /// </summary>
        private Vector3? m_ProxyGrabPoint;
        private Vector3 m_ProxyGrabNormal;


        public Vector3? ProxyGrabPoint => m_ProxyGrabPoint;
        public Vector3 ProxyGrabNormal => m_ProxyGrabNormal;

        /// <summary>
        /// Builds the hidden proxy once per component as a child of this object. SYLERIX_Controller
        /// is not covered by RequireComponent, so it must already be on the object.
        /// </summary>
        private void Awake()
        {
            m_FarInteractor = GetComponent<SYLERIX_FarInteractor>();
            m_Controller = GetComponent<SYLERIX_Controller>();

            var proxyGO = new GameObject("FarGrabProxy");
            proxyGO.transform.SetParent(transform);
            proxyGO.hideFlags = HideFlags.HideInHierarchy;
            m_ProxyTransform = proxyGO.transform;
        }

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so a disabled handler never reacts to
        /// grabs.
        /// </summary>
        private void OnEnable()
        {
            m_Controller.OnBeforeGrab.AddListener(OnBeforeGrab);
            m_Controller.OnGrab.AddListener(OnGrab);
            m_Controller.OnRelease.AddListener(OnRelease);
        }
        /// <summary>
        /// Disabling mid-grab ends the far grab, which restores the kinematic flag and the attach
        /// transform.
        /// </summary>
        private void OnDisable()
        {
            m_Controller.OnBeforeGrab.RemoveListener(OnBeforeGrab);
            m_Controller.OnGrab.RemoveListener(OnGrab);
            m_Controller.OnRelease.RemoveListener(OnRelease);

            if (m_FarGrabbedObject != null)
            {
                EndFarGrab();
            }
        }

        /// <summary>
        /// Runs before the controller performs the grab. Proxy setup has to happen here so the grab
        /// already uses the proxy as its attach point.
        /// </summary>
        private void OnBeforeGrab()
        {
            if (!m_Controller.isFarHover) return;

            var baseGrabbable = m_Controller.grabbedBaseGrabbable;
            if (baseGrabbable == null) return;

            // Full farGrab categories fire AFTER the grab via OnGrab - skip them here
            if (baseGrabbable as Grabbable != null) return;

            // Proxy mode: Setup do Proxy before grabbing
            var hit = m_FarInteractor.LastHit;
            // A recorded ray hit gives the exact grab point and surface normal.
            if (hit.HasValue)
            {
                m_ProxyDistance = hit.Value.distance;
                Vector3 hitPoint = hit.Value.point;
                Vector3 hitNormal = hit.Value.normal;
                Transform rb = baseGrabbable.connectedRigidbody != null ? baseGrabbable.connectedRigidbody.transform : baseGrabbable.transform;
                m_GrabLocalPoint = rb.InverseTransformPoint(hitPoint);
                m_GrabLocalNormal = rb.InverseTransformDirection(hitNormal);
                m_ProxyTransform.position = hitPoint;
                m_ProxyTransform.rotation = Quaternion.LookRotation(m_FarInteractor.RayDirection);
                m_ProxyGrabPoint = hitPoint;
                m_ProxyGrabNormal = hitNormal;
            }
            else
            {
                // With no hit, the point lies on the ray at the object's own distance, and the
                // normal faces back along the ray. For example, an object 4 m away gets a point 4
                // m along the ray, even if the ray passes beside it.
                Vector3 fallbackOffset = baseGrabbable.transform.position - m_FarInteractor.RayOriginPoint;
                m_ProxyDistance = fallbackOffset.magnitude;
                Vector3 fallbackPoint = m_FarInteractor.RayOriginPoint + m_FarInteractor.RayDirection * m_ProxyDistance;
                Transform rb = baseGrabbable.connectedRigidbody != null ? baseGrabbable.connectedRigidbody.transform : baseGrabbable.transform;
                m_GrabLocalPoint = rb.InverseTransformPoint(fallbackPoint);
                m_GrabLocalNormal = rb.InverseTransformDirection(-m_FarInteractor.RayDirection);
                m_ProxyTransform.position = fallbackPoint;
                m_ProxyTransform.rotation = Quaternion.LookRotation(m_FarInteractor.RayDirection);
                m_ProxyGrabPoint = fallbackPoint;
                m_ProxyGrabNormal = -m_FarInteractor.RayDirection;
            }

            // swap attach transform to proxy - grab logic uses proxy transform for joint anchor
            m_OriginalAttachTransform = m_Controller.attachTransform;
            m_Controller.attachTransform = m_ProxyTransform;
        }

        /// <summary>
        /// Runs after the grab. Each path that does not start a proxy far grab restores the attach
        /// transform first, so a proxy swapped in by OnBeforeGrab never outlives its grab.
        /// </summary>
        private void OnGrab()
        {
            if (!m_Controller.isFarHover)
            {
                RestoreAttachTransformIfSwapped();
                return;
            }

            var baseGrabbable = m_Controller.grabbedBaseGrabbable;
            if (baseGrabbable == null)
            {
                RestoreAttachTransformIfSwapped();
                return;
            }

            var grabbable = baseGrabbable as Grabbable;

            if (grabbable != null)
            {
                RestoreAttachTransformIfSwapped();

                // Grabbables with any other far attach mode keep an ordinary grab with nothing
                // driven here.
                if (grabbable.FarAttachMode != Grabbable.FAR_ATTACH_MODE.Far) return;

                BeginFullFarGrab(grabbable);
                return;
            }

            // Proxy Far Grab
            BeginProxyFarGrab(baseGrabbable);
           

        }

        /// <summary>
        /// Clears the saved transform after restoring it, so later calls do nothing.
        /// </summary>
        private void RestoreAttachTransformIfSwapped()
        {
            if (m_OriginalAttachTransform != null)
            {
                m_Controller.attachTransform = m_OriginalAttachTransform;
                m_OriginalAttachTransform = null;
            }
        }


        private void OnRelease()
        {
            if (m_FarGrabbedObject != null)
            {
                EndFarGrab();
            }
        }



        // ---- Full Far Grab ----

        private void BeginFullFarGrab(Grabbable grabbable)
        {
            // The object is stored first, because Update keys off m_FarGrabbedObject.
            m_FarGrabbedObject = grabbable;
            m_IsProxyMode = false;
            m_FarInteractor.IsFarGrabActive = true;
            // Marks the controller's joystick as taken by this handler until EndFarGrab clears the
            // flag.
            m_Controller.IsJoystickOverridden = true;
            grabbable.isFarGrabbed = true;

            m_FarGrabRbTransform = grabbable.connectedRigidbody != null
                ? grabbable.connectedRigidbody.transform
                : grabbable.transform;

            Vector3 currentOffset = grabbable.transform.position - m_FarInteractor.RayOriginPoint;
            // Records where the grabbable sits relative to its rigidbody, so the rigidbody can
            // later be placed to put the grabbable on the ray.
            m_GrabLocalOffsetToHandle = m_FarGrabRbTransform.InverseTransformPoint(grabbable.transform.position);
            // The start distance is clamped. For example, an object 25 m away starts at 20 m with
            // the default limits.
            m_CurrentDistance = Mathf.Clamp(currentOffset.magnitude, minDistance, maxDistance);
            m_AccumulatedYaw = 0f;
            m_InitialObjectRotation = m_FarGrabRbTransform.rotation;

            if (grabbable.connectedRigidbody != null && !grabbable.connectedRigidbody.isKinematic)
            {
                // Made kinematic so physics does not fight the transform writes. EndFarGrab
                // turns it back on after release.
                grabbable.connectedRigidbody.isKinematic = true;
                // Remembered so EndFarGrab can turn physics back on.
                m_RestoreNonKinematic = true;
            }
        }

        private void UpdateFullFarGrab()
        {
            var grabbable = m_FarGrabbedObject as Grabbable;
            // If the grabbable's isFarGrabbed flag is cleared from elsewhere, the far grab ends
            // here.
            if (grabbable != null && !grabbable.isFarGrabbed)
            {
                EndFarGrab();
                return;
            }

            Vector2 joystick = m_Controller.GetAxis;

            // Rescales the stick past the deadzone. With deadzone 0.3 and y = 0.65: (0.65 − 0.3) /
            // 0.7 = 0.5. At 2 m/s this changes the distance by 1 m per second.
            float pushPull = Mathf.Abs(joystick.y) > distanceDeadzone
                ? (joystick.y - Mathf.Sign(joystick.y) * distanceDeadzone) / (1f - distanceDeadzone)
                : 0f;

            m_CurrentDistance += pushPull * distanceChangeSpeed * Time.deltaTime;
            m_CurrentDistance = Mathf.Clamp(m_CurrentDistance, minDistance, maxDistance);

            // Stick x is subtracted, so pushing right lowers the yaw angle.
            m_AccumulatedYaw -= joystick.x * rotationSpeed * Time.deltaTime;

            // The handle is the point on the ray at the current distance. The rigidbody is placed
            // so that its rotated offset lands the grabbable exactly on that handle.
            Vector3 handle = m_FarInteractor.RayOriginPoint + m_FarInteractor.RayDirection * m_CurrentDistance;
            Quaternion targetRotation = Quaternion.Euler(0f, m_AccumulatedYaw, 0f) * m_InitialObjectRotation;
            Vector3 targetRbPosition = handle - (targetRotation * m_GrabLocalOffsetToHandle);

            // t is 0 at minDistance and 1 at maxDistance. At 10.15 m with limits 0.3 and 20, t =
            // 0.5, so the position smoothing rate is 12.5.
            float t = Mathf.InverseLerp(minDistance, maxDistance, m_CurrentDistance);
            float positionSmoothSpeed = Mathf.Lerp(positionSmoothSpeedClose, positionSmoothSpeedFar, t);
            float rotationSmoothSpeed = Mathf.Lerp(rotationSmoothSpeedClose, rotationSmoothSpeedFar, t);

            float deltaTime = Time.deltaTime;
            // Blending by 1 − e^(−k·dt) keeps the result independent of frame rate. With k = 20
            // and dt = 1/60, each frame covers about 28% of the remaining gap.
            m_FarGrabRbTransform.position = Vector3.Lerp(m_FarGrabRbTransform.position, targetRbPosition, 1f - Mathf.Exp(-positionSmoothSpeed * deltaTime));
            m_FarGrabRbTransform.rotation = Quaternion.Slerp(m_FarGrabRbTransform.rotation, targetRotation, 1f - Mathf.Exp(-rotationSmoothSpeed * deltaTime));
        }

        // ---- Proxy Far Grab ----
        private void BeginProxyFarGrab(BaseGrabbable baseGrabbable)
        {
            // Proxy mode does not override the joystick or change physics; the controller's own
            // grab moves the object toward the proxy.
            m_FarGrabbedObject = baseGrabbable;
            m_IsProxyMode = true;
            m_FarInteractor.IsFarGrabActive = true;
        }

        private void UpdateProxyFarGrab()
        {
            Vector3 rayOrigin = m_FarInteractor.RayOriginPoint;
            Vector3 rayDirection = m_FarInteractor.RayDirection;

            // One-to-one mirroring. Far away -> perfect match with ray.
            m_ProxyTransform.position = rayOrigin + rayDirection * m_ProxyDistance;
            // The proxy faces along the ray, matching the rotation set in OnBeforeGrab.
            m_ProxyTransform.rotation = Quaternion.LookRotation(rayDirection);

            Transform rb = m_FarGrabbedObject.connectedRigidbody != null
                ? m_FarGrabbedObject.connectedRigidbody.transform
                : m_FarGrabbedObject.transform;
            // The published grab point and normal are rebuilt from local space each frame, so they
            // follow the object as it moves.
            m_ProxyGrabPoint = rb.TransformPoint(m_GrabLocalPoint);
            m_ProxyGrabNormal = rb.TransformDirection(m_GrabLocalNormal);
        }

        /// <summary>
        /// Undoes the active mode, then resets the shared state. m_IsProxyMode is left as it is,
        /// and the next begin overwrites it.
        /// </summary>
        private void EndFarGrab()
        {
            if (m_FarGrabbedObject != null)
            {
                if (!m_IsProxyMode)
                {
                    var grabbable = m_FarGrabbedObject as Grabbable;
                    if (grabbable != null)
                    {
                        grabbable.isFarGrabbed = false;
                        // The rigidbody is made non-kinematic again only if BeginFullFarGrab
                        // changed it.
                        if (m_RestoreNonKinematic && grabbable.connectedRigidbody != null)
                        {
                            grabbable.connectedRigidbody.isKinematic = false;
                        }
                    }
                }
                else
                {
                    // restore attach transform swapped for proxy far grab
                    if (m_OriginalAttachTransform != null)
                    {
                        m_Controller.attachTransform = m_OriginalAttachTransform;
                    }
                    m_OriginalAttachTransform = null;
                }
            }

            // These resets run even when nothing was far-grabbed.
            m_FarGrabbedObject = null;
            m_FarGrabRbTransform = null;
            m_RestoreNonKinematic = false;
            m_ProxyGrabPoint = null;
            m_FarInteractor.IsFarGrabActive = false;
            m_Controller.IsJoystickOverridden = false;
        }

        /// <summary>
        /// Works only while a far grab is active, and routes to the update for the current mode.
        /// </summary>
        private void Update()
        {
            if (m_FarGrabbedObject == null) return;

            if (m_IsProxyMode)
            {
                UpdateProxyFarGrab();
            }
            else
            {
                UpdateFullFarGrab();
            }
        }
    }
}
