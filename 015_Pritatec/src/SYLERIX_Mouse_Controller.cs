/*
 * Drives a controller from the desktop mouse. Each frame it reads the cursor and left button, and
 * reports that button as both trigger and grip. When nothing is held, it parks the controller on
 * the nearest interactable or button under the cursor. While something is held, it keeps the
 * controller on the cursor ray at a stored distance. The base Update runs only while the collider
 * is enabled, so UI hits or empty rays switch interaction off. Throws come from Input System
 * actions wired in Awake: a fixed-force default throw, or a precise throw whose force oscillates
 * in a coroutine until the launch control is released.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Pritatec
{
    [RequireComponent(typeof(AudioSource))]
    public class SYLERIX_Mouse_Controller : SYLERIX_Controller
    {
        /// <summary>
        /// Depth along the cursor ray where the controller sits. It is taken from the raycast hit
        /// distance, changed by the scroll wheel while holding, and reset to 0 on release or when
        /// nothing is targeted.
        /// </summary>
        private float grabDistanceFromCamera;
        private Vector2 mousePosition;
        private Vector2 prevMousePosition;
        private List<RaycastResult> uiRaycastResults = new List<RaycastResult>();
        private RaycastHit[] raycastHits = new RaycastHit[32];
        /// <summary>
        /// The new modifier hides the inherited collider member. The enabled state of this cached
        /// component decides whether base.Update runs.
        /// </summary>
        private new Collider collider;
        private bool mouseButtonDown;
        private bool mouseButtonUp;
        private bool mouseButton;

        public bool isRightHand;

        [Tooltip("The camera used to calculate the ray from the screen point in the world space. If not set, the Camera.Main will be used.")]
        public Camera screenPointToRayCamera;

        public InputActionProperty defautThrowAction;
        public InputActionProperty preciseThrowAction;
        public InputActionProperty preciseThrowLaunchAction;
        public InputActionProperty preciseThrowStopAction;
        public AnimationCurve throwForceCurve;
        public float defaultThrowForce = 5;
        public float minThrowForce = 1;
        public float maxThrowForce = 10;
        private float throwForce;
        private bool throwCanceled;

        [SerializeField] private AudioSource throwSource;
        [SerializeField] private AudioClip throwSound;

        private PointerEventData pointerData;
        /// <summary>
        /// This handle is not cleared after StopCoroutine, so throwCanceled is what marks a stopped
        /// build-up.
        /// </summary>
        private Coroutine buildUpForceCoroutine;
        public float ThrowForce => throwForce;
        public override bool isRight => isRightHand;
        public override bool isRift => true;
        /// <summary>
        /// Screen-space pixel delta over one frame, with z always 0. For example, a move from
        /// (100,50) to (110,45) gives (10,-5,0).
        /// </summary>
        public override Vector3 Velocity { get { return mousePosition - prevMousePosition; } }
        public override Vector3 AngularVelocity { get { return Vector3.zero; } }
        public override Vector2 GetAxis { get { return Vector2.zero; } }
        /// <summary>
        /// Trigger and grip both mirror the left mouse button, so one click reports both.
        /// </summary>
        public override bool TriggerDown { get { return mouseButtonDown; } }
        public override bool TriggerUp { get { return mouseButtonUp; } }
        public override bool TriggerPressed { get { return mouseButton; } }
        public override float TriggerValue { get { return mouseButton ? 1 : 0; } }
        public override bool GripDown { get { return mouseButtonDown; } }
        public override bool GripUp { get { return mouseButtonUp; } }
        public override bool GripPressed { get { return mouseButton; } }
        public override float GripValue { get { return mouseButton ? 1 : 0; } }
        public override bool TouchpadDown => false;
        public override bool TouchpadUp => false;
        public override bool TouchpadPressed => false;
        public override bool PrimaryButtonDown => false;
        public override bool PrimaryButtonUp => false;
        public override bool PrimaryButtonPressed => false;
        public override bool SecondaryButtonDown => false;
        public override bool SecondaryButtonUp => false;
        public override bool SecondaryButtonPressed => false;
        public override bool MenuButtonDown => false;
        public override bool MenuButtonUp => false;
        public override bool MenuButtonPressed => false;

        protected override void Awake()
        {
            base.Awake();
            collider = GetComponent<Collider>();
            grabPositiveGraceTime = 0;
            grabNegativeGraceTime = 0;
            if (screenPointToRayCamera == null)
                screenPointToRayCamera = Camera.main;
            // Only the default action is null-checked; the other three actions are enabled and
            // subscribed without their own check.
            if(defautThrowAction.action != null)
            {
                //Setup throw force according to input 
                defautThrowAction.action.Enable();
                preciseThrowAction.action.Enable();
                preciseThrowStopAction.action.Enable();
                preciseThrowLaunchAction.action.Enable();
                defautThrowAction.action.performed += (ctx) => ThrowObject(defaultThrowForce);
                preciseThrowAction.action.performed += (ctx) => PreciseThrowObject();
                preciseThrowStopAction.action.performed += (ctx) => StopPreciseThrow();
                // The launch fires on canceled, that is when its control is released, so holding
                // it lets the build-up coroutine oscillate the force.
                preciseThrowLaunchAction.action.canceled += (ctx) => LaunchPreciseThrow();
            }
        }

        public override void Update()
        {
            // The previous position is saved before it is overwritten so Velocity reflects this
            // frame's movement.
            prevMousePosition = mousePosition;
            mousePosition = Input.mousePosition;
            mouseButtonDown = Input.GetMouseButtonDown(0);
            mouseButtonUp = Input.GetMouseButtonUp(0);
            mouseButton = Input.GetMouseButton(0);

            // While holding, MoveWithCamera leaves the collider as it was at grab time. Otherwise,
            // MoveToRaytarget decides whether it is enabled.
            if (grabbedBaseGrabbable != null)
            {
                MoveWithCamera();
            }
            else
            {
                MoveToRaytarget();
            }

            if (collider.enabled)
            {
                base.Update();
            }
        }

        public void OnDestroy()
        {
            if (defautThrowAction.action != null)
            {
                defautThrowAction.action.Disable();
                preciseThrowAction.action.Disable();
                preciseThrowStopAction.action.Disable();
                preciseThrowLaunchAction.action.Disable();
                StopAllCoroutines();
            }
        }

        /// <summary>
        /// Rotation and grab distance are reset so the next hover starts with a fresh ray depth and
        /// orientation.
        /// </summary>
        public override void Release()
        {
            base.Release();
            ResetGrabTransform();
        }

        private void MoveWithCamera()
        {
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                // Shift plus scroll rotates the controller about world up by the scroll value
                // times 100 degrees, instead of changing depth.
                transform.RotateAround(grabbedBaseGrabbable.transform.localPosition, Vector3.up, Input.GetAxis("Mouse ScrollWheel") * 100);
            }
            else
            {
                // Scroll changes depth in proportion to the current distance. For example, a
                // distance of 2 with a scroll of 0.1 gives 2 + 0.1*0.5*2 = 2.1. The clamp keeps
                // the result within 0.2 to 10, so a starting depth of 0 becomes 0.2.
                grabDistanceFromCamera += Input.GetAxis("Mouse ScrollWheel") * 0.5f * grabDistanceFromCamera;
                grabDistanceFromCamera = Mathf.Clamp(grabDistanceFromCamera, 0.2f, 10);
            }
            // The controller is placed on the cursor ray at the stored depth, so the held object
            // follows the mouse.
            transform.position = screenPointToRayCamera.ScreenPointToRay(Input.mousePosition).GetPoint(grabDistanceFromCamera);
        }

        private void ResetGrabTransform()
        {
            transform.localRotation = Quaternion.identity;
            grabDistanceFromCamera = 0;
        }

        public override void TriggerHapticPulse(ushort pulse, float delay = 0)
        {
            // Not possible on mouse.
        }

        /// <summary>
        /// UI is checked first: any hit on a screen-space canvas disables interaction at once.
        /// After that, physics hits are walked from nearest to farthest. A world-space canvas
        /// blocks only if it comes before an interactable or button. Hits on other objects are
        /// passed over.
        /// </summary>
        private void MoveToRaytarget()
        {
            if (screenPointToRayCamera == null)
                return;

            if (EventSystem.current != null)
            {
                // Created lazily and reused every frame to avoid a new allocation per raycast.
                if (pointerData == null)
                    pointerData = new PointerEventData(EventSystem.current);

                pointerData.position = Input.mousePosition;
                uiRaycastResults.Clear();
                EventSystem.current.RaycastAll(pointerData, uiRaycastResults);
                foreach (RaycastResult rr in uiRaycastResults)
                {
                    Canvas resCanvas = rr.gameObject.GetComponentInParent<Canvas>();
                    if (resCanvas != null)
                    {
                        if (resCanvas.renderMode == RenderMode.ScreenSpaceCamera ||
                            resCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                        {
                            // Screenspace canvases are always in front.
                            DisableCollisions();
                            return;
                        }
                    }
                }
            }

            RaycastHit[] hits = Physics.RaycastAll(screenPointToRayCamera.ScreenPointToRay(Input.mousePosition), float.PositiveInfinity, layerMask);
            // Physics.RaycastAll returns hits in no guaranteed order, so they are sorted nearest
            // first for the loop to find the closest target.
            System.Array.Sort(hits, (h1, h2) => h1.distance.CompareTo(h2.distance));
            bool didDetect = false;
            foreach (RaycastHit rh in hits)
            {
                if (rh.transform.TryGetComponent(out Canvas cn))
                {
                    if (cn.renderMode == RenderMode.WorldSpace)
                    {
                        // WorldSpace canvases can be obstructed.
                        DisableCollisions();
                        return;
                    }
                }
                else if (rh.transform.TryGetComponent(out Interactable _) ||
                     rh.transform.TryGetComponent(out VRButton _))
                {
                    // Interactable or Button. Break loop on first occurance of any.
                    collider.enabled = true;
                    // Storing the hit distance means a grab that starts now keeps the object at
                    // this depth in MoveWithCamera.
                    transform.position = rh.point;
                    grabDistanceFromCamera = rh.distance;
                    didDetect = true;
                    break;
                }
            }
            if (!didDetect)
                DisableCollisions();

            // Turns interaction off by disabling the collider, snapping the controller back to its
            // parent's origin and clearing the stored depth.
            void DisableCollisions()
            {
                collider.enabled = false;
                transform.localPosition = Vector3.zero;
                grabDistanceFromCamera = 0;
            }
        }

        /// <summary>
        /// Throws only when the held object is a Grabbable with throwOnDetach set and
        /// StayKinematicAfterGrab off; otherwise the call does nothing. The parameter shadows the
        /// field, so the force passed in is used even though StopPreciseThrow zeroes the field.
        /// </summary>
        public void ThrowObject(float throwForce)
        {
            if (grabbedBaseGrabbable != null && grabbedBaseGrabbable as Grabbable != null && (grabbedBaseGrabbable as Grabbable).throwOnDetach && !(grabbedBaseGrabbable as Grabbable).StayKinematicAfterGrab)
            {
                // Cancels any precise build-up in progress, so a default throw during a build-up
                // ends it and makes a later launch a no-op.
                StopPreciseThrow();
                Rigidbody body = grabbedBaseGrabbable.GetComponent<Rigidbody>();
                Release();
                // VelocityChange ignores mass. Because the ray direction is a unit vector, a force
                // of 5 adds 5 m/s along the cursor ray.
                body.AddForce(screenPointToRayCamera.ScreenPointToRay(Input.mousePosition).direction * throwForce, ForceMode.VelocityChange);
                throwSource.PlayOneShot(throwSound, 0.4f);
            }
        }

        public void PreciseThrowObject()
        {
            if (grabbedBaseGrabbable != null && grabbedBaseGrabbable as Grabbable != null && (grabbedBaseGrabbable as Grabbable).throwOnDetach && !(grabbedBaseGrabbable as Grabbable).StayKinematicAfterGrab)
            {
                // Stops any running build-up first so only one coroutine writes throwForce.
                StopPreciseThrow();
                buildUpForceCoroutine = StartCoroutine(BuildUpForce());
            }
        }

        /// <summary>
        /// Time ramps from 0 up to 2 seconds and back down, forming a 4-second triangle wave that
        /// runs until stopped. Force is lerp(min, max, t) times the curve value at t. For example,
        /// with min 1, max 10 and 1 second elapsed, t is 0.5, giving 5.5 times curve(0.5).
        /// </summary>
        private IEnumerator BuildUpForce()
        {
            float time = 0;
            float maxTime = 2;
            float normalizedTime = 0;
            bool goingUp = true;
            // Cleared on each start so a new build-up can be launched after an earlier cancel.
            throwCanceled = false;
            while (true)
            {
                if(goingUp)
                {
                    time += Time.deltaTime;
                    if(time >= maxTime)
                    {
                        time = maxTime;
                        goingUp = false;
                    }
                }
                else
                {
                    time -= Time.deltaTime;
                    if(time <= 0)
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

        public void StopPreciseThrow()
        {
            // Does nothing if no build-up was ever started. Otherwise it zeroes the force and
            // marks the throw canceled.
            if (buildUpForceCoroutine != null)
            {
                StopCoroutine(buildUpForceCoroutine);
                throwForce = 0;
                throwCanceled = true;
            }
        }

        public void LaunchPreciseThrow()
        {
            // Skips the launch if no build-up ever ran, or if it was already stopped by the stop
            // action, a default throw or an earlier launch.
            if (buildUpForceCoroutine is null || throwCanceled)
                return;

            if (grabbedBaseGrabbable != null)
            {
                // The current force is passed by value before ThrowObject's own StopPreciseThrow
                // zeroes the field.
                ThrowObject(throwForce);
                // Ends the build-up even when ThrowObject's Grabbable checks fail and no throw
                // happened.
                StopPreciseThrow();
            }
        }
    }
}
