using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Pritatec
{
    /// <summary>
    /// Input module on the EventSystem that turns the far interactors' beams into uGUI pointer
    /// events on world-space canvases: each interactor keeps one SYLERIX_VRPointerEventData, whose
    /// cursor is the beam's hit on the canvas plane (smoothed), and trigger or grip press it.
    /// The interactors drive it from their Update through <see cref="DriveActivePointer"/>.
    /// </summary>
    public class SYLERIX_FarPointerInputModule : BaseInputModule
    {
        [Tooltip("Squeeze (greater of trigger and grip) above which the pointer counts as pressed.")]
        [SerializeField] private float pressThreshold = 0.5f;
        [SerializeField] private float cursorMinCutoff = 1f;
        [SerializeField] private float cursorBeta = 1f;

        private readonly Dictionary<SYLERIX_FarInteractor, SYLERIX_VRPointerEventData> pointers = new Dictionary<SYLERIX_FarInteractor, SYLERIX_VRPointerEventData>();

        /// <summary>
        /// Called every frame by each far interactor; does nothing without an EventSystem
        /// carrying an enabled module.
        /// </summary>
        public static void DriveActivePointer(SYLERIX_FarInteractor interactor)
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null || interactor == null) return;
            var module = eventSystem.GetComponent<SYLERIX_FarPointerInputModule>();
            if (module == null || !module.isActiveAndEnabled) return;
            module.Drive(interactor);
        }

        /// <summary>
        /// The pointers move with the interactors' Update, not with the EventSystem's tick.
        /// </summary>
        public override void Process() { }

        private void Drive(SYLERIX_FarInteractor interactor)
        {
            SYLERIX_Controller controller = interactor.Controller;
            if (!pointers.TryGetValue(interactor, out var data))
            {
                data = new SYLERIX_VRPointerEventData(eventSystem)
                {
                    button = PointerEventData.InputButton.Left,
                    Controller = controller,
                    pointerId = -10 - pointers.Count,
                };
                pointers[interactor] = data;
            }

            // No UI while the interactor holds something or drags it at a distance.
            bool suppressed = interactor.IsFarGrabActive || controller.grabbedBaseGrabbable != null;
            GameObject target = null;
            Canvas canvas = null;
            Vector3 point = Vector3.zero;
            float distance = 0f;
            if (!suppressed)
            {
                RaycastCanvases(interactor, data.CaptureCanvas, out canvas, out target, out point, out distance);
            }

            if (canvas != null)
            {
                // The cursor filter starts over on each canvas, so it never glides between two.
                if (data.FilterCanvas != canvas || data.CursorFilter == null)
                {
                    data.CursorFilter = new OneEuroFilterVector3(point, cursorMinCutoff, cursorBeta);
                    data.FilterCanvas = canvas;
                }
                else
                {
                    point = data.CursorFilter.Filter(point, Time.deltaTime);
                }
            }
            else
            {
                data.FilterCanvas = null;
            }

            GameObject interactive = target == null ? null
                : ExecuteEvents.GetEventHandler<IPointerClickHandler>(target) ?? ExecuteEvents.GetEventHandler<IPointerDownHandler>(target);
            interactor.SetUIAimState(canvas != null, interactive != null, point, distance);

            float pressure = suppressed ? 0f : Mathf.Max(controller.TriggerValue, controller.GripValue);
            bool pressed = pressure > pressThreshold;
            data.AnalogPressure = pressure;
            data.TriggerWentDownThisFrame = pressed && !data.TriggerDown;
            bool releasedThisFrame = !pressed && data.TriggerDown;
            data.TriggerDown = pressed;

            data.delta = canvas != null ? (Vector2)(canvas.transform.InverseTransformPoint(point)) - data.position : Vector2.zero;
            if (canvas != null) data.position = canvas.transform.InverseTransformPoint(point);
            data.pointerCurrentRaycast = new RaycastResult
            {
                gameObject = target,
                distance = distance,
                worldPosition = point,
                worldNormal = canvas != null ? -canvas.transform.forward : Vector3.zero,
            };

            UpdateHover(interactor, data, target, interactive);

            if (data.TriggerWentDownThisFrame && target != null)
            {
                data.CaptureCanvas = canvas;
                data.eligibleForClick = true;
                data.pressPosition = data.position;
                data.pointerPressRaycast = data.pointerCurrentRaycast;
                data.rawPointerPress = target;
                data.pointerPress = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
                if (interactive != null) interactor.OnUIClick.Invoke();
            }

            // Canvas buttons ignore VR pointer-down and take the analog pressure instead.
            IFarPressable farPressable = target != null ? target.GetComponentInParent<IFarPressable>() : null;
            if (farPressable != null && farPressable.AllowFarInteraction && pressure > 0.01f)
            {
                farPressable.OnFarAnalogPress(pressure, controller);
            }

            if (data.TriggerDown && data.pointerDrag != null)
            {
                data.dragging = true;
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }

            if (releasedThisFrame || (suppressed && data.pointerPress != null))
            {
                Release(data, target);
            }
        }

        private void Release(SYLERIX_VRPointerEventData data, GameObject target)
        {
            if (data.pointerPress != null)
            {
                ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                if (data.eligibleForClick && clickHandler != null && clickHandler == data.pointerPress)
                {
                    ExecuteEvents.Execute(clickHandler, data, ExecuteEvents.pointerClickHandler);
                }
            }
            data.eligibleForClick = false;
            data.dragging = false;
            data.pointerPress = null;
            data.rawPointerPress = null;
            data.pointerDrag = null;
            data.CaptureCanvas = null;
        }

        /// <summary>
        /// Sends exit to the element left and enter to the element reached; reaching a new
        /// interactive element raises the interactor's OnUIHoverEnter.
        /// </summary>
        private void UpdateHover(SYLERIX_FarInteractor interactor, SYLERIX_VRPointerEventData data, GameObject target, GameObject interactive)
        {
            GameObject entered = target != null ? ExecuteEvents.GetEventHandler<IPointerEnterHandler>(target) ?? target : null;
            if (entered == data.pointerEnter) return;
            if (data.pointerEnter != null)
            {
                ExecuteEvents.ExecuteHierarchy(data.pointerEnter, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
            }
            data.pointerEnter = entered;
            if (entered != null)
            {
                ExecuteEvents.ExecuteHierarchy(entered, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(entered);
                if (interactive != null) interactor.OnUIHoverEnter.Invoke();
            }
        }

        /// <summary>
        /// Intersects the beam with the plane of each world-space canvas within reach (only the
        /// captured one while pressed) and picks the nearest canvas hit inside its rect, and on it
        /// the top-most raycast-target graphic under the point.
        /// </summary>
        private static void RaycastCanvases(SYLERIX_FarInteractor interactor, Canvas capture, out Canvas hitCanvas, out GameObject target, out Vector3 point, out float distance)
        {
            hitCanvas = null; target = null; point = Vector3.zero; distance = float.MaxValue;
            var ray = new Ray(interactor.RayOriginPoint, interactor.RayDirection);
            Canvas[] canvases = capture != null ? new[] { capture } : FindObjectsOfType<Canvas>();
            foreach (Canvas canvas in canvases)
            {
                if (canvas == null || !canvas.isActiveAndEnabled || canvas.renderMode != RenderMode.WorldSpace || !canvas.isRootCanvas) continue;
                var plane = new Plane(-canvas.transform.forward, canvas.transform.position);
                if (!plane.Raycast(ray, out float enter) || enter > interactor.MaxRayDistance || enter >= distance) continue;
                Vector3 hit = ray.GetPoint(enter);
                if (!Contains(canvas.transform, hit)) continue;
                hitCanvas = canvas;
                point = hit;
                distance = enter;
            }
            if (hitCanvas == null)
            {
                distance = 0f;
                return;
            }
            // Graphics later in the hierarchy are drawn on top, so the last one under the point wins.
            foreach (var graphic in hitCanvas.GetComponentsInChildren<UnityEngine.UI.Graphic>())
            {
                if (graphic.raycastTarget && Contains(graphic.transform, point)) target = graphic.gameObject;
            }
        }

        private static bool Contains(Transform t, Vector3 worldPoint)
        {
            return t is RectTransform rt && rt.rect.Contains((Vector2)rt.InverseTransformPoint(worldPoint));
        }
    }
}
