/*
 * Switches the local player between normal play and the runtime scene editor whenever the game
 * mode changes. Start resolves the editor service, subscribes to mode changes and active-scene
 * switches, then forces play state and moves the editor camera to the player camera.
 * GamemodeChanged routes Edit and Default into ToggleEditMode, which flips hotkeys, editor UI
 * objects, avatar visibility and which of the two cameras is active, and clears the editor
 * selection. isRTECamSet limits the snap of the editor view to the player to the first toggle
 * after each active-scene change, because ResetRTECam clears it.
 */
using Battlehub.RTCommon;
using Melritec.Spaces.PlayerMovement;
using Melritec.Spaces.SDK;
using Melritec.Spaces.Utils;
using Spaces.Common;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces
{
    public class EditModeController : Singleton<EditModeController>
    {
        public GameObject canvas;
        [SerializeField] private GameObject transformHandles;
        [SerializeField] private GameObject _RTH_URP;
        [SerializeField, Space] private PlayerMenu playerMenu;
        [SerializeField] private Camera playerCamera;
        [SerializeField] private SpacesDesktopPlayerController _FPController;
        
        private IRTE runtimeEditor;
        private RTEBase _RTEWindow;
        private RTECamera _RTECamera;
        private bool isRTECamSet;
        
        private void Start()
        {
            runtimeEditor = Battlehub.RTCommon.IOC.Resolve<IRTE>();
            // Hotkeys are suppressed while an editor input field has focus, so typing in the
            // editor does not trigger player actions.
            HotkeyManager.Instance.SetHotkeysDisabledCallback(() => runtimeEditor.IsInputFieldFocused);
            GamemodeManager.Instance.OnGamemodeChanged += GamemodeChanged;
            SceneManager.activeSceneChanged += ResetRTECam;

            // ToggleEditMode is what assigns _RTECamera, so this call must come before the lines
            // below that dereference it.
            ToggleEditMode(false);
            _RTECamera.transform.position = playerCamera.transform.position;
            // Tagging it MainCamera makes Camera.main resolve to the editor camera.
            _RTECamera.tag = "MainCamera";
            _RTECamera.Camera.nearClipPlane = .2f;
        }
        
        private void OnDestroy()
        {
            GamemodeManager.Instance.OnGamemodeChanged -= GamemodeChanged;
            SceneManager.activeSceneChanged -= ResetRTECam;
        }
        
        
        private void GamemodeChanged(GamemodeManager.Gamemode mode)
        {
            playerMenu.Close();
            
            // Draw matches neither branch, so in that mode only the player menu is closed.
            if (mode is GamemodeManager.Gamemode.Edit)
            {
                ToggleEditMode(true);
            }
            if (mode is GamemodeManager.Gamemode.Default) ToggleEditMode(false);
        }

        private void ToggleEditMode(bool state)
        {
            if (state)
            {
                HotkeyManager.Instance.DisablePlayerMovement(SpacesInputReceiver.MovementOptions.Basic);
                HotkeyManager.Instance.DisableToggleFlightModeHotkey();
            }
            else
            {
                HotkeyManager.Instance.EnablePlayerMovement(SpacesInputReceiver.MovementOptions.Basic);
                HotkeyManager.Instance.EnableToggleFlightModeHotkey();
            }
            
            // Mouse look is always the inverse of the editor state.
            HotkeyManager.Instance.EnablePlayerMouseLook(!state);
            canvas.SetActive(state);
            transformHandles.SetActive(state);
            _RTH_URP.SetActive(state);
            if (SpacesPlayer.LocalPlayer != null)
            {
                SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM.RPM_AvatarManager>()?.ShowAvatar(state);
            }

            if (!_RTEWindow)
            {
                // Found once, including inactive objects, because the window itself is deactivated
                // whenever edit mode is off.
                _RTEWindow = FindObjectOfType<RTEBase>(true);
            }
            _RTEWindow.gameObject.SetActive(state);
            // Unlike the window, the editor camera is looked up again on every toggle.
            _RTECamera = FindObjectOfType<RTECamera>(true);
            
            if (!isRTECamSet)
            {
                SetRTECamToPlayer();
                isRTECamSet = true;
            }
            _RTECamera.gameObject.SetActive(state);
            playerCamera.gameObject.SetActive(!state);
            // The selection is emptied both on entering and on leaving edit mode.
            runtimeEditor.Selection.objects = new GameObject[] { };
        }

        /// <summary>
        /// Both scene arguments are ignored; any active-scene change re-arms the one-time camera
        /// snap.
        /// </summary>
        private void ResetRTECam(Scene arg0, Scene arg1)
        {
            isRTECamSet = false;
        }

        /// <summary>
        /// Puts the editor scene view one unit above the player camera, e.g. a player camera at (3,
        /// 1.6, 5) gives (3, 2.6, 5); nothing happens when no RuntimeSceneComponent exists.
        /// </summary>
        public void SetRTECamToPlayer()
        {
            var runtime_SceneComponent = FindObjectOfType<Battlehub.RTHandles.RuntimeSceneComponent>();

            if (runtime_SceneComponent != null)
            {
                runtime_SceneComponent.CameraPosition = new Vector3(playerCamera.transform.position.x, playerCamera.transform.position.y + 1f, playerCamera.transform.position.z);
            }
        }
    }
}
