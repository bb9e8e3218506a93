using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using Pritatec;
using Melritec.Spaces.SDK;
using System.Collections.Generic;
using Spaces.SyncVars;
using Melritec.Spaces.PlayerMovement;
#if !UNITY_ANDROID
#endif
using Melritec.Spaces.Voice;
using System;
using Pritatec.Teleporter;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces
{
    /// <summary>
    /// Main singleton for handling hotkeys (ESC, etc.) to open and close the main menu.
    /// </summary>
    public class HotkeyManager : Singleton<HotkeyManager>
    {
        #region VARIABLES

        /// <summary>
        /// General Hotkeys
        /// </summary>
        [Header("General Hotkeys")]
        [SerializeField] private KeyCode menuHotkey = KeyCode.Escape;
        [SerializeField] private KeyCode muteHotkey = KeyCode.M;
        [SerializeField] private KeyCode editHotkey = KeyCode.Y;
        [SerializeField] private KeyCode changePlayerViewHotkey = KeyCode.Tab;
        [SerializeField] private KeyCode toggleFlightModeHotkey = KeyCode.F;

        /// <summary>
        /// Edit Mode Hotkeys
        /// </summary>
        [SerializeField, Header("Edit Mode Hotkeys")] private KeyCode deleteHotkey = KeyCode.Delete;

        /// <summary>
        /// UI Hotkeys
        /// </summary>
        [SerializeField, Header("UI Hotkeys")] private KeyCode toggleHelpHotkey = KeyCode.H;
        [SerializeField] private KeyCode toggleChatHotkey = KeyCode.Return;
        [SerializeField] private KeyCode closePopupHotkey = KeyCode.Escape;

        /// <summary>
        /// Clara AI Assistant Hotkeys
        /// </summary>
        [SerializeField, Header("Clara AI Assistant")] private KeyCode claraHotkey = KeyCode.Q;
        [SerializeField, Tooltip("Hold duration in seconds before recording starts")] private float claraHoldThreshold = 0.1f;

        private bool enableHotkeys = true;
        private bool enableMuteHotkey = true;
        private bool enableChangePlayerViewHotkey = true;
        private bool enableDeleteHotkey = true;
        private bool enableToggleFlightModeHotkey = true;
        private bool enableEditHotkey = true;
        private bool enableMenuHotkey = true;
        private bool enableChatHotkey = true;
        private bool enableClaraHotkey = true;
        private bool enableClosePopupHotkey = true;

        /// <summary>
        /// Accessor for HotkeysEnabled.
        /// </summary>
        public bool HotkeysEnabled { get { return enableHotkeys; } }

        /// <summary>
        /// Accessor for EditmodeHotkeyEnabled.
        /// </summary>
        public bool EditmodeHotkeyEnabled { get { return enableEditHotkey; } }

        /// <summary>
        /// Used for ending the work in progress stuff in case of an input mismatch
        /// </summary>
        /// <example>
        /// * Gizmo: Dragged in World space and tries to change into screen space with hotkey
        /// * Object manipulation handles: Dragged in Screen space and tries to switch to World space with hotkey
        /// </example>
        public event Action OnEscapeDown;

        /// <summary>
        /// This event is triggered when the player view change hotkey is pressed.
        /// Handles the logic for changing the player view between 1st person, 3RD person or Map view
        /// </summary>
        public event Action OnChangePlayerViewHotkeyDown;
        public event Action OnDeleteHotkeyDown;
        public event Action OnToggleHelpDown;
        public event Action OnToggleChatDown;
        public event Action OnClosePopup;

        // Clara-specific events
        /// <summary>
        /// Fired on Q key down (before hold threshold or tap/record determination)
        /// </summary>
        public event Action OnClaraKeyDown;
        /// <summary>
        /// Fired on Q key release when it was a quick tap (toggle panel)
        /// </summary>
        public event Action OnClaraTapRelease;
        /// <summary>
        /// Fired when recording should begin (hold threshold exceeded)
        /// </summary>
        public event Action OnClaraRecordStart;
        /// <summary>
        /// Fired when a recording should stop (Q key released after hold)
        /// </summary>
        public event Action OnClaraRecordStop;
        /// <summary>
        /// Intercepts the Q key-down. When set and returns true, the key is consumed and
        /// no recording state machine runs until the key is released.
        /// When unset or returns false, the default path runs (normal Clara activation).
        /// </summary>
        public Func<bool> OnClaraKeyDownIntercepted;

        /// <summary>
        /// True while the Clara hotkey is held down, from the key-down
        /// through the hold threshold until key-up.
        /// </summary>
        public bool IsClaraHotkeyHeld { get { return claraHotkeyPressed; } }

        private bool claraHotkeyPressed;
        private float claraHotkeyPressTime;
        private bool claraRecordingStarted;
        private bool claraKeyPressIntercepted;

        #region REFERENCES

        [Header("References")]
        [SerializeField] private BoolVar muteBool;
        [SerializeField] private SpacesDesktopPlayerController desktopPlayerController;
        [SerializeField] private GameObject xr_rig;
        [SerializeField] private GameObject vrBeam;
        [SerializeField] private GameObject vrCursor;
        [SerializeField] private GameObject vrCursor360;
        [SerializeField] private Teleporter rightTeleporter;
        [SerializeField] private Teleporter leftTeleporter;
        [SerializeField] private FirstTimeUserHelpUI firstTimeUserHelpUI;
        private PlayerMenu playerMenu;
        private HeightController heightController;

        public static MainMenuUI MainMenu
        {
            get
            {
                if (mainMenu == null)
                    mainMenu = FindObjectOfType<MainMenuUI>(true);

                return mainMenu;
            }
        }

        private DesktopMovementModeController movementModeController;

        private SYLERIX_Controller[] controllers;

        private static MainMenuUI mainMenu;

        private List<string> inputReceiverScenes;
        private Func<bool> shouldDisableHotkeysCallback;
        private Vector3? cameraLocalPosBefore3DOF;
        #endregion REFERENCES
        #endregion VARIABLES

        #region UNITY CALLBACKS
        /// <summary>
        /// Sets up the hotkey action depending on platform
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            movementModeController = FindObjectOfType<DesktopMovementModeController>(true);
        }

        private void Start()
        {
            RoomController.instance.OnRoomLoaded += ConnectInputReceivers;
            SceneManager.sceneLoaded += ConnectInputReceiversOnSceneLoad;
            controllers = FindObjectsOfType<SYLERIX_XR_Controller>(true);
        }

        private void ConnectInputReceivers(string roomname)
        {
            var IRs = FindObjectsOfType<SpacesInputReceiver>(true);
            inputReceiverScenes = new List<string>();

            foreach (var receiver in IRs)
            {
                inputReceiverScenes.Add(receiver.gameObject.scene.name);
                receiver.Input_X = () => { return Input.GetAxis("Horizontal") + controllers[0].GetAxis.x + controllers[1].GetAxis.x; };
                receiver.Input_Y = () => { return Input.GetAxis("Vertical") + controllers[0].GetAxis.y + controllers[1].GetAxis.y; };
                receiver.Input_Escape = () => { return Input.GetKeyDown(menuHotkey) || controllers[0].MenuButtonDown || controllers[1].MenuButtonDown || controllers[0].PrimaryButtonDown || controllers[1].PrimaryButtonDown; };
                receiver.DisableHotkeysDelegate = DisableHotkeys;
                receiver.EnableHotkeysDelegate = EnableHotkeys;
                receiver.DisablePlayerMovementDelegate = DisablePlayerMovement;
                receiver.EnablePlayerMovementDelegate = EnablePlayerMovement;
                receiver.XR_Rig = GetXR_Rig;
                receiver.Desktop_Rig = GetDesktop_Rig;
                receiver.DisableMenuHotkeyDelegate = DisableMenuHotkey;
                receiver.EnableMenuHotkeyDelegate = EnableMenuHotkey;
                receiver.DisablePlayerViewChangeHotkeyDelegate = DisableChangePlayerViewHotkey;
                receiver.EnablePlayerViewChangeHotkeyDelegate = EnableChangePlayerViewHotkey;
                receiver.DisableDeleteHotkeyDelegate = DisableDeleteHotkey;
                receiver.EnableDeleteHotkeyDelegate = EnableDeleteHotkey;
                receiver.DisableUpHotkeyDelegate = DisableUpHotkey;
                receiver.EnableUpHotkeyDelegate = EnableUpHotkey;
                receiver.DisableDownHotkeyDelegate = DisableDownHotkey;
                receiver.EnableDownHotkeyDelegate = EnableDownHotkey;
                receiver.DisableEditHotkeyDelegate = DisableEditHotkey;
                receiver.EnableEditHotkeyDelegate = EnableEditHotkey;
                receiver.DisableChatHotkeyDelegate = DisableChatHotkey;
                receiver.EnableChatHotkeyDelegate = EnableChatHotkey;
                receiver.EnableToggleFlightModeHotkeyDelegate = EnableToggleFlightModeHotkey;
                receiver.DisableToggleFlightModeHotkeyDelegate = DisableToggleFlightModeHotkey;
                receiver.EnableForcedFirstPersonDelegate = EnableForcedFirstPerson;
                receiver.DisableForcedFirstPersonDelegate = DisableForcedFirstPerson;
                receiver.EnableForcedFlightDelegate = EnableForcedFlight;
                receiver.DisableForcedFlightDelegate = DisableForcedFlight;
                receiver.EnableForcedNoFlightDelegate = EnableForcedNoFlight;
                receiver.DisableForcedNoFlightDelegate = DisableForcedNoFlight;
                receiver.SwitchTo3DOFDelegate = SwitchTo3DOF;
                receiver.SwitchTo6DOFDelegate = SwitchTo6DOF;
                receiver.SwitchToMonoscopicRenderingDelegate = SwitchToMonoscopicRendering;
                receiver.SwitchToStereoscopicRenderingDelegate = SwitchToStereoscopicRendering;
                receiver.SwitchOn360CursorDelegate = SwitchOn360Cursor;
                receiver.SwitchOff360CursorDelegate = SwitchOff360Cursor;
                receiver.EnableMuteHotkeyDelegate = EnableMuteHotkey;
                receiver.DisableMuteHotkeyDelegate = DisableMuteHotkey;
                receiver.GetPlayerNameDelegate = GetPlayerName;
                receiver.MuteDelegate = Mute;
                receiver.UnmuteDelegate = Unmute;
            }
        }

        private void ConnectInputReceiversOnSceneLoad(Scene scene, LoadSceneMode a)
        {
            if (inputReceiverScenes == null)
                return;

            if (inputReceiverScenes.Contains(scene.name))
                ConnectInputReceivers(null);
        }

        ///<summary>
        /// Returns the xr rig gameobject.
        ///</summary>
        public GameObject GetXR_Rig()
        {
            return xr_rig;
        }

        ///<summary>
        /// Returns the desktop rig gameobject.
        ///</summary>
        public GameObject GetDesktop_Rig()
        {
            return desktopPlayerController.gameObject;
        }

        ///<summary>
        /// Disables player/Desktop controller movement.
        ///</summary>
        ///<param name="options">Specified the types of movement to disable. All types disabled by default</param>
        public void DisablePlayerMovement(SpacesInputReceiver.MovementOptions options = SpacesInputReceiver.MovementOptions.Basic | SpacesInputReceiver.MovementOptions.SnapTurn | SpacesInputReceiver.MovementOptions.BackStep)
        {
            movementModeController.EnableMovement(false);

            rightTeleporter.teleportEnabled = false;
            leftTeleporter.teleportEnabled = false;

            if ((options & SpacesInputReceiver.MovementOptions.SnapTurn) != 0)
            {
                rightTeleporter.snapTurnEnabled = false;
                leftTeleporter.snapTurnEnabled = false;
            }

            if ((options & SpacesInputReceiver.MovementOptions.BackStep) != 0)
            {
                rightTeleporter.backStepEnabled = false;
                leftTeleporter.backStepEnabled = false;
            }
        }

        ///<summary>
        /// Enables player/Desktop controller movement.
        ///</summary>
        ///<param name="options">Specifies the types of movement to enable. All types enabled by default</param>
        public void EnablePlayerMovement(SpacesInputReceiver.MovementOptions options = SpacesInputReceiver.MovementOptions.Basic | SpacesInputReceiver.MovementOptions.SnapTurn | SpacesInputReceiver.MovementOptions.BackStep)
        {
            movementModeController.EnableMovement(true);

            rightTeleporter.teleportEnabled = true;
            leftTeleporter.teleportEnabled = true;

            if ((options & SpacesInputReceiver.MovementOptions.SnapTurn) != 0)
            {
                rightTeleporter.snapTurnEnabled = true;
                leftTeleporter.snapTurnEnabled = true;
            }

            if ((options & SpacesInputReceiver.MovementOptions.BackStep) != 0)
            {
                rightTeleporter.backStepEnabled = true;
                leftTeleporter.backStepEnabled = true;
            }
        }

        ///<summary>
        /// Enables player/Desktop controller mouse look.
        ///</summary>
        ///<param name="enable">True to enable, false to disable. Enabled by default</param>
        public void EnablePlayerMouseLook(bool enable)
        {
            movementModeController.EnableMouseLook(enable);
        }

        ///<summary>
        /// Disables hotkeys.
        ///</summary>
        public void DisableHotkeys()
        {
            enableHotkeys = false;
        }

        ///<summary>
        /// Enables hotkeys.
        ///</summary>
        public void EnableHotkeys()
        {
            enableHotkeys = true;
        }

        ///<summary>
        /// Disables mute hotkey.
        ///</summary>
        public void DisableMuteHotkey()
        {
            enableMuteHotkey = false;
        }

        ///<summary>
        /// Enables mute hotkey.
        ///</summary>
        public void EnableMuteHotkey()
        {
            enableMuteHotkey = true;
        }

        ///<summary>
        /// Disables player view change hotkey.
        ///</summary>
        public void DisableChangePlayerViewHotkey()
        {
            enableChangePlayerViewHotkey = false;
        }

        ///<summary>
        /// Enables player view change hotkey.
        ///</summary>
        public void EnableChangePlayerViewHotkey()
        {
            enableChangePlayerViewHotkey = true;
        }

        ///<summary>
        /// Disables delete hotkey.
        ///</summary>
        public void DisableDeleteHotkey()
        {
            enableDeleteHotkey = false;
        }

        public void DisableToggleFlightModeHotkey()
        {
            enableToggleFlightModeHotkey = false;
        }

        public void EnableToggleFlightModeHotkey()
        {
            enableToggleFlightModeHotkey = true;
        }

        ///<summary>
        /// Enables delete hotkey.
        ///</summary>
        public void EnableDeleteHotkey()
        {
            enableDeleteHotkey = true;
        }

        ///<summary>
        /// Disables up hotkey.
        ///</summary>
        public void DisableUpHotkey()
        {
        }

        ///<summary>
        /// Enables up hotkey.
        ///</summary>
        public void EnableUpHotkey()
        {
        }

        ///<summary>
        /// Disables down hotkey.
        ///</summary>
        public void DisableDownHotkey()
        {
        }

        ///<summary>
        /// Enables down hotkey.
        ///</summary>
        public void EnableDownHotkey()
        {
        }

        ///<summary>
        /// Disables edit hotkey.
        ///</summary>
        public void DisableEditHotkey()
        {
            enableEditHotkey = false;
        }

        ///<summary>
        /// Enables edit hotkey.
        ///</summary>
        public void EnableEditHotkey()
        {
            enableEditHotkey = true;
        }

        ///<summary>
        /// Disables player/desktop menu hotkey.
        ///</summary>
        public void DisableMenuHotkey()
        {
            enableMenuHotkey = false;
        }

        ///<summary>
        /// Enables player/desktop menu hotkey.
        ///</summary>
        public void EnableMenuHotkey()
        {
            enableMenuHotkey = true;
        }

        ///<summary>
        /// Disables chat hotkey.
        ///</summary>
        public void DisableChatHotkey()
        {
            enableChatHotkey = false;
        }

        ///<summary>
        /// Enables chat hotkey.
        ///</summary>
        public void EnableChatHotkey()
        {
            enableChatHotkey = true;
        }

        ///<summary>
        /// Disables Clara hotkey.
        ///</summary>
        public void DisableClaraHotkey()
        {
            enableClaraHotkey = false;
        }

        ///<summary>
        /// Enables Clara hotkey.
        ///</summary>
        public void EnableClaraHotkey()
        {
            enableClaraHotkey = true;
        }

        ///<summary>
        /// Disables close popup hotkey.
        ///</summary>
        public void DisableClosePopupHotkey()
        {
            enableClosePopupHotkey = false;
        }

        ///<summary>
        /// Enables close popup hotkey.
        ///</summary>
        public void EnableClosePopupHotkey()
        {
            enableClosePopupHotkey = true;
        }

        ///<summary>
        /// Forces the current player view to the first person view type.
        ///</summary>
        public void EnableForcedFirstPerson()
        {
            if (PlayerViewChanger.Instance != null)
            {
                PlayerViewChanger.Instance.IsForcedFirstPersonView = true;
            }
            else
            {
                Debug.LogWarning("Cannot force first person view. No PlayerViewChanger found", this);
            }
        }

        ///<summary>
        /// Disables the forced first person view type.
        ///</summary>
        public void DisableForcedFirstPerson()
        {
            if (PlayerViewChanger.Instance != null)
            {
                PlayerViewChanger.Instance.IsForcedFirstPersonView = false;
            }
            else
            {
                Debug.LogWarning("Cannot disable forced first person view. No PlayerViewChanger found", this);
            }
        }

        ///<summary>
        /// Forces the player to the flight mode for the Desktop controller.
        ///</summary>
        public void EnableForcedFlight()
        {
            movementModeController.ForcedFlightMode = true;
        }

        ///<summary>
        /// Disables the forced flight mode.
        ///</summary>
        public void DisableForcedFlight()
        {
            movementModeController.ForcedFlightMode = false;
        }

        ///<summary>
        /// Disables the desktop controller flight mode.
        ///</summary>
        public void EnableForcedNoFlight()
        {
            movementModeController.ForcedNoFlightMode = true;
        }

        ///<summary>
        /// Enables the desktop controller flight mode.
        ///</summary>
        public void DisableForcedNoFlight()
        {
            movementModeController.ForcedNoFlightMode = false;
        }

        ///<summary>
        /// Switches the player view to 3DOF.
        ///</summary>
        /// <returns> returns early if XR is not in use</returns>
        public void SwitchTo3DOF()
        {
            Debug.Log("Switch to 3DOF");
            if (!XRSettings.isDeviceActive)
                return;

            // Find all the pose drivers in the XR Rig
            UnityEngine.SpatialTracking.TrackedPoseDriver[] drivers = FindObjectsByType<UnityEngine.SpatialTracking.TrackedPoseDriver>(FindObjectsSortMode.None);

            // Loop through each one and restrict the head pose driver to rotation only
            foreach (UnityEngine.SpatialTracking.TrackedPoseDriver driver in drivers)
            {
                if (driver.poseSource == UnityEngine.SpatialTracking.TrackedPoseDriver.TrackedPose.Center)
                {
                    driver.trackingType = UnityEngine.SpatialTracking.TrackedPoseDriver.TrackingType.RotationOnly;
                }
            }

            Vector3 prevPos = Camera.main.transform.localPosition;
            if(cameraLocalPosBefore3DOF == null)
                cameraLocalPosBefore3DOF = prevPos;

            Vector3 pos = new(prevPos.x, 1.7f, prevPos.z);
            Camera.main.transform.localPosition = pos;
        }

        ///<summary>
        /// Disables 3DOF in favor of 6DOF.
        ///</summary>
        public void SwitchTo6DOF()
        {
            Debug.Log("Switch to 6DOF");
            // Find all the pose drivers in the XR Rig
            UnityEngine.SpatialTracking.TrackedPoseDriver[] drivers = FindObjectsByType<UnityEngine.SpatialTracking.TrackedPoseDriver>(FindObjectsSortMode.None);

            // Loop through each one and restore rotation and position tracking on the head pose driver
            foreach (UnityEngine.SpatialTracking.TrackedPoseDriver driver in drivers)
            {
                if (driver.poseSource == UnityEngine.SpatialTracking.TrackedPoseDriver.TrackedPose.Center)
                {
                    driver.trackingType = UnityEngine.SpatialTracking.TrackedPoseDriver.TrackingType.RotationAndPosition;
                }
            }

            if(cameraLocalPosBefore3DOF != null)
            {
                Camera.main.transform.localPosition = cameraLocalPosBefore3DOF.Value;
                cameraLocalPosBefore3DOF = null;
            }
        }

        ///<summary>
        /// Switches the player view to monoscopic rendering.
        ///</summary>
        public void SwitchToMonoscopicRendering()
        {
            Camera.main.transform.localScale = new Vector3(0f, 1f, 1f);
        }

        ///<summary>
        /// Reverts the player view to stereoscopic rendering.
        ///</summary>
        public void SwitchToStereoscopicRendering()
        {
            Camera.main.transform.localScale = new Vector3(1f, 1f, 1f);
        }

        ///<summary>
        /// Switches the player view to 360 cursors.
        ///</summary>
        public void SwitchOn360Cursor()
        {
            if (!XRSettings.isDeviceActive)
                return;

            vrBeam.SetActive(false);
            vrCursor.SetActive(false);
            vrCursor360.SetActive(true);
        }

        ///<summary>
        /// Switches the player view to the normal cursors.
        ///</summary>
        public void SwitchOff360Cursor()
        {
            vrBeam.SetActive(true);
            vrCursor.SetActive(true);
            vrCursor360.SetActive(false);
        }

        /// <summary>
        /// Current player movement state.
        /// True if the player can move around, false if movement is disabled.
        /// </summary>
        public bool PlayerMovementEnabled
        {
            get
            {
                return movementModeController == null || movementModeController.MovementEnabled;
            }
        }

        ///<summary>
        /// Disables hotkeys and player movement.
        ///</summary>
        public void DisableHotkeysAndRig()
        {
            Debug.Log("Disable Hotkeys");
            enableHotkeys = false;
#if !UNITY_ANDROID
            if (!XRSettings.isDeviceActive)
            {
                if (movementModeController != null)
                {
                    movementModeController.EnableMovement(false);
                }
            }
#endif
        }

        ///<summary>
        /// Enables hotkeys and player movement.
        ///</summary>
        public void EnableHotkeysAndRig()
        {
            Debug.Log("Enable Hotkeys");
            enableHotkeys = true;

#if !UNITY_ANDROID
            if (!XRSettings.isDeviceActive)
            {
                Debug.Log("Enable CharacterController");

                if (movementModeController != null)
                {
                    movementModeController.EnableMovement(true);
                }
            }
#endif
        }

        ///<summary>
        /// Mutes the player by enabling the sync bool flag in the PlayerProperties.
        ///</summary>
        public void Mute()
        {
            if (PushToTalkController.PushToTalkEnabled)
            {
                Debug.Log("Cannot mute while Push-to-Talk is enabled");
                return;
            }

            if (muteBool != null && !muteBool.Value)
            {
                muteBool.ChangeValue(true);
                Debug.Log("Player muted");
            }
        }

        ///<summary>
        /// Unmutes the player by disabling the sync bool flag in the PlayerProperties.
        ///</summary>
        public void Unmute()
        {
            if (PushToTalkController.PushToTalkEnabled)
            {
                Debug.Log("Cannot unmute while Push-to-Talk is enabled");
                return;
            }

            if (muteBool != null && muteBool.Value)
            {
                muteBool.ChangeValue(false);
                Debug.Log("Player unmuted");
            }
        }

        ///<summary>
        /// Returns the player username which can be accessed through the LocalPlayer component, which handles Photon and player properties.
        ///</summary>
        public string GetPlayerName()
        {
            return FindObjectOfType<LocalPlayer>()?.LocalUserName ?? "";
        }

        /// <summary>
        /// Set a callback to determine if all the hotkeys should be triggered
        /// </summary>
        /// <param name="callback">If true the callback triggered the hotkeys should be ignored</param>
        public void SetHotkeysDisabledCallback(Func<bool> callback)
        {
            shouldDisableHotkeysCallback = callback;
        }
        #endregion HELPER FUNCTIONS

        #region HOTKEY FUNCTIONS
        ///<summary>
        /// Calls hotkey function assigned to each hotkey based on hotkey status (enabled/disabled).
        ///</summary>
        private void Update()
        {
            if (!enableHotkeys || (shouldDisableHotkeysCallback != null && shouldDisableHotkeysCallback.Invoke()))
            {
                return;
            }

            if (XRSettings.isDeviceActive && playerMenu != null && playerMenu.GetPlayerMenuDown && enableMenuHotkey)
            {
                ToggleMenu();
            }

            if (Input.GetKeyDown(menuHotkey) && enableMenuHotkey)
            {
                OnEscapeDown?.Invoke();
                ToggleMenu();
            }

            if (Input.GetKeyDown(muteHotkey) && enableMuteHotkey)
            {
                if (PushToTalkController.PushToTalkEnabled)
                {
                    PushToTalkController.StartTalking();
                }
                else
                {
                    muteBool.ChangeValue(!muteBool.Value);
                }
            }
            else if (Input.GetKeyUp(muteHotkey) && PushToTalkController.PushToTalkEnabled)
            {
                PushToTalkController.StopTalking();
            }

            if (Input.GetKeyDown(editHotkey) && enableEditHotkey)
            {
                GamemodeManager.Instance.ToggleEditMode();
            }
            
            if(Input.GetKeyDown(toggleFlightModeHotkey) && !RoomController.InStartroom && enableToggleFlightModeHotkey)
            {
                movementModeController.ToggleMovementMode();
            }

            if (Input.GetKeyDown(changePlayerViewHotkey) && enableChangePlayerViewHotkey)
            {
                OnChangePlayerViewHotkeyDown?.Invoke();
            }

            if (Input.GetKeyDown(deleteHotkey) && enableDeleteHotkey)
            {
                OnDeleteHotkeyDown?.Invoke();
            }

            if (Input.GetKeyDown(toggleHelpHotkey))
            {
                OnToggleHelpDown?.Invoke();
            }

            if (Input.GetKeyDown(toggleChatHotkey) && enableChatHotkey)
            {
                OnToggleChatDown?.Invoke();
            }

            if (Input.GetKeyDown(closePopupHotkey) && enableClosePopupHotkey)
            {
                OnClosePopup?.Invoke();
            }

            HandleClaraHotkey();
        }

        private void HandleClaraHotkey()
        {
            if (!enableClaraHotkey)
                return;

            // While flying, the Clara hotkey must not start a recording
            // and must stop any recording that is already running.
            if (movementModeController != null && movementModeController.CurrentMode == DesktopMovementModeController.MovementMode.Flight)
            {
                if (claraHotkeyPressed)
                {
                    if (claraRecordingStarted)
                        OnClaraRecordStop?.Invoke();
                    claraHotkeyPressed = false;
                    claraRecordingStarted = false;
                    claraKeyPressIntercepted = false;
                }
                return;
            }

            // Same for edit mode.
            if (Singleton<EditModeController>.Instance != null && Singleton<EditModeController>.Instance.canvas.activeInHierarchy)
            {
                if (claraHotkeyPressed)
                {
                    if (claraRecordingStarted)
                        OnClaraRecordStop?.Invoke();
                    claraHotkeyPressed = false;
                    claraRecordingStarted = false;
                    claraKeyPressIntercepted = false;
                }
                return;
            }

            if (Input.GetKeyDown(claraHotkey))
            {
                if (OnClaraKeyDownIntercepted != null && OnClaraKeyDownIntercepted())
                {
                    // Intercepted — don't enter the hold/record state machine
                    claraKeyPressIntercepted = true;
                    claraHotkeyPressed = false;
                    return;
                }

                claraKeyPressIntercepted = false;
                claraHotkeyPressed = true;
                claraHotkeyPressTime = Time.time;
                claraRecordingStarted = false;
                OnClaraKeyDown?.Invoke();
            }

            if (claraKeyPressIntercepted)
            {
                if (Input.GetKeyUp(claraHotkey))
                    claraKeyPressIntercepted = false;
                return;
            }

            // Hold threshold exceeded: start recording
            if (claraHotkeyPressed && !claraRecordingStarted && Time.time - claraHotkeyPressTime >= claraHoldThreshold)
            {
                claraRecordingStarted = true;
                OnClaraRecordStart?.Invoke();
            }

            if (Input.GetKeyUp(claraHotkey) && claraHotkeyPressed)
            {
                claraHotkeyPressed = false;
                if (claraRecordingStarted)
                    OnClaraRecordStop?.Invoke();
                else
                    OnClaraTapRelease?.Invoke();
                claraRecordingStarted = false;
            }
        }

        /// <summary>
        /// Raises the player view change event.
        /// </summary>
        public void ChangePlayerView()
        {
            OnChangePlayerViewHotkeyDown?.Invoke();
        }
        ///<summary>
        /// Assigns the displayed height controller. One of the 'first person based' view types.
        ///</summary>
        public void InitHeightController(HeightController hc)
        {
            heightController = hc;
        }

        ///<summary>
        /// Assigns the displayed player menu for XR. Exclusive to XR (XR uses menu hotkey instead of TAB).
        ///</summary>
        internal void InitPlayerMenu(PlayerMenu pm)
        {
            playerMenu = pm;
        }

        ///<summary>
        /// Toggles the player menu instead of the main menu if XR is used and the player is not in the Startroom.
        ///</summary>
        private void ToggleMenu()
        {
            if (!RoomController.InStartroom)
            {
                firstTimeUserHelpUI.Close();
                if (Singleton<EditModeController>.Instance.canvas.activeInHierarchy)
                {
                    Singleton<GamemodeManager>.Instance.ToggleEditMode();
                }
                if (MainMenu.gameObject.activeInHierarchy)
                {
                    MainMenu.CloseMenu();
                    return;
                }
                if (playerMenu != null)
                {
                    playerMenu.ToggleMenu();
                    return;
                }
            }
            // Allow the main menu to be opened in the Startroom as a special case
            else
            {
                if (MainMenu.gameObject.activeInHierarchy)
                {
                    MainMenu.CloseMenu();
                    return;
                }
                MainMenu.OpenMenu();
            }
        }

        /// <summary>
        /// Method that can be called by XR menu buttons to send the toggle main menu request to the HotkeyManager.
        /// </summary>
        public void OnButtonMenu()
        {
            ToggleMenu();
        }
        #endregion HOTKEY FUNCTIONS
    }
}
