/*
 * Starts and stops XR around enabling and disabling the VR player rig. ActivateRig proceeds only
 * from the Inactive state with XR settings present, waits for the XR loader, starts its subsystems
 * and still enables the rig when no loader became active; it then copies the previous rig's pose,
 * shows the local hands, moves canvases to the new camera and fades in. DeactivateRig needs the
 * Active state and shuts XR down before hiding the rig. StartXRCoroutine runs only the XR
 * start-up, leaving the rig and state untouched.
 */
using System.Collections;
using System.Linq;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Management;

namespace Melritec.Spaces.PlayerRig
{
    public class VRPlayerRigActivator : PlayerRigActivator
    {
        [SerializeField] private LocalPlayerHandsController _localHandsController;
        public UnityEvent activated;
        public UnityEvent deactivated;


        public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
        {
            CurrentTargetRig = rig;
            // Calling this while Activating or Active logs an error and ends the coroutine without
            // changing the rig or the state.
            if (_activationState != RigActivationState.Inactive)
            {
                Debug.LogError("Rig can only be activated, when it is inactive.", this);
                yield break;
            }

            if (XRGeneralSettings.Instance == null)
            {
                Debug.LogError($"XRGeneralSetting instance not found! -- Please check XR Plugin settings!", this);
                yield break;
            }

            // Set before the loader wait, so a second ActivateRig made during that wait is
            // rejected by the guard above.
            _activationState = RigActivationState.Activating;

            Debug.Log("Initializing XR Loader...");
            if (XRGeneralSettings.Instance == null)
            {
                Debug.LogError("XRGeneralSetting instance not found! -- Please check XR Plugin settings!");
            }
            else
            {
                // InitializeLoader is itself a coroutine; yielding it pauses activation until the
                // loader attempt finishes.
                yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

                // activeLoader stays null when no configured loader could start; the rig is still
                // enabled below, just without XR subsystems.
                if (XRGeneralSettings.Instance.Manager.activeLoader == null)
                {
                    Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
                }
                else
                {
                    Debug.Log("Starting XR Subsystems...");
                    XRGeneralSettings.Instance.Manager.StartSubsystems();
                }
            }

            if (previousRig != null)
            {
                CurrentTargetRig.transform.position = previousRig.transform.position;
                CurrentTargetRig.transform.rotation = previousRig.transform.rotation;
            }

            CurrentTargetRig.gameObject.SetActive(true);
            // Hands stay visible for the local player in VR.
            _localHandsController.SetHideHandsForLocalPlayer(false);


            if (previousRig != null)
            {
                foreach (var canvas in FindObjectsOfType<Canvas>(true)
                             .Where(c => c.renderMode == RenderMode.ScreenSpaceCamera))
                {
                    if (canvas.worldCamera == previousRig.MainCamera)
                    {
                        canvas.worldCamera = rig.MainCamera;
                    }
                }
            }

            CurrentTargetRig.GetComponentInChildren<SYLERIX_ScreenFader>().FadeIn();
            _activationState = RigActivationState.Active;
        }

        public override IEnumerator DeactivateRig(SpacesPlayerRig rig)
        {
            CurrentTargetRig = rig;
            // Only an Active rig is stopped, so shutting down XR follows a finished activation.
            if (_activationState != RigActivationState.Active)
            {
                Debug.LogError("Rig can only be deactivated, when it is active.", this);
                yield break;
            }

            _activationState = RigActivationState.Deactivating;

            Debug.Log("Stopping VR...");

            // Subsystems stop before the loader is deinitialized, the reverse of the start-up
            // order.
            XRGeneralSettings.Instance.Manager.StopSubsystems();
            XRGeneralSettings.Instance.Manager.DeinitializeLoader();
            Debug.Log("VR stopped");


            CurrentTargetRig.gameObject.SetActive(false);

            _activationState = RigActivationState.Inactive;
            yield break;
        }


        /// <summary>
        /// Returns early when XR settings are missing or no loader became active.
        /// </summary>
        public IEnumerator StartXRCoroutine()
        {
            Debug.Log("Initializing XR Loader...");
            if (XRGeneralSettings.Instance == null)
            {
                Debug.LogError("XRGeneralSetting instance not found! -- Please check XR Plugin settings!");
                yield break;
            }

            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();

            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
                yield break;
            }

            Debug.Log("Starting XR Subsystems...");
            XRGeneralSettings.Instance.Manager.StartSubsystems();
        }
    }
}
