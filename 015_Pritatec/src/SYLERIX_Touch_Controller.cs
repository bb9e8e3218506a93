/*
 * Turns a single touchscreen finger into a hand controller: the finger's press, hold and lift
 * become trigger and grip states, a touch-down grabs the grabbable object or presses the button
 * under the finger, and a held object is dragged along the touch ray. Update drives each frame. It
 * tracks one finger ID, raycasts on touch-down and calls Grab, moves the held object through
 * UpdateGrabbedObject while the finger stays down, and calls Release on lift. While dragging, a
 * box-cast pulls the object in front of scene geometry, and a second ray finds drag-over handlers,
 * which get enter, exit and release callbacks through SetDragHandler. A charged throw is started
 * with PreciseThrowObject, fired with LaunchPreciseThrow or cancelled with StopPreciseThrow; all
 * three share throwForce and the charging coroutine.
 */
namespace Pritatec
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.EventSystems;
    using UnityEngine.UI;

    [RequireComponent(typeof(AudioSource))]
    public class SYLERIX_Touch_Controller : SYLERIX_Controller
    {
        [Tooltip("Moves object up while dragging, so that it isn't hidden by the finger")]
        public float grabVerticalOffset = 160;
        /// <summary>
        /// Distance along the touch ray from the camera to the grab point, set on touch-down from
        /// the raycast hit and used as the box-cast length while dragging; DisableCollisions zeroes
        /// it.
        /// </summary>
        private float grabDistanceFromCamera;
        /// <summary>
        /// Screen position of the tracked finger in pixels; prevMousePosition keeps last frame's
        /// value so Velocity is the per-frame pixel delta.
        /// </summary>
        private Vector2 mousePosition;
        private Vector2 prevMousePosition;
        /// <summary>
        /// Null when nothing is held or when the held object is a BaseGrabbable that is not a
        /// Grabbable; UpdateGrabbedObject, SetDragHandler and Release use it to decide whether
        /// projection and drag-over callbacks apply.
        /// </summary>
        private Grabbable grabbedObject
        {
            get
            {
                return grabbedBaseGrabbable as Grabbable;
            }
        }
        new private Collider collider;
        /// <summary>
        /// Per-frame touch flags filled by Update: mouseButtonDown only on the Began frame,
        /// mouseButtonUp only on the Ended or Canceled frame, mouseButton while the finger is down;
        /// all are false when no finger is tracked.
        /// </summary>
        private bool mouseButtonDown;
        private bool mouseButtonUp;
        private bool mouseButton;
        public bool isRightHand;
        [Tooltip("The camera used to calculate the ray from the screen point in the world space. If not set, the Camera.Main will be used.")]
        public Camera screenPointToRayCamera;
        /// <summary>
        /// Shapes BuildUpForce: the force lerped between minThrowForce and maxThrowForce is
        /// multiplied by this curve evaluated at the same 0 to 1 charge.
        /// </summary>
        public AnimationCurve throwForceCurve;
        public float defaultThrowForce = 5f;
        public float minThrowForce = 1;
        public float maxThrowForce = 10f;
        /// <summary>
        /// Current charge of a precise throw, rewritten every frame by BuildUpForce and zeroed by
        /// StopPreciseThrow.
        /// </summary>
        private float throwForce;
        /// <summary>
        /// Set when a charge is stopped, so LaunchPreciseThrow refuses to fire until
        /// PreciseThrowObject starts a new charge, whose first step clears it.
        /// </summary>
        private bool throwCanceled;
        [SerializeField]
        private AudioSource throwSource;
        [SerializeField]
        private AudioClip throwSound;
        private EventSystem eventSystem;
        private Coroutine buildUpForceCoroutine;

        /// <summary>
        /// Combined non-trigger collider bounds of the held object in that object's local space,
        /// from GetCombinedCollisionBounds; UpdateGrabbedObject turns them into a world-space box
        /// with TransformVector and lossyScale.
        /// </summary>
        private Bounds grabbedObjectBounds;
        /// <summary>
        /// Colliders of the held object plus this controller's own collider; box-cast and drag-over
        /// hits on these are skipped so the object never blocks or targets itself.
        /// </summary>
        private HashSet<Collider> ignoreGrabbableColliders = new HashSet<Collider>();

        /// <summary>
        /// Used to project grabbed object onto the scene while dragging
        /// </summary>
        [Tooltip("Used to project grabbed object onto the scene while dragging")]
        [SerializeField]
        private LayerMask _grabProjectionRaycastLayers = ~0;

        /// <summary>
        /// Used to find 'drag over' handlers behind the grabbed object
        /// </summary>
        [Tooltip("Used to find 'drag over' handlers behind the grabbed object")]
        [SerializeField]
        private LayerMask _grabDragOverRaycastLayers = ~0;

        /// <summary>
        /// Distance behind the object, where 'drag over' handlers can be detected
        /// </summary>
        [SerializeField]
        [Tooltip("Distance behind the object, where 'drag over' handlers can be detected")]
        private float _grabDragOverRayDistance = 5;

        /// <summary>
        /// Drag-over handler currently under the held object; it is only changed through
        /// SetDragHandler or Release, so enter, exit and release callbacks stay paired.
        /// </summary>
        private IGrabbableDragOverHandler _dragOverHandler;
        /// <summary>
        /// fingerId of the tracked touch, or -1 when no finger is tracked.
        /// </summary>
        private int _currentInteractionTouchID = -1;
        /// <summary>
        /// Shared result buffer for the box-cast and the drag-over raycast in UpdateGrabbedObject;
        /// the second cast overwrites the first, and hits beyond 64 are dropped.
        /// </summary>
        private RaycastHit[] hitBuffer = new RaycastHit[64];
        /// <summary>
        /// This controller's position in the held object's local space at grab time; subtracting it
        /// from the bounds centre gives the offset from the grab point to the object's centre.
        /// </summary>
        private Vector3 grabbableAttachPoint;

        public float ThrowForce => throwForce;

        /// <summary>
        /// Caches the collider that EnableCollisions and DisableCollisions toggle, zeroes the base
        /// grace times, and falls back to Camera.main when no ray camera is assigned.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            collider = GetComponent<Collider>();
            grabPositiveGraceTime = 0;
            grabNegativeGraceTime = 0;
            if (screenPointToRayCamera == null)
            {
                screenPointToRayCamera = Camera.main;
            }
        }

        public override bool isRight
        {
            get
            {
                return isRightHand;
            }
        }

        public override bool isRift
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Pixel delta of the finger since last frame, with z always 0; it is zero on the frame a
        /// touch starts because Update seeds prevMousePosition with the touch position.
        /// </summary>
        public override Vector3 Velocity
        {
            get
            {
                return mousePosition - prevMousePosition;
            }
        }

        public override Vector3 AngularVelocity
        {
            get
            {
                return Vector3.zero;
            }
        }

        public override Vector2 GetAxis
        {
            get
            {
                return Vector2.zero;
            }
        }

        /// <summary>
        /// Trigger and grip mirror the same touch flags, so one finger acts as both; their analog
        /// values are only ever 0 or 1.
        /// </summary>
        public override bool TriggerDown
        {
            get
            {
                return mouseButtonDown;
            }
        }

        public override bool TriggerUp
        {
            get
            {
                return mouseButtonUp;
            }
        }

        public override bool TriggerPressed
        {
            get
            {
                return mouseButton;
            }
        }

        public override float TriggerValue
        {
            get
            {
                return mouseButton ? 1 : 0;
            }
        }

        public override bool GripDown
        {
            get
            {
                return mouseButtonDown;
            }
        }

        public override bool GripUp
        {
            get
            {
                return mouseButtonUp;
            }
        }

        public override bool GripPressed
        {
            get
            {
                return mouseButton;
            }
        }

        public override float GripValue
        {
            get
            {
                return mouseButton ? 1 : 0;
            }
        }

        /// <summary>
        /// The touchpad, primary, secondary and menu buttons have no touch equivalent and always
        /// report false.
        /// </summary>
        public override bool TouchpadDown
        {
            get
            {
                return false;
            }
        }

        public override bool TouchpadUp
        {
            get
            {
                return false;
            }
        }

        public override bool TouchpadPressed
        {
            get
            {
                return false;
            }
        }

        public override bool PrimaryButtonDown
        {
            get
            {
                return false;
            }
        }

        public override bool PrimaryButtonUp
        {
            get
            {
                return false;
            }
        }

        public override bool PrimaryButtonPressed
        {
            get
            {
                return false;
            }
        }

        public override bool SecondaryButtonDown
        {
            get
            {
                return false;
            }
        }

        public override bool SecondaryButtonUp
        {
            get
            {
                return false;
            }
        }

        public override bool SecondaryButtonPressed
        {
            get
            {
                return false;
            }
        }

        public override bool MenuButtonDown
        {
            get
            {
                return false;
            }
        }

        public override bool MenuButtonUp
        {
            get
            {
                return false;
            }
        }

        public override bool MenuButtonPressed
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Runs finger detection, flag update, touch-down, drag and lift in that order, so the
        /// flags read by the later steps always describe this frame's touch.
        /// </summary>
        public override void Update()
        {
            // Copied before any new position is read so Velocity compares consecutive frames.
            prevMousePosition = mousePosition;

            // Finger de-tection
            if (_currentInteractionTouchID == -1)
            {
                // Only a touch that starts this frame and is not over UI is adopted; the loop does
                // not stop at the first match, so when several qualify in one frame the last one
                // is kept.
                foreach (Touch touch in Input.touches)
                {
                    int currentTouch = touch.fingerId;

                    if (touch.phase == TouchPhase.Began && !EventSystem.current.IsPointerOverGameObject(currentTouch))
                    {
                        _currentInteractionTouchID = currentTouch;
                        // Seeding the previous position with the new touch keeps Velocity from
                        // jumping from an older position.
                        prevMousePosition = touch.position;
                    }
                }
            }

            // Input processing
            if (_currentInteractionTouchID != -1)
            {
                // The order of Input.touches can change between frames, so the tracked touch is
                // found again by fingerId every frame.
                var touchIndex = Array.FindIndex(Input.touches, x => x.fingerId == _currentInteractionTouchID);
                if (touchIndex >= 0)
                {
                    var touch = Input.GetTouch(touchIndex);
                    mouseButton = touch.phase == TouchPhase.Began ||
                                  touch.phase == TouchPhase.Moved ||
                                  touch.phase == TouchPhase.Stationary;

                    mouseButtonDown = touch.phase == TouchPhase.Began;
                    mouseButtonUp = touch.phase == TouchPhase.Ended ||
                                    touch.phase == TouchPhase.Canceled;

                    mousePosition = touch.position;
                    // The flags stay set for this frame so the lift is still handled below;
                    // detection starts again next frame.
                    if (mouseButtonUp) // Keep tracking it until mouse button is unpressed
                        _currentInteractionTouchID = -1;
                }
                else
                {
                    // Touch has disappeared
                    _currentInteractionTouchID = -1;
                    mouseButton = false;
                    mouseButtonDown = false;
                    mouseButtonUp = false;
                }
            }
            else
            {
                mouseButton = false;
                mouseButtonDown = false;
                mouseButtonUp = false;
            }

            // A touch-down only starts a grab when nothing is held; otherwise the state is logged
            // as an error and the press does nothing else.
            if (mouseButtonDown)
            {
                if (grabbedBaseGrabbable == null)
                {
                    Vector3 touchPosition;
                    float distance;

                    // Returns the nearest Interactable or VRButton hit along the touch ray, or
                    // null; touchPosition and distance still hold the last examined hit, or zero
                    // when nothing was hit.
                    Collider obj = FindInteractable(out touchPosition, out distance);

                    if (obj != null)
                    {
                        BaseGrabbable objToGrab = obj.GetComponentInParent<BaseGrabbable>();
                        VRButton touchscreenButton = obj.GetComponent<VRButton>();

                        // A grabbable in the hit's parents takes priority over a VRButton on the
                        // hit itself; the controller is moved to the hit point first so Grab
                        // records the attach point there.
                        if (objToGrab != null && objToGrab.IsInteractable && objToGrab.isActiveAndEnabled)
                        {
                            transform.position = touchPosition;
                            grabDistanceFromCamera = distance;
                            Grab(objToGrab);
                        }
                        else if (touchscreenButton != null && touchscreenButton.IsInteractable)
                        {
                            touchscreenButton.OnMouseDown();
                        }
                    }

                    // Runs even when nothing was found, turning on this controller's collider at
                    // the last hit, or at the world origin with distance 0 when the ray hit
                    // nothing.
                    EnableCollisions(touchPosition, distance);
                }
                else
                {
                    Debug.LogError("SYLERIX Touch controller. Incorrect state detected. Check script.", this);
                }
            }

            if (mouseButton && grabbedBaseGrabbable != null)
            {
                UpdateGrabbedObject();
            }

            // On lift the collider is disabled even if nothing was grabbed, undoing the
            // EnableCollisions from touch-down.
            if (mouseButtonUp)
            {
                if (grabbedBaseGrabbable != null)
                {
                    Release();
                }

                DisableCollisions();
            }
        }

        /// <summary>
        /// Releasing here keeps a held object and its onBeforeRender subscription from staying
        /// attached when the component is turned off mid-drag.
        /// </summary>
        protected virtual void OnDisable()
        {
            if (grabbedBaseGrabbable != null)
            {
                Release();
            }

            DisableCollisions();
        }

        public void OnDestroy()
        {
            StopAllCoroutines();
        }

        /// <summary>
        /// The bounds and the ignore set are rebuilt for every grab before base.Grab runs;
        /// afterwards the attach point is taken and GrabbedOnBeforeRender is subscribed to
        /// Application.onBeforeRender, which Release removes again.
        /// </summary>
        public override void Grab(BaseGrabbable i)
        {
            grabbedObjectBounds = GetCombinedCollisionBounds(i.gameObject);

            var grabbableColliders = i.GetComponentsInChildren<Collider>();

            ignoreGrabbableColliders.Clear();

            foreach (var col in grabbableColliders)
            {
                ignoreGrabbableColliders.Add(col);
            }

            ignoreGrabbableColliders.Add(collider);

            base.Grab(i);
            // Stored in the object's local space so the offset to the bounds centre follows the
            // object's rotation and scale while dragging.
            grabbableAttachPoint = i.transform.InverseTransformPoint(transform.position);
            Application.onBeforeRender += i.GrabbedOnBeforeRender;
        }

        /// <summary>
        /// Places the controller, and through GrabbedUpdate the held object, along the ray through
        /// the offset touch point. Example: grabbed at 3 with a table 1.8 along the box's path
        /// gives 1.8; with nothing in the way it stays 3; a grab at 15 is clamped to 10.
        /// </summary>
        private void UpdateGrabbedObject()
        {
            float resultGrabDistanceFromCamera = grabDistanceFromCamera;

            var touchPosition = mousePosition + new Vector2(0, grabVerticalOffset);

            if (grabbedObject != null)
            {
                var ray = screenPointToRayCamera.ScreenPointToRay(touchPosition);

                // The box has the object's collider bounds, is centred where those bounds would
                // sit relative to the ray origin, uses the object's rotation, and sweeps along the
                // ray no farther than the grab distance; triggers are ignored.
                var boxcastHitsCount = Physics.BoxCastNonAlloc(
                    ray.origin + (grabbedBaseGrabbable.transform.TransformVector(-grabbableAttachPoint + grabbedObjectBounds.center)),
                    Vector3.Scale(grabbedObjectBounds.extents, grabbedBaseGrabbable.transform.lossyScale),
                    ray.direction,
                    hitBuffer,
                    grabbedBaseGrabbable.transform.rotation,
                    grabDistanceFromCamera,
                    _grabProjectionRaycastLayers,
                    QueryTriggerInteraction.Ignore);

                if (boxcastHitsCount > 0)
                {
                    for (int i = 0; i < boxcastHitsCount; i++)
                    {
                        RaycastHit rayHit = hitBuffer[i];
                        // Only shortens the distance, so the object is pulled toward the camera in
                        // front of obstacles but never pushed beyond the grab distance.
                        if (rayHit.distance < resultGrabDistanceFromCamera && !ignoreGrabbableColliders.Contains(rayHit.collider))
                        {
                            resultGrabDistanceFromCamera = rayHit.distance;
                        }
                    }
                }

                // Keeps the object between 0.2 and 10 units from the camera; this also lengthens a
                // grab distance below 0.2.
                resultGrabDistanceFromCamera = Mathf.Clamp(resultGrabDistanceFromCamera, 0.2f, 10f);

                transform.position = ray.GetPoint(resultGrabDistanceFromCamera);

                // The drag-over ray goes from the camera through the screen point of the object's
                // bounds centre, so handlers are looked for behind the object's middle rather than
                // behind the offset fingertip.
                var screenPoint = screenPointToRayCamera.WorldToScreenPoint(
                        transform.position + (grabbedBaseGrabbable.transform.TransformVector(-grabbableAttachPoint + grabbedObjectBounds.center)
                        )
                    );

                var raycastRay = screenPointToRayCamera.ScreenPointToRay(screenPoint);
                Debug.DrawRay(raycastRay.origin, raycastRay.direction, Color.red);

                // Unlike the box-cast this ray includes triggers, so trigger volumes of drag-over
                // handlers within _grabDragOverRayDistance can be found.
                var raycastHitsCount = Physics.RaycastNonAlloc(
                    raycastRay.origin,
                    raycastRay.direction,
                    hitBuffer,
                    _grabDragOverRayDistance,
                    _grabDragOverRaycastLayers,
                    QueryTriggerInteraction.Collide);

                if (raycastHitsCount > 0)
                {
                    var closestDistance = _grabDragOverRayDistance;
                    var closestHitIndex = 0;
                    for (int i = 0; i < raycastHitsCount; i++)
                    {
                        RaycastHit rayHit = hitBuffer[i];
                        // Picks the nearest hit that is not part of the held object; because of
                        // <=, a later hit at an equal distance wins.
                        if (rayHit.distance <= closestDistance && !ignoreGrabbableColliders.Contains(rayHit.collider))
                        {
                            // Ignores trigger colliders that don't belong to a drag over handler.
                            if (rayHit.collider.isTrigger && rayHit.collider.GetComponentInParent<IGrabbableDragOverHandler>() == null)
                                continue;

                            closestDistance = rayHit.distance;
                            closestHitIndex = i;
                        }
                    }

                    var closestCollider = hitBuffer[closestHitIndex].collider;
                    // The handler is null when the chosen collider has none in its parents, which
                    // ends any current hover.
                    SetDragHandler(closestCollider.GetComponentInParent<IGrabbableDragOverHandler>());
                }
                else
                {
                    SetDragHandler(null);
                }
            }
            else
            {
                // A held BaseGrabbable that is not a Grabbable just follows the unshifted touch
                // ray at the unclamped grab distance, with no projection or drag-over search.
                Ray ray = screenPointToRayCamera.ScreenPointToRay(mousePosition);
                transform.position = ray.GetPoint(resultGrabDistanceFromCamera);
            }

            // Called in both branches after the controller has moved, so the held object updates
            // from the new position.
            grabbedBaseGrabbable.GrabbedUpdate();
        }

        /// <summary>
        /// The held Grabbable is captured before base.Release, and the render callback is removed
        /// while grabbedBaseGrabbable still refers to the object. A hovered handler then gets
        /// OnGrabbableHoverRelease in place of an exit; otherwise SetDragHandler(null) sends any
        /// pending exit.
        /// </summary>
        public override void Release()
        {
            var releasedGrabbable = grabbedObject;

            Application.onBeforeRender -= grabbedBaseGrabbable.GrabbedOnBeforeRender;
            base.Release();
            DisableCollisions();

            if (_dragOverHandler != null && releasedGrabbable != null)
            {
                _dragOverHandler.OnGrabbableHoverRelease(this, releasedGrabbable);
                _dragOverHandler = null;
            }
            else
            {
                SetDragHandler(null);
            }
        }

        /// <summary>
        /// Does nothing when the handler is unchanged, so calling it every drag frame sends no
        /// repeats; otherwise the old handler gets an exit and the new one an enter, each only
        /// while a Grabbable is held.
        /// </summary>
        private void SetDragHandler(IGrabbableDragOverHandler handler)
        {
            if (_dragOverHandler == handler)
                return;

            if (_dragOverHandler != null && grabbedObject != null)
            {
                _dragOverHandler.OnGrabbableHoverExit(this, grabbedObject);
            }
            _dragOverHandler = handler;
            if (_dragOverHandler != null && grabbedObject != null)
            {
                _dragOverHandler.OnGrabbableHoverEnter(this, grabbedObject);
            }
        }

        public override void TriggerHapticPulse(ushort pulse, float delay = 0)
        {
            // We can't vibrate the device without the accessory
        }

        /// <summary>
        /// Hits are sorted nearest first because RaycastAll returns them unordered. A world-space
        /// Canvas on a hit blocks everything behind it and gives null; a canvas in another render
        /// mode is passed over; the first hit whose transform has an Interactable or VRButton is
        /// reported through UpdateTouchedInteractable and returned. Example: a world-space canvas
        /// at 2 and a button at 5 give null with distance 2.
        /// </summary>
        Collider FindInteractable(out Vector3 position, out float distance)
        {
            position = Vector3.zero;
            distance = 0;
            if (screenPointToRayCamera == null)
                return null;
            RaycastHit[] hits = Physics.RaycastAll(screenPointToRayCamera.ScreenPointToRay(mousePosition), float.PositiveInfinity, layerMask);

            Array.Sort(hits, delegate (RaycastHit h1, RaycastHit h2) { return h1.distance.CompareTo(h2.distance); });

            foreach (RaycastHit hit in hits)
            {
                position = hit.point;
                distance = hit.distance;

                Canvas canvas;
                if (hit.transform.TryGetComponent(out canvas))
                {
                    if (canvas.renderMode == RenderMode.WorldSpace)
                    {
                        return null;
                    }
                }
                else
                {
                    Interactable interactable;
                    VRButton button;

                    if (hit.transform.TryGetComponent(out interactable) || hit.transform.TryGetComponent(out button))
                    {
                        UpdateTouchedInteractable(hit.collider);
                        return hit.collider;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns on the touch collider at the touched point; after a grab these are the same values
        /// Grab already used.
        /// </summary>
        void EnableCollisions(Vector3 position, float distance)
        {
            collider.enabled = true;
            transform.position = position;
            grabDistanceFromCamera = distance;
        }

        /// <summary>
        /// Turns the touch collider off and returns the controller to its parent's origin with
        /// identity rotation, clearing the grab distance; a held EventSystem reference is
        /// re-enabled and dropped.
        /// </summary>
        void DisableCollisions()
        {
            collider.enabled = false;
            transform.localPosition = Vector3.zero;
            transform.rotation = Quaternion.identity;
            grabDistanceFromCamera = 0;

            if (eventSystem != null)
            {
                eventSystem.enabled = true;
                eventSystem = null;
            }
        }

        /// <summary>
        /// Only throws a Grabbable with throwOnDetach set and StayKinematicAfterGrab clear. The
        /// Rigidbody is read before Release, and the force is added as VelocityChange along the
        /// touch ray, so the speed gained equals throwForce whatever the mass. The parameter
        /// shadows the field, so StopPreciseThrow zeroing the field does not change the force
        /// applied.
        /// </summary>
        public void ThrowObject(float throwForce)
        {
            if (grabbedBaseGrabbable != null && grabbedBaseGrabbable as Grabbable != null && (grabbedBaseGrabbable as Grabbable).throwOnDetach && !(grabbedBaseGrabbable as Grabbable).StayKinematicAfterGrab)
            {
                StopPreciseThrow();
                var rb = grabbedBaseGrabbable.GetComponent<Rigidbody>();
                Release();
                rb.AddForce(screenPointToRayCamera.ScreenPointToRay(mousePosition).direction * throwForce, ForceMode.VelocityChange);
                throwSource.PlayOneShot(throwSound, 0.4f);
            }
        }

        /// <summary>
        /// Same conditions as ThrowObject; any running charge is stopped first so only one
        /// BuildUpForce runs, and the new one clears throwCanceled on its first step, before
        /// StartCoroutine returns.
        /// </summary>
        public void PreciseThrowObject()
        {
            if (grabbedBaseGrabbable != null && grabbedBaseGrabbable as Grabbable != null && (grabbedBaseGrabbable as Grabbable).throwOnDetach && !(grabbedBaseGrabbable as Grabbable).StayKinematicAfterGrab)
            {
                StopPreciseThrow();
                buildUpForceCoroutine = StartCoroutine(BuildUpForce());
            }
        }

        /// <summary>
        /// Ping-pongs time between 0 and 2 seconds every frame until stopped. Example with min 1
        /// and max 10: after 1 second the charge is 0.5, giving 5.5 times the curve value at 0.5;
        /// at 2 seconds it turns back down.
        /// </summary>
        private IEnumerator BuildUpForce()
        {
            var time = 0f;
            var maxTime = 2f;
            var normalizedTime = 0f;
            var goingUp = true;
            throwCanceled = false;
            while (true)
            {
                if (goingUp)
                {
                    time += Time.deltaTime;
                    if (time >= maxTime)
                    {
                        time = maxTime;
                        goingUp = false;
                    }
                }
                else
                {
                    time -= Time.deltaTime;
                    if (time <= 0)
                    {
                        time = 0;
                        goingUp = true;
                    }
                }
                normalizedTime = time / maxTime;
                throwForce = Mathf.Lerp(minThrowForce, maxThrowForce, normalizedTime) * throwForceCurve.Evaluate(normalizedTime);
                yield return null;
            }
        }

        /// <summary>
        /// Acts only once a charge has ever started; the coroutine reference is kept afterwards, so
        /// later calls still set throwCanceled and zero throwForce.
        /// </summary>
        public void StopPreciseThrow()
        {
            if (buildUpForceCoroutine != null)
            {
                StopCoroutine(buildUpForceCoroutine);
                throwForce = 0;
                throwCanceled = true;
            }
        }

        /// <summary>
        /// Fires with the current charge and then stops it; if ThrowObject's conditions fail, the
        /// charge is still stopped and nothing is thrown.
        /// </summary>
        public void LaunchPreciseThrow()
        {
            if (buildUpForceCoroutine == null || throwCanceled)
            {
                return;
            }
            if (grabbedBaseGrabbable != null)
            {
                ThrowObject(throwForce);
                StopPreciseThrow();
            }
        }

        /// <summary>
        /// Utility method to calculate combined collision bounds of all of the objects colliders
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static Bounds GetCombinedCollisionBounds(GameObject obj)
        {
            // Only active, non-trigger colliders count; the HashSet drops duplicates and nulls are
            // skipped.
            Collider[] colliders = obj.GetComponentsInChildren<Collider>(false);

            // Ignore non critical colliders
            HashSet<Collider> objCollidersToConsider = new HashSet<Collider>();
            foreach (var col in colliders)
            {
                // Skip collider
                if (col == null || col.isTrigger)
                    continue;

                objCollidersToConsider.Add(col);
            }
            colliders = objCollidersToConsider.ToArray();

            // With no solid colliders the result is an empty box at the local origin.
            if (colliders == null || colliders.Length == 0)
                return new Bounds(Vector3.zero, Vector3.zero);

            // Six points 10000 units out along the object's own forward, right and up axes in both
            // directions; each collider's closest point to them approximates its outermost surface
            // point that way.
            Vector3[] directions = new Vector3[]{
            obj.transform.position + obj.transform.forward * 10000, obj.transform.position - obj.transform.forward * 10000,
            obj.transform.position + obj.transform.right * 10000, obj.transform.position - obj.transform.right * 10000,
            obj.transform.position + obj.transform.up * 10000, obj.transform.position - obj.transform.up * 10000};

            // Starting from the first collider's centre rather than the origin keeps the box from
            // stretching to the pivot; all points are in the object's local space, so the result
            // is aligned to its axes.
            Bounds bounds = new Bounds(obj.transform.InverseTransformPoint(colliders[0].bounds.center), Vector3.zero);

            foreach (Collider c in colliders)
            {
                foreach (Vector3 val in directions)
                {
                    bounds.Encapsulate(obj.transform.InverseTransformPoint(c.ClosestPoint(val)));
                }
            }

            return bounds;
        }
    }
}
