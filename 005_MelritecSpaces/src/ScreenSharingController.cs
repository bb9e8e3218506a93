/*
 * Switches a screen-sharing setup between sending and receiving. After a permission check,
 * InitScreenShare creates or reuses a recorder, shows the emitter menu and hides the receiver;
 * CancelScreenShare reverses this and destroys the recorder. The setup counts as fixed when it has
 * no NetworkObject. Networked setups start sharing at once for the player holding state authority
 * and can be despawned through the delete dialog. Capture library cleanup through
 * uWindowCapture.Lib.Finalize runs on cancel, delete and destroy while recorderEnabled is set.
 */
using Fusion.XR.Shared;
using UnityEngine;
using UnityEngine.Events;
using Fusion;
using Photon.Voice.Unity;
using UnityEngine.UI;
using Melritec.Spaces.Customization;
using Spaces.Common;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces
{
    public class ScreenSharingController : MonoBehaviour
    {
        private NetworkObject networkObject;
        
        /// <summary>
        /// True when no NetworkObject sits on this GameObject; DestroySetup returns early for such
        /// fixed setups.
        /// </summary>
        public bool isFixedScreenSharingScreen => networkObject == null;

        [SerializeField] private SpacesEmitterMenu EmitterMenu;
        /// <summary>
        /// Created lazily from RecorderPrefab by InitScreenShare and destroyed by
        /// CancelScreenShare.
        /// </summary>
        private GameObject Recorder;
        [SerializeField] private GameObject Receiver;
        public ConfirmDialog confirmDialog;
        public GameObject infoText;

        public Button startButton;
        
        [Space]
        [SerializeField]
        private GameObject RecorderPrefab;

        private bool recorderEnabled;
        private void Awake()
        {
            networkObject = GetComponent<NetworkObject>();
            recorderEnabled = true;
        }

        // Start is called before the first frame update
        void Start()
        {
            if (confirmDialog == null)
            {
                confirmDialog = GetComponentInChildren<ConfirmDialog>(true);
            }
                
            if(Recorder)
            {
                Recorder.SetActive(false);
            }
            EmitterMenu.gameObject.SetActive(false);
            
            // Only the player holding state authority over a networked setup starts sharing
            // automatically; other peers do not call InitScreenShare here.
            if(!isFixedScreenSharingScreen && networkObject.StateAuthority == networkObject.Runner.LocalPlayer){
                InitScreenShare();
            }
            if(!isFixedScreenSharingScreen)
            {
                infoText.SetActive(!recorderEnabled); 
            }
            else 
            {
                infoText.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            if(startButton){
                startButton.onClick.RemoveListener(InitScreenShare);
            }

            if (recorderEnabled)
            {
                uWindowCapture.Lib.Finalize();
            }
        }

        public static bool CheckSharingPermission()
        {
            CustomizationSetting setting = Singleton<Melritec.Spaces.Customization.CustomizationLoader>.Instance == null ? null : Singleton<Melritec.Spaces.Customization.CustomizationLoader>.Instance.customizationSetting;
            LocalPlayer localPlayer = Singleton<LocalPlayer>.Instance;
            Melritec.Spaces.Platform.SpacesPlatformClient.EventUser eventUser = localPlayer == null ? null : localPlayer.LocalAppUser?.event_user;

            // Sharing is denied only when settings exist, forbid participant sharing, and the
            // local event user exists and is a participant. Any missing piece allows it; for
            // example, with no CustomizationLoader instance the result is true.
            if (setting != null && setting.allowScreensharingForParticipants == false && eventUser != null && eventUser.IsParticipant)
            {
                return false;
            }
            return true;
        }

        public void InitScreenShare()
        {
            Debug.Log("InitScreenShare");

            if (!CheckSharingPermission())
            {
                Debug.LogError("No permission for screensharing.");

                InfoPopup infoPopup = FindObjectOfType<InfoPopup>();
                if (infoPopup != null)
                {
                    infoPopup.ShowText("permission denied", 2.0f);
                }

                return;
            }

            // A second call with a live recorder toggles the desktop connection for the recorder's
            // desktop index instead of creating another recorder.
            if (Recorder != null)
            {
                EmitterMenu.ToggleDesktopConnection(Recorder.GetComponentInChildren<uWindowCaptureRecorder>().DesktopIndex);
            }
            else
            {
                // Parented to this setup, at world origin with identity rotation.
                Recorder = GameObject.Instantiate(RecorderPrefab, Vector3.zero, Quaternion.identity, transform);
            }

            EmitterMenu.gameObject.SetActive(true);
            Recorder.SetActive(true);
            Receiver.SetActive(false);
        }

        public void CancelScreenShare()
        {
            Debug.Log("CancelScreenShare");
            if(Recorder)
            {
                // Unity destroys the recorder at frame end, after which the reference compares
                // equal to null, so the next InitScreenShare creates a new one.
                GameObject.Destroy(Recorder);
            }
            EmitterMenu.gameObject.SetActive(false);
            Receiver.SetActive(true);
            if (recorderEnabled)
            {
                uWindowCapture.Lib.Finalize();
            }
        }

        public void OnDeleteButton()
        {
            if (confirmDialog != null)
            {
                confirmDialog.OpenObjectConfirmDialog("Bildschirmübertragung wirklich löschen?", "Nein", "Ja", DestroySetup, null, false, " ", false);
            }
        }

        public async void DestroySetup()
        {
            if (isFixedScreenSharingScreen)
            {
                //You can not despawn an object which you have no authority for
                //And simulated are somehow always returning true when asking for the authority
                return;
            }

            ScreenSharingFocusManager screenSharingFocusManager = GetComponentInChildren<ScreenSharingFocusManager>(true);
            // Inactive children are searched too, and an active focus is switched off before the
            // object is despawned.
            if (screenSharingFocusManager != null && screenSharingFocusManager.isFocusActive)
            {
                screenSharingFocusManager.focusManager.DisableFocus();
            }

            if (networkObject == null)
            {
                return;
            }

            // Authority and the object are checked again after waiting, since the wait may end
            // without authority or after the object is gone.
            await networkObject.WaitForStateAuthority();
            if (networkObject != null && networkObject.HasStateAuthority)
                networkObject.Runner.Despawn(networkObject);

            if (recorderEnabled)
            {
                uWindowCapture.Lib.Finalize();
            }
        }
    }
}
