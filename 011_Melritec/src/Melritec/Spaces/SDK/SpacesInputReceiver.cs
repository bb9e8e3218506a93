/*
 * Bridges content code to input, rig, hotkey, tracking, rendering and voice behaviour through
 * public delegates that another component assigns. Each public method forwards to its delegate and
 * logs any exception the delegate throws instead of passing it on. Where a value is needed, it
 * falls back to a default: Unity legacy input, null or "Player". In the emulator several paths
 * skip the delegates and act on the main camera or on TrackedPoseDriver components directly. The
 * only per-instance state is the camera position saved between SwitchTo3DOF and SwitchTo6DOF, and
 * Update polls Escape once per frame when input events are enabled.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SpatialTracking;
using UnityEngine.XR;
using Pritatec;

namespace Melritec.Spaces.SDK
{
    public class SpacesInputReceiver : MonoBehaviour
    {
        /// <summary>
        /// Receives the flags to disable; the parameterless DisablePlayerMovement passes
        /// MovementOptions.All (Basic | SnapTurn | BackStep, value 7).
        /// </summary>
        public Action<MovementOptions> DisablePlayerMovementDelegate { get; set; }

        public Action<MovementOptions> EnablePlayerMovementDelegate { get; set; }

        /// <summary>
        /// Axis sources read by GetInput_X and GetInput_Y; when unset or throwing, those getters
        /// fall back to the Horizontal and Vertical axes of Unity's legacy input. If several
        /// functions are combined into one delegate, only the last one's return value is used.
        /// </summary>
        public Func<float> Input_X;
        public Func<float> Input_Y;
        /// <summary>
        /// Read by GetInput_Escape only outside the emulator; in the emulator the Escape key is
        /// read directly and this delegate is ignored.
        /// </summary>
        public Func<bool> Input_Escape;
        public Action DisableHotkeysDelegate;
        public Action EnableHotkeysDelegate;

        /// <summary>
        /// Rig providers used only outside the emulator; in the emulator both getters return the
        /// main camera's parent instead.
        /// </summary>
        public Func<GameObject> XR_Rig;
        public Func<GameObject> Desktop_Rig;

        /// <summary>
        /// Each Enable/Disable pair below is forwarded as-is by its matching method; no enabled
        /// state is stored here, so repeated calls invoke the delegate each time.
        /// </summary>
        public Action DisableMenuHotkeyDelegate;
        public Action EnableMenuHotkeyDelegate;

        public Action DisablePlayerViewChangeHotkeyDelegate;
        public Action EnablePlayerViewChangeHotkeyDelegate;

        public Action DisableDeleteHotkeyDelegate;
        public Action EnableDeleteHotkeyDelegate;

        public Action DisableUpHotkeyDelegate;
        public Action EnableUpHotkeyDelegate;

        public Action DisableDownHotkeyDelegate;
        public Action EnableDownHotkeyDelegate;

        public Action DisableEditHotkeyDelegate;
        public Action EnableEditHotkeyDelegate;

        public Action DisableChatHotkeyDelegate;
        public Action EnableChatHotkeyDelegate;

        public Action EnableToggleFlightModeHotkeyDelegate;
        public Action DisableToggleFlightModeHotkeyDelegate;

        public Action EnableForcedFirstPersonDelegate;
        public Action DisableForcedFirstPersonDelegate;

        public Action EnableForcedFlightDelegate;
        public Action DisableForcedFlightDelegate;

        public Action EnableForcedNoFlightDelegate;
        public Action DisableForcedNoFlightDelegate;

        /// <summary>
        /// Invoked only outside the emulator, because the emulator path of SwitchTo3DOF and
        /// SwitchTo6DOF returns before reaching them.
        /// </summary>
        public Action SwitchTo3DOFDelegate;
        public Action SwitchTo6DOFDelegate;

        /// <summary>
        /// Unlike the 3DOF/6DOF delegates, these are also invoked in the emulator, right after the
        /// camera scale change.
        /// </summary>
        public Action SwitchToMonoscopicRenderingDelegate;
        public Action SwitchToStereoscopicRenderingDelegate;

        public Action SwitchOn360CursorDelegate;
        public Action SwitchOff360CursorDelegate;

        public Action DisableMuteHotkeyDelegate;
        public Action EnableMuteHotkeyDelegate;
        /// <summary>
        /// When unset or throwing, GetPlayerName returns "Player" instead.
        /// </summary>
        public Func<string> GetPlayerNameDelegate;
        public Action MuteDelegate;
        public Action UnmuteDelegate;

        /// <summary>
        /// Gates the per-frame Escape polling in Update; while false, this component never raises
        /// OnExitButtonPressed.
        /// </summary>
        [HideInInspector]
        public bool provideInputEvents;

        [HideInInspector]
        public UnityEvent OnExitButtonPressed;

        /// <summary>
        /// Camera local position saved by the first emulator SwitchTo3DOF call; null means no 3DOF
        /// switch is pending, and SwitchTo6DOF restores and then clears it.
        /// </summary>
        private Vector3? cameraLocalPosBefore3DOF;

        private void Update()
        {
            if (provideInputEvents)
            {
                // In the emulator and in the fallback, Escape is read with GetKeyDown, so holding
                // the key raises the event once, on the frame it goes down.
                if (GetInput_Escape())
                    OnExitButtonPressed.Invoke();
            }
        }

        /// <summary>
        /// Checks sources in order of precedence: an XRDesktopSwitcher instance wins; otherwise the
        /// emulator reports XRSettings.isDeviceActive; otherwise the XR rig counts as VR when it is
        /// active in the hierarchy.
        /// </summary>
        public bool IsVRModeActive()
        {
            if (XRDesktopSwitcher.Instance != null)
            {
                return XRDesktopSwitcher.Instance.IsVRActive;
            }
            else if (SpacesRuntimeData.IsEmulator())
            {
                return XRSettings.isDeviceActive;
            }
            else
            {
                var xrRig = GetXR_Rig();
                if (xrRig != null)
                {
                    return xrRig.activeInHierarchy;
                }
            }

            // Reached only outside the emulator when no switcher exists and GetXR_Rig returned
            // null, for example because the XR_Rig delegate is unset.
            Debug.LogWarning("Could not determine if VR mode is active.");
            return false;
        }

        #region Getter

        /// <summary>
        /// Returns null when the delegate is unset or any step throws; in the emulator a missing
        /// main camera, or a camera without a parent, throws inside the try, so the error is logged
        /// and null is returned.
        /// </summary>
        public GameObject GetXR_Rig()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                    return Camera.main.transform.parent.gameObject;

                if (this.XR_Rig != null)
                {
                    return this.XR_Rig.Invoke();
                }
                else
                {
                    Debug.LogWarning("XR_Rig delegate is null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while getting XR_Rig: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Follows the same fallback rules as GetXR_Rig, so in the emulator both getters return the
        /// same object.
        /// </summary>
        public GameObject GetDesktop_Rig()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                    return Camera.main.transform.parent.gameObject;

                if (this.Desktop_Rig != null)
                {
                    return this.Desktop_Rig.Invoke();
                }
                else
                {
                    Debug.LogWarning("Desktop_Rig delegate is null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while getting Desktop_Rig: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Both the unset-delegate and the exception path end at the legacy Horizontal axis, so the
        /// caller always gets a value; an unset delegate also logs a warning on every call, which
        /// means one warning per frame for a per-frame caller.
        /// </summary>
        public float GetInput_X()
        {
            try
            {
                if (this.Input_X != null)
                {
                    return this.Input_X.Invoke();
                }
                else
                {
                    Debug.LogWarning("Input_X delegate is null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while getting input X: {ex.Message}");
            }
            return Input.GetAxis("Horizontal");
        }

        /// <summary>
        /// Mirrors GetInput_X, using the Vertical axis as the fallback.
        /// </summary>
        public float GetInput_Y()
        {
            try
            {
                if (this.Input_Y != null)
                {
                    return this.Input_Y.Invoke();
                }
                else
                {
                    Debug.LogWarning("Input_Y delegate is null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while getting input Y: {ex.Message}");
            }
            return Input.GetAxis("Vertical");
        }

        /// <summary>
        /// In the emulator the delegate is never consulted; elsewhere an unset or throwing delegate
        /// falls back to the same Escape key check.
        /// </summary>
        public bool GetInput_Escape()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                    return Input.GetKeyDown(KeyCode.Escape);

                if (this.Input_Escape != null)
                {
                    return this.Input_Escape.Invoke();
                }
                else
                {
                    Debug.LogWarning("Input_Escape delegate is null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while getting input Escape: {ex.Message}");
            }
            return Input.GetKeyDown(KeyCode.Escape);
        }
        #endregion

        #region Hotkeys
        /// <summary>
        /// Every wrapper below follows this shape: a null-conditional invoke, so an unset delegate
        /// is a silent no-op, and any exception is logged with its message only. With a multicast
        /// delegate, a throwing handler stops the handlers after it from running.
        /// </summary>
        public void DisableHotkeys()
        {
            try
            {
                this.DisableHotkeysDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling hotkeys: {ex.Message}");
            }
        }

        public void EnableHotkeys()
        {
            try
            {
                this.EnableHotkeysDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling hotkeys: {ex.Message}");
            }
        }
        #endregion

        #region MovementHotkeys
        public void DisablePlayerMovement()
        {
            try
            {
                // Passes all three flags (value 7), so every movement kind is disabled at once.
                this.DisablePlayerMovementDelegate?.Invoke(MovementOptions.All);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling player movement: {ex.Message}");
            }
        }

        public void EnablePlayerMovement()
        {
            try
            {
                this.EnablePlayerMovementDelegate?.Invoke(MovementOptions.All);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling player movement: {ex.Message}");
            }
        }

        /// <summary>
        /// Options pass through unchanged, so a combination such as Basic | SnapTurn (value 3)
        /// reaches the delegate as one value.
        /// </summary>
        public void DisablePlayerMovement(MovementOptions options)
        {
            try
            {
                this.DisablePlayerMovementDelegate?.Invoke(options);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling player movement with options {options}: {ex.Message}");
            }
        }

        public void EnablePlayerMovement(MovementOptions options)
        {
            try
            {
                this.EnablePlayerMovementDelegate?.Invoke(options);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling player movement with options {options}: {ex.Message}");
            }
        }

        /// <summary>
        /// Bit flags, so values combine with |; None is 0 and All is 7.
        /// </summary>
        public enum MovementOptions
        {
            None = 0,
            Basic = 1 << 0,
            SnapTurn = 1 << 1,
            BackStep = 1 << 2,
            All = Basic | SnapTurn | BackStep
        }

        #endregion

        #region Hotkeys

        /// <summary>
        /// The menu, view-change, delete, up, down, edit, chat and flight-toggle hotkeys each have
        /// their own delegate pair; DisableHotkeys and EnableHotkeys do not call these wrappers.
        /// </summary>
        public void DisableMenuHotkey()
        {
            try
            {
                this.DisableMenuHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling menu hotkey: {ex.Message}");
            }
        }

        public void EnableMenuHotkey()
        {
            try
            {
                this.EnableMenuHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling menu hotkey: {ex.Message}");
            }
        }

        public void DisablePlayerViewChangeHotkey()
        {
            try
            {
                this.DisablePlayerViewChangeHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling player view change hotkey: {ex.Message}");
            }
        }

        public void EnablePlayerViewChangeHotkey()
        {
            try
            {
                this.EnablePlayerViewChangeHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling player view change hotkey: {ex.Message}");
            }
        }

        public void DisableDeleteHotkey()
        {
            try
            {
                this.DisableDeleteHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling delete hotkey: {ex.Message}");
            }
        }

        public void EnableDeleteHotkey()
        {
            try
            {
                this.EnableDeleteHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling delete hotkey: {ex.Message}");
            }
        }

        public void DisableUpHotkey()
        {
            try
            {
                this.DisableUpHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling up hotkey: {ex.Message}");
            }
        }

        public void EnableUpHotkey()
        {
            try
            {
                this.EnableUpHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling up hotkey: {ex.Message}");
            }
        }

        public void DisableDownHotkey()
        {
            try
            {
                this.DisableDownHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling down hotkey: {ex.Message}");
            }
        }

        public void EnableDownHotkey()
        {
            try
            {
                this.EnableDownHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling down hotkey: {ex.Message}");
            }
        }

        public void DisableEditHotkey()
        {
            try
            {
                this.DisableEditHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling edit hotkey: {ex.Message}");
            }
        }

        public void EnableEditHotkey()
        {
            try
            {
                this.EnableEditHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling edit hotkey: {ex.Message}");
            }
        }

        public void DisableChatHotkey()
        {
            try
            {
                this.DisableChatHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling chat hotkey: {ex.Message}");
            }
        }

        public void EnableChatHotkey()
        {
            try
            {
                this.EnableChatHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling chat hotkey: {ex.Message}");
            }
        }

        public void EnableToggleFlightModeHotkey()
        {
            try
            {
                this.EnableToggleFlightModeHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling toggle flight mode hotkey: {ex.Message}");
            }
        }

        public void DisableToggleFlightModeHotkey()
        {
            try
            {
                this.DisableToggleFlightModeHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling toggle flight mode hotkey: {ex.Message}");
            }
        }

        #endregion

        #region ForcedHotkeys

        /// <summary>
        /// The forced-mode wrappers have no emulator branch, so without a delegate they do nothing.
        /// </summary>
        public void EnableForcedFirstPerson()
        {
            try
            {
                this.EnableForcedFirstPersonDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling forced first person: {ex.Message}");
            }
        }

        public void DisableForcedFirstPerson()
        {
            try
            {
                this.DisableForcedFirstPersonDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling forced first person: {ex.Message}");
            }
        }

        public void EnableForcedFlight()
        {
            try
            {
                this.EnableForcedFlightDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling forced flight: {ex.Message}");
            }
        }

        public void DisableForcedFlight()
        {
            try
            {
                this.DisableForcedFlightDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling forced flight: {ex.Message}");
            }
        }

        public void EnableForcedNoFlight()
        {
            try
            {
                this.EnableForcedNoFlightDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling forced no flight: {ex.Message}");
            }
        }

        public void DisableForcedNoFlight()
        {
            try
            {
                this.DisableForcedNoFlightDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling forced no flight: {ex.Message}");
            }
        }

        #endregion

        #region Device

        public void SwitchTo3DOF()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                {
                    Debug.Log("Switch to 3DOF");

                    // Only drivers posed from the Center source are switched to rotation-only;
                    // drivers for other pose sources keep their tracking type.
                    foreach (TrackedPoseDriver trackedPoseDriver in FindObjectsByType<TrackedPoseDriver>(FindObjectsSortMode.None))
                    {
                        if (trackedPoseDriver.poseSource == TrackedPoseDriver.TrackedPose.Center)
                        {
                            trackedPoseDriver.trackingType = TrackedPoseDriver.TrackingType.RotationOnly;
                        }
                    }

                    Vector3 cameraLocalPos = Camera.main.transform.localPosition;
                    
                    // Saved only once, so a second 3DOF call does not overwrite it with the forced
                    // height. Example: a camera at (0.2, 1.5, -0.1) is saved and moved to (0.2,
                    // 1.7, -0.1); a repeat call keeps (0.2, 1.5, -0.1) as the value SwitchTo6DOF
                    // will restore.
                    if (!cameraLocalPosBefore3DOF.HasValue)
                        cameraLocalPosBefore3DOF = cameraLocalPos;

                    // Keeps the x and z position and forces the local height to 1.7.
                    Vector3 cameraLocalPosTo3Dof = new Vector3(cameraLocalPos.x, 1.7f, cameraLocalPos.z);

                    Camera.main.transform.localPosition = cameraLocalPosTo3Dof;

                    // Returning here means the delegate is not also invoked in the emulator.
                    return;
                }

                this.SwitchTo3DOFDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while switching to 3DOF: {ex.Message}");
            }
        }

        public void SwitchTo6DOF()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                {
                    Debug.Log("Switch to 6DOF");

                    // Reverses SwitchTo3DOF on the same set of Center-pose drivers.
                    foreach (TrackedPoseDriver trackedPoseDriver in FindObjectsByType<TrackedPoseDriver>(FindObjectsSortMode.None))
                    {
                        if (trackedPoseDriver.poseSource == TrackedPoseDriver.TrackedPose.Center)
                        {
                            trackedPoseDriver.trackingType = TrackedPoseDriver.TrackingType.RotationAndPosition;
                        }
                    }

                    // Without a prior 3DOF switch nothing is saved, so the camera stays where it
                    // is.
                    if (cameraLocalPosBefore3DOF.HasValue)
                    {
                        Camera.main.transform.localPosition = cameraLocalPosBefore3DOF.Value;
                        // Cleared so that the next SwitchTo3DOF saves a fresh position.
                        cameraLocalPosBefore3DOF = null;
                    }

                    return;
                }

                this.SwitchTo6DOFDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while switching to 6DOF: {ex.Message}");
            }
        }

        #endregion

        #region Rendering

        public void SwitchToMonoscopicRendering()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                {
                    // Sets the camera's x scale to 0; there is no early return, so the delegate
                    // still runs afterwards.
                    Camera.main.transform.localScale = new Vector3(0, 1, 1);
                }
                this.SwitchToMonoscopicRenderingDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while switching to monoscopic rendering: {ex.Message}");
            }
        }

        public void SwitchToStereoscopicRendering()
        {
            try
            {
                if (SpacesRuntimeData.IsEmulator())
                {
                    // Sets unit scale on all axes, whatever scale the camera had before the
                    // monoscopic switch.
                    Camera.main.transform.localScale = new Vector3(1, 1, 1);
                }
                this.SwitchToStereoscopicRenderingDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while switching to stereoscopic rendering: {ex.Message}");
            }
        }

        #endregion

        #region 360Cursor

        /// <summary>
        /// No emulator branch; an unset delegate makes this a no-op.
        /// </summary>
        public void SwitchOn360Cursor()
        {
            try
            {
                this.SwitchOn360CursorDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while switching on 360 cursor: {ex.Message}");
            }
        }

        public void SwitchOff360Cursor()
        {
            try
            {
                this.SwitchOff360CursorDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while switching off 360 cursor: {ex.Message}");
            }
        }

        #endregion

        #region Mute

        public void DisableMuteHotkey()
        {
            try
            {
                this.DisableMuteHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while disabling mute hotkey: {ex.Message}");
            }
        }

        public void EnableMuteHotkey()
        {
            try
            {
                this.EnableMuteHotkeyDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while enabling mute hotkey: {ex.Message}");
            }
        }

        /// <summary>
        /// The fallback "Player" covers both an unset delegate and one that throws; a delegate that
        /// returns null passes null through.
        /// </summary>
        public string GetPlayerName()
        {
            try
            {
                if (this.GetPlayerNameDelegate != null)
                {
                    return this.GetPlayerNameDelegate.Invoke();
                }
                else
                {
                    Debug.LogWarning("GetPlayerName delegate is null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while getting player name: {ex.Message}");
            }
            return "Player";
        }

        /// <summary>
        /// Mute and Unmute keep no muted flag here, so the state cannot be queried through this
        /// component.
        /// </summary>
        public void Mute()
        {
            try
            {
                this.MuteDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while muting: {ex.Message}");
            }
        }

        public void Unmute()
        {
            try
            {
                this.UnmuteDelegate?.Invoke();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error while unmuting: {ex.Message}");
            }
        }

        #endregion
    }
}
