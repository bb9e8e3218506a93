/*
 * Lets a mouse controller focus a whiteboard. Hovering the linked Interactable shows a highlight
 * mesh and subscribes ActivateFocus to the controller's grip-up. ActivateFocus points the action
 * and dialog canvases at the focus camera, resets pens, starts screen drawing and suspends
 * hotkeys. ResetFocus reverses this; Update calls it when the Fusion connection drops or the focus
 * camera is gone, and OnDestroy calls it too. isFocusActive makes both calls no-ops when repeated,
 * and allowHover blocks hover while focused.
 */
using Pritatec;
using UnityEngine;
using Melritec.Spaces.Drawing;
using Melritec.Spaces.DesktopFocus;
using UnityEngine.UI;
using Fusion.XR.Shared;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces
{
    public class WhiteboardFocusManager : FocusManager
    {
        public MeshRenderer meshRenderer;
        public WhiteboardController whiteboardController;
        public ScreenDrawing screenDrawing;
        public Canvas actionButtonCanvas;
        public Button closeFocusButton;
        [Space] public Pritatec.Grabbable grabHandle;
        
        public bool isFocusActive = false;
        /// <summary>
        /// Makes sure a hover subscribes to grip-up only once per hover.
        /// </summary>
        private bool objectHovered = false;
        /// <summary>
        /// Stays false until Start finds an interactable, and is false while focus is active.
        /// </summary>
        private bool allowHover = false;
        /// <summary>
        /// Records whether hotkeys were on when focus started, so ResetFocus re-enables them only
        /// in that case.
        /// </summary>
        bool hotkeysEnabled = true;

        protected override void Awake()
        {
            // The highlight mesh stays hidden until hover; meshRenderer must be assigned.
            meshRenderer.enabled = false;
            
            if (interactable == null)
            {
                // The search starts at the parent, so an Interactable on this GameObject itself is
                // not picked up.
                interactable = transform.parent.GetComponentInParent<Interactable>();
            }
            // base.Awake fills focusManager when it is unassigned.
            base.Awake();
        }

        protected override void Start()
        {
            if (interactable != null)
            {
                // Hover is enabled only when an interactable is linked.
                allowHover = true;
                interactable.OnHoverStart += OnHover;
                interactable.OnHoverEnd += OnNoHover;
            }
            else Debug.LogError("No interactable to hover on linked");

            if (focusManager != null)
            {
                // The close button is wired to the desktop focus manager, not directly to
                // ResetFocus.
                closeFocusButton.onClick.AddListener(focusManager.DisableFocus);
            }
        }

        protected override void OnDestroy()
        {
            // Drops the grip-up subscription of a controller still hovering at destruction.
            if (controller != null) controller.OnGripUp -= ActivateFocus;
            ResetFocus();
            
            if (interactable != null)
            {
                interactable.OnHoverStart -= OnHover;
                interactable.OnHoverEnd -= OnNoHover;
            }
            else
            {
                Debug.LogError("No interactable to hover on linked");
            }
        }

        protected override void Update()
        {
            // screenDrawing must be assigned. ResetFocus does nothing unless focus is active, so
            // calling it every frame while disconnected costs only the guard.
            if (FusionConnectionManager.IsConnectedToServer == false || (screenDrawing.FocusCamera == null && isFocusActive))
            {
                ResetFocus();
            }
        }

        public override void OnHover(SYLERIX_Controller controller, Interactable interactable)
        {
            // Only mouse controllers hovering this Interactable count; other controllers and
            // interactables are ignored.
            if (interactable != this.interactable) return;
            
            if(controller is not SYLERIX_Mouse_Controller) return;
            
            if (!allowHover) return;

            // Repeated hover events do not stack grip-up subscriptions.
            if (objectHovered == false)
            {
                objectHovered = true;
                meshRenderer.enabled = true;
                this.controller = controller;
                controller.OnGripUp += ActivateFocus;
            }
        }

        public override void OnNoHover(SYLERIX_Controller controller, Interactable interactable)
        {
            if (interactable != this.interactable) return;

            if(controller is not SYLERIX_Mouse_Controller) return;
            
            if (!allowHover) return;
            //If the interactable gets UnInteracted while it is hovered
            //this will check if the controller is the one hovering
            //if so disable the hover
            if (objectHovered && this.controller == controller && !controller.TriggerPressed)
            {
                // Hover ends only for the controller that started it, and not while its trigger is
                // pressed.
                DisableHover();
            }
        }

        protected override void DisableHover()
        {
            // Expects the hovering controller to still be stored.
            controller.OnGripUp -= ActivateFocus;
            controller = null;
            
            objectHovered = false;
            
            if (meshRenderer != null)
            {
                meshRenderer.enabled = false;
            }
        }
        
        public override void ActivateFocus()
        {
            // Repeated grip-ups while focused do nothing.
            if (isFocusActive) return;
            
            allowHover = false;
            // The whiteboard's Interactable is switched off for the duration of focus.
            interactable.IsInteractable = false;
            isFocusActive = true;
            DisableHover();
            if (actionButtonCanvas != null)
            {
                actionButtonCanvas.worldCamera = focusManager.FocusCamera;
            }
            
            // The dialog canvas is searched among inactive children too, so a hidden dialog is
            // still retargeted.
            whiteboardController.confirmDialog.GetComponentInChildren<Canvas>(true).worldCamera = focusManager.FocusCamera;
            
            whiteboardController.ResetPens();
            screenDrawing.ScreenTouch();
            
            hotkeysEnabled = HotkeyManager.Instance.HotkeysEnabled;
            // The grab handle is usable only when hotkeys were already off. If they were on, the
            // handle is disabled and the hotkeys and rig are suspended.
            grabHandle.IsInteractable = !hotkeysEnabled;
            if (hotkeysEnabled) HotkeyManager.Instance.DisableHotkeysAndRig();
        }
        
        public override void ResetFocus()
        {
            // Does nothing unless focus is active, so the Update and OnDestroy calls are harmless.
            if (!isFocusActive) return;
            
            allowHover = true;
            interactable.IsInteractable = true;
            isFocusActive = false;

            if (actionButtonCanvas != null)
            {
                actionButtonCanvas.worldCamera = focusManager.DesktopCamera;
            }
            
            whiteboardController.confirmDialog.GetComponentInChildren<Canvas>(true).worldCamera =
                focusManager.DesktopCamera;
            
            // The grab handle is always re-enabled, whatever state ActivateFocus set.
            grabHandle.IsInteractable = true;
            if (hotkeysEnabled) HotkeyManager.Instance.EnableHotkeysAndRig();
        }
    }
}
