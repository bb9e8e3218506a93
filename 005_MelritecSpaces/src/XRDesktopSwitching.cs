/*
 * Switches the local player between a desktop rig and a VR rig, starting or stopping the XR loader
 * as it goes. InitializeLocalPlayer places both rigs at the customized start pose and picks the
 * first mode; StartXR and StopXR switch later. Both routines reparent the shared head and root
 * transforms onto the target rig, carry the old rig's pose across with a half-height vertical
 * offset, and swap the mode buttons and hand visibility. After the XR loader work they raise a
 * switch event and repoint world-space canvases to the matching camera.
 */
using System.Collections;
using System.Linq;
using Pritatec;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Utils;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;
using UnityEngine.XR.Management;

namespace Melritec.Spaces
{
    public class XRDesktopSwitching : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; later instances leave it untouched.
        /// </summary>
        public static XRDesktopSwitching instance;
        
        
        [Header("Default Mode")] 
        public bool initializeXrOnStartup;
        
        [Header("Player Transforms (will be reparented to the active player rig)")]
        public Transform localPlayerRoot;
        public Transform localPlayerHead;
        
        [Header("Desktop Player Rig")]
        public GameObject localPlayerDesktop;
        public Transform localPlayerHeadParentDesktop;
        
        [Header("VR Player Rig")]
        public GameObject localPlayerVR;
        public Transform localPlayerHeadParentVR;

        [Header("Other")]
        public Camera cameraDesktop;
        public GameObject buttonVR;
        public GameObject buttonDesktop;

        public LocalPlayerHandsController localHandsController;
        public GameObject desktopCanvas;
        public Transform startMenuTransform;
        public Camera dummyCamera;

        public UnityEvent OnSwitchToVR;
        
        public UnityEvent OnSwitchToDesktop;
        

        /// <summary>
        /// Reports the XR device state, not which rig is currently active.
        /// </summary>
        public bool isVrActive => XRSettings.isDeviceActive;

        private void Awake()
        {
            if (instance != null)
            {
                Debug.LogError("There should only be one XRDesktopSwitching instance in the scene!");
                // The duplicate keeps running but is never registered as the instance.
                return;
            }

            instance = this;
        }

        public void Start()
        {
        }
    


        public void InitializeLocalPlayer()
        {
            if (CustomizationLoader.Instance != null)
            {
                var playerStartPose = CustomizationLoader.Instance.customizationSetting.playerStartPose;
                // The desktop rig stands half its CharacterController height above the pose, e.g.
                // height 1.8 and pose y 0 give y 0.9; the VR rig stays on the pose itself.
                float halfHeight = localPlayerDesktop.GetComponent<CharacterController>().height * 0.5f; 
                localPlayerDesktop.transform.position = new Vector3(playerStartPose.position.x , playerStartPose.position.y + halfHeight, playerStartPose.position.z);
                localPlayerDesktop.transform.rotation = playerStartPose.rotation;
                
                localPlayerVR.transform.position = playerStartPose.position;
                localPlayerVR.transform.rotation = playerStartPose.rotation;
                
                startMenuTransform.position = playerStartPose.position;
                startMenuTransform.rotation = playerStartPose.rotation;
            }
            
            // The chosen routine also runs the full rig swap, so startup and later switches share
            // one path.
            if (initializeXrOnStartup || XRSettings.isDeviceActive)
            {
                StartCoroutine(StartXRRoutine());
            }
            else
            {
                StartCoroutine(StopXRRoutine());
            }
        }

        /// <summary>
        /// Each entry point starts its routine as a coroutine, so the work spans frames.
        /// </summary>
        public void StartXR()
        {
            Debug.Log("StartXR");
            StartCoroutine(StartXRRoutine());
        }

        public void StopXR()
        {
            Debug.Log("StopXR");
            StartCoroutine(StopXRRoutine());
        }

        /// <summary>
        /// Coroutine to initialize XR
        /// </summary>
        /// <returns></returns>
        private IEnumerator StartXRRoutine()
        {
            Debug.Log("StartXRRoutine");
            // Passing false keeps local offsets, so head and root snap to their parents' pose
            // instead of keeping their world position.
            localPlayerHead.SetParent(localPlayerHeadParentVR, false);
            localPlayerRoot.SetParent(localPlayerVR.transform, false);

            // The desktop rig and placeholder camera are turned off before the VR rig is
            // positioned and shown.
            localPlayerDesktop.SetActive(false);
            dummyCamera.gameObject.SetActive(false);
            // The VR rig takes the desktop rig's pose, minus the half-height lift, so switching
            // modes doesn't teleport the player.
            localPlayerVR.transform.position = new Vector3(localPlayerDesktop.transform.position.x, localPlayerDesktop.transform.position.y - localPlayerDesktop.GetComponent<CharacterController>().height * 0.5f, localPlayerDesktop.transform.position.z);
            localPlayerVR.transform.rotation = localPlayerDesktop.transform.rotation;
            localPlayerVR.SetActive(true);

            buttonVR.SetActive(false);
            if (buttonDesktop != null)
            {
                buttonDesktop.SetActive(true);
            }
            localHandsController.SetHideHandsForLocalPlayer(false);

            
            // Without XR settings the rig swap above has already happened, but the routine stops
            // before fading in or raising OnSwitchToVR.
            if (XRGeneralSettings.Instance == null)
            {
                Debug.LogError("XRGeneralSetting instance not found! -- Please check XR Plugin settings!");
                yield break;
            }

            // Waits until the loader finishes initializing; a null activeLoader afterward means no
            // loader started.
            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                // Failure is only logged; the fade, event and canvas steps below still run.
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
            }
            else
            {
                Debug.Log("Starting XR...");
                XRGeneralSettings.Instance.Manager.StartSubsystems();
                yield return null;
            }
            
            // Requires an SYLERIX_ScreenFader somewhere above the head once it sits under the VR rig.
            localPlayerHead.GetComponentInParent<SYLERIX_ScreenFader>().FadeIn();
            OnSwitchToVR?.Invoke();

            //Change camera on all canvases that are in world space from desktop camera to main camera
            Canvas[] allCanvases = FindObjectsOfType<Canvas>();

            // Only world-space canvases still using the desktop camera are moved to Camera.main.
            var canvasesInWorldSpace = allCanvases.Where(c => c.renderMode == RenderMode.WorldSpace);

            foreach (var canvas in canvasesInWorldSpace)
            {
                if (canvas.worldCamera == cameraDesktop)
                {
                    canvas.worldCamera = Camera.main;
                }
            }
        }

        /// <summary>
        /// Coroutine to deinitialize XR
        /// </summary>
        /// <returns></returns>
        private IEnumerator StopXRRoutine()
        {
            Debug.Log("StopXRRoutine");
            localPlayerHead.SetParent(localPlayerHeadParentDesktop, false);
            localPlayerRoot.SetParent(localPlayerDesktop.transform, false);

            // XR is only torn down if it finished initializing, so starting in desktop mode skips
            // this.
            if (XRGeneralSettings.Instance.Manager.isInitializationComplete)
            {
                XRGeneralSettings.Instance.Manager.StopSubsystems();
                XRGeneralSettings.Instance.Manager.DeinitializeLoader();
            }
            
            // One frame passes after teardown before the desktop camera and rig are changed.
            yield return null;
            
            // Field of view is reset to 60 degrees on each switch to desktop.
            cameraDesktop.fieldOfView = 60;

            localPlayerVR.SetActive(false);
            dummyCamera.gameObject.SetActive(false);
            // The desktop rig takes the VR rig's pose. The half-height offset applied at startup
            // is applied here as well.
            localPlayerDesktop.transform.position = localPlayerVR.transform.position + Vector3.up * (localPlayerDesktop.GetComponent<CharacterController>().height * 0.5f);
            localPlayerDesktop.transform.rotation = localPlayerVR.transform.rotation;
            localPlayerDesktop.SetActive(true);

            if (buttonVR != null)
            {
                buttonVR.SetActive(true);
            }

            if (buttonDesktop != null)
            {
                buttonDesktop.SetActive(false);
            }
            
            // Local hands are hidden in desktop mode and shown again by StartXRRoutine.
            localHandsController.SetHideHandsForLocalPlayer(true);
            
            OnSwitchToDesktop?.Invoke();

            //Change camera on all canvases that are in world space from a VR rig camera back to desktop camera
            var canvasesInWorldSpace = FindObjectsOfType<Canvas>().Where(c => c.renderMode == RenderMode.WorldSpace);

            foreach (var canvas in canvasesInWorldSpace)
            {
                // Canvases whose camera sits anywhere under the VR rig go back to the desktop
                // camera; others keep theirs.
                if (canvas.worldCamera != null && canvas.worldCamera.transform.IsChildOf(localPlayerVR.transform))
                {
                    canvas.worldCamera = cameraDesktop;
                }
            }
        }

        /// <summary>
        /// Chooses by XR device state, matching isVrActive.
        /// </summary>
        public GameObject getLocalPlayer()
        {
            if (XRSettings.isDeviceActive) return localPlayerVR;
            
            return localPlayerDesktop;
        }
    }
}
