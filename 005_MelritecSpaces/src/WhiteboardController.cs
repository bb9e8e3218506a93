/*
 * Controls a whiteboard's look, drawing modes, pens and deletion. Swapping the background changes
 * the material and the record camera's clear colour, then reapplies the current lighting shader to
 * the new material; the lighting methods switch that material's shader between URP Lit and Unlit,
 * and each change calls board.ActivateBoard. Erase and move modes live on the Board and are pushed
 * to each Draw in its list. At Start every pen in drawerList gets a tinted material and its parent
 * is stored as a home pose, which ResetPens returns ungrabbed pens to. DestroyBoard clears
 * drawings, ends focus mode and despawns the root network object.
 */
using System;
using System.Collections.Generic;
using Pritatec;
using Melritec.Spaces.Drawing;
using Spaces.Common;
using Spaces.Fusion;
using UnityEngine;
using UnityEngine.UI;
using Fusion;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.XR;

namespace Melritec.Spaces
{
    [SelectionBase]
    public class WhiteboardController : MonoBehaviour
    {
        public enum BackgroundColor { White, Dark }
        public enum LightingType { Lit, Unlit }
        public Board board;
        public MeshRenderer boardBackground;
        public Material colorMaterial;
        public Camera recordCamera;
        public NetworkObject rootObject;
        public ConfirmDialog confirmDialog;

        public ScreenDrawing screenDrawing;

        public UnityEngine.UI.Toggle backgroundToggle;
        public UnityEngine.UI.Toggle lightingToggle;
        public Material whiteBackground, darkBackground;
        /// <summary>
        /// Filled lazily with Shader.Find on first use by any lighting method.
        /// </summary>
        private Shader unlit, lit;
        
        [Header("Localization")]
        [SerializeField] private LocalizedString deleteConfirmationMessage;
        [SerializeField] private LocalizedString noButtonText;
        [SerializeField] private LocalizedString yesButtonText;
        
        public BackgroundColor backgroundColor;
        public LightingType lightingType;
        public List<Drawer> drawerList = new List<Drawer>();
        /// <summary>
        /// Filled by InitPens; each pen's parent transform at start serves as its home pose.
        /// </summary>
        private Dictionary<Drawer, Transform> drawerSpawnPoints = new Dictionary<Drawer, Transform>();
        

        /// <summary>
        /// The flag is kept on the board itself, so the board and this controller always read the
        /// same value.
        /// </summary>
        public bool isErasingMode
        {
            get => board.isErasingMode;
            private set => board.isErasingMode = value;
        }
        
        public bool isMovingMode
        {
            get => board.isMovingMode;
            private set => board.isMovingMode = value;
        }
        
        private void Start()
        {
            InitPens();
        }
        
        public void SwapBackgroundColor()
        {
            if (backgroundColor == BackgroundColor.White)
            {
                backgroundColor = BackgroundColor.Dark;
                boardBackground.sharedMaterial = darkBackground;
                recordCamera.backgroundColor = darkBackground.color;
            }
            else
            {
                backgroundColor = BackgroundColor.White;
                boardBackground.sharedMaterial = whiteBackground;
                recordCamera.backgroundColor = whiteBackground.color;
            }

            // Setting the shader on sharedMaterial changes that material asset for every renderer
            // using it, not just this board.
            SetLightingType(lightingType == LightingType.Lit);
            
            board.ActivateBoard();
        }

        public void SwapLightingType()
        {
            if (lit == null)
            {
                lit = Shader.Find("Universal Render Pipeline/Lit");
            }

            if (unlit == null)
            {
                unlit = Shader.Find("Universal Render Pipeline/Unlit");
            }
            
            if (lightingType == LightingType.Lit)
            {
                lightingType = LightingType.Unlit;
                boardBackground.sharedMaterial.shader = unlit;
            }
            else
            {
                lightingType = LightingType.Lit;
                boardBackground.sharedMaterial.shader = lit;
            }

            board.ActivateBoard();
        }
        
        public void SetLightingType(bool isLit)
        {
            if (lit == null)
            {
                lit = Shader.Find("Universal Render Pipeline/Lit");
            }

            if (unlit == null)
            {
                unlit = Shader.Find("Universal Render Pipeline/Unlit");
            }
            
            // Unlike SwapLightingType, which flips the current state, this sets the state given by
            // isLit.
            if (isLit == false)
            {
                lightingType = LightingType.Unlit;
                boardBackground.sharedMaterial.shader = unlit;
            }
            else
            {
                lightingType = LightingType.Lit;
                boardBackground.sharedMaterial.shader = lit;
            }

            board.ActivateBoard();
        }

        /// <summary>
        /// Applies the serialized enums to the material and toggles without firing their change
        /// events; a toggle that is on means Dark background or Unlit lighting.
        /// </summary>
        public void EditorUpdateBoard()
        {
            if (backgroundColor == BackgroundColor.White)
            {
                boardBackground.sharedMaterial = whiteBackground;
                backgroundToggle.SetIsOnWithoutNotify(false);
            }
            else if (backgroundColor == BackgroundColor.Dark)
            {
                boardBackground.sharedMaterial = darkBackground;
                backgroundToggle.SetIsOnWithoutNotify(true);
            }

			if (lit == null)
			{
				lit = Shader.Find("Universal Render Pipeline/Lit");
			}

			if (unlit == null)
			{
				unlit = Shader.Find("Universal Render Pipeline/Unlit");
			}

			if (lightingType == LightingType.Lit)
			{
				boardBackground.sharedMaterial.shader = lit;
				lightingToggle.SetIsOnWithoutNotify(false);
			}
			else if (lightingType == LightingType.Unlit)
			{
				boardBackground.sharedMaterial.shader = unlit;
				lightingToggle.SetIsOnWithoutNotify(true);
			}
        }
        
        public void OnDeleteButton()
        {
            if (confirmDialog != null)
            {
                // Deletion only happens through the confirmation dialog; without one the button
                // does nothing.
                confirmDialog.OpenObjectConfirmDialog(deleteConfirmationMessage.GetLocalizedString(), noButtonText.GetLocalizedString(), yesButtonText.GetLocalizedString(), DestroyBoard, null);
            }
        }

        private async void DestroyBoard()
        {
            // Drawings are removed before the board itself is despawned.
            await board.DeleteAllDraws();
            
            // Отключение режима фокусировки
            WhiteboardFocusManager wBFocusManager = GetComponentInChildren<WhiteboardFocusManager>(true);
            if (wBFocusManager != null && wBFocusManager.isFocusActive)
            {
                wBFocusManager.focusManager.DisableFocus();
            }
            
            NetworkObject rootObj = rootObject.GetComponent<NetworkObject>();
            await rootObj.WaitForStateAuthority();
            // If authority is not granted the board is left in place.
            if (rootObj.HasStateAuthority)
            {
                var runner = FindObjectOfType<NetworkRunner>();

                if (runner)
                {
                    runner.Despawn(rootObject);
                }
            }
        }
        
        private void InitPens()
        {
            foreach (Drawer drawer in drawerList)
            {
                Material material;
                if (colorMaterial != null)
                {
                    // Each pen gets its own material copy, tinted with that pen's colour.
                    material = new Material(colorMaterial);
                }
                else
                {
                    material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                }
				
                material.color = drawer.color;
                Renderer[] renderer = drawer.transform.GetComponentsInChildren<Renderer>(true);
                foreach (var r in renderer)
                {
                    Material[] materials = r.materials;
                    for (int i = 0; i < r.materials.Length; i++)
                    {
                        // Reading materials instantiates them, which appends " (Instance)" to
                        // names, so only slots that came from a material named Pen match.
                        if (materials[i].name == "Pen (Instance)")
                        {
                            materials[i] = material;
                            r.materials = materials;
                        }
                    }
                }

                // Dictionary.Add throws if the same drawer appears twice in drawerList.
                drawerSpawnPoints.Add(drawer, drawer.transform.parent);
                // Pens can be grabbed only while an XR device is active.
                drawer.GetComponent<Grabbable>().IsInteractable = XRSettings.isDeviceActive;
            }
            ResetPens();
        }

        public void ToggleEraseMode()
        {
            isErasingMode = !isErasingMode;
            // Every draw is made non-movable and gets the new erase flag, so move and erase are
            // never both active on a draw after this call.
            screenDrawing.drawer.ToggleScreenDrawer(!isErasingMode);
            foreach (Draw draw in board.drawList)
			{
                draw.SetMovable(false);
                draw.SetEraseable(isErasingMode);
			}
        }

        public void ToggleMoveMode()
        {
            isMovingMode = !isMovingMode;
            // Every draw is made non-erasable and gets the new move flag.
            foreach (Draw draw in board.drawList)
            {
                draw.SetEraseable(false);
                draw.SetMovable(isMovingMode);
            }
        }
        
        /// <summary>
        /// Pens are handled one at a time, each awaiting authority before it moves; pens currently
        /// grabbed are skipped.
        /// </summary>
        public async void ResetPens()
        {
            foreach (Drawer drawer in drawerSpawnPoints.Keys)
            {
                if (!drawer.GetComponent<Grabbable>().IsGrabbed)
                {
                    await drawer.GetComponent<NetworkObject>().WaitForStateAuthority();
                    // Velocity is zeroed so the pen does not keep drifting after being placed at
                    // its home pose.
                    drawer.GetComponent<Rigidbody>().velocity = Vector3.zero;
                    drawer.transform.position = drawerSpawnPoints[drawer].position;
                    drawer.transform.rotation = drawerSpawnPoints[drawer].rotation;
                    drawer.transform.localScale = drawerSpawnPoints[drawer].localScale;
                }
            }
        }
    }
}
