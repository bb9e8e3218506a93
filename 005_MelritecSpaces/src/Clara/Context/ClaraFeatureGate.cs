using System;
using UnityEngine;
using Melritec.Spaces.Customization;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Central gate controller for the Clara feature.
    /// Evaluates whether Clara should be enabled based on:
    /// 1. Global customization flag (enableClara)
    /// 2. Per-workspace content detection (scene scan for Clara components)
    /// 3. Login screen state
    /// </summary>
    [DefaultExecutionOrder(-10)]
    public class ClaraFeatureGate : MonoBehaviour
    {
        [SerializeField, Header("Debug")]
        private bool debugMode = false;

        // --- Customization flag ---
        private bool customizationAllowsClara = true;

        // --- Workspace scene detection ---
        private bool isWorkspaceOverrideActive = false; // Clara detected in workspace scene

        // --- Login screen guard ---
        private bool isLoginScreenActive = false;

        // --- State tracking ---
        private bool lastEnabledState = false;

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static ClaraFeatureGate Instance { get; private set; }

        /// <summary>
        /// Whether Clara is currently enabled. Consumers should query this.
        /// </summary>
        public bool IsClaraEnabled
        {
            // The login screen overrides both other sources; otherwise either the global flag or
            // detected workspace content is enough.
            get
            {
                if (isLoginScreenActive)
                    return false;
                return customizationAllowsClara || isWorkspaceOverrideActive;
            }
        }

        /// <summary>
        /// Event fired when Clara's enabled state changes.
        /// </summary>
        public event Action<bool> OnClaraEnabledChanged;

        /// <summary>
        /// Awake - set up singleton, load the customization flag and inject the guest/zone checks.
        /// </summary>
        private void Awake()
        {
            // A duplicate disables itself and returns before loading the flag and injecting the
            // guest checks, so it runs neither OnEnable nor Start and never pushes state.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ClaraFeatureGate] Multiple instances detected.", this);
                enabled = false;
                return;
            }
            Instance = this;

            // Load customization flag
            var customLoader = Singleton<CustomizationLoader>.Instance;
            if (customLoader != null && customLoader.customizationSetting != null)
            {
                // Without a loader or setting the flag keeps its default of true.
                customizationAllowsClara = customLoader.customizationSetting.enableClara;
            }

            // Inject guest check so parsers/actions can call ClaraGuestGate.IsBlocked()
            // without importing Melritec.Spaces directly.
            ClaraGuestGate.IsLocalUserGuest = () => LocalPlayer.IsGuest;
            // Evaluated on each call, so a manager created or destroyed later is still seen.
            ClaraGuestGate.IsLocalUserInStationaryZone = () =>
                StationaryClaraManager.Instance != null && StationaryClaraManager.Instance.IsInStationaryZone;

            // Seeds the change detector so the first UpdateEnabledState fires only on a real
            // change.
            lastEnabledState = IsClaraEnabled;

            Log($"Initialized — customizationAllowsClara={customizationAllowsClara}, IsClaraEnabled={IsClaraEnabled}");
        }

        private void OnEnable()
        {
            // Subscribing fails silently while RoomController.instance is null; Start tries again.
            SubscribeToRoomController();
        }

        private void Start()
        {
            // OnEnable may not re-fire if the component was already enabled when
            // the scene loaded — subscribe again as a safety net.
            SubscribeToRoomController();

            // Initial state push - deferred to Start() so child components
            // have completed their Awake/OnEnable before we notify them.
            PushStateToComponents(IsClaraEnabled);
        }

        private void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            // Unsubscribe from RoomController
            if (RoomController.instance != null)
            {
                RoomController.instance.OnSceneLoaded -= OnWorkspaceSceneLoaded;
                RoomController.instance.OnRoomLeft -= OnRoomLeft;
            }
        }

        /// <summary>
        /// Subscribes to the RoomController scene-loaded and room-left events.
        /// </summary>
        private void SubscribeToRoomController()
        {
            if (RoomController.instance != null)
            {
                // Removing before adding keeps the handler from being attached twice when both
                // OnEnable and Start succeed.
                RoomController.instance.OnSceneLoaded -= OnWorkspaceSceneLoaded;
                RoomController.instance.OnSceneLoaded += OnWorkspaceSceneLoaded;
                RoomController.instance.OnRoomLeft -= OnRoomLeft;
                RoomController.instance.OnRoomLeft += OnRoomLeft;
                Log("Subscribed to RoomController events");
            }
            else
            {
                Log("RoomController.instance is null — will retry");
            }
        }

        /// <summary>
        /// Fires when a workspace scene is loaded.
        /// Runs content detection on the workspace scene.
        /// </summary>
        private void OnWorkspaceSceneLoaded()
        {
            // If customization already allows Clara globally, skip detection
            // (detection can only enable, never disable)
            if (customizationAllowsClara)
            {
                Log("Clara globally enabled — skipping content scan");
                return;
            }

            // Scan the newly loaded scene for Clara content
            bool hasClaraContent = DetectClaraContent();
            Log($"Workspace scene loaded — Clara content detected: {hasClaraContent}");

            // No content never clears an earlier override; only OnRoomLeft does.
            if (hasClaraContent)
            {
                isWorkspaceOverrideActive = true;
                UpdateEnabledState();
            }
        }

        /// <summary>
        /// Fires when the user leaves the workspace (OnRoomLeft from RoomController).
        /// Clears the workspace override so Clara state resets.
        /// </summary>
        private void OnRoomLeft()
        {
            if (!isWorkspaceOverrideActive)
                return;

            Log("Room left — clearing workspace override");
            isWorkspaceOverrideActive = false;
            UpdateEnabledState();
        }

        #region Login Screen Detection

        /// <summary>
        /// Call this when the login screen becomes active/inactive.
        /// While the login screen is active, Clara is always disabled.
        /// </summary>
        public void SetLoginScreenActive(bool active)
        {
            if (isLoginScreenActive == active)
                return;

            isLoginScreenActive = active;
            Log($"Login screen active: {active}");
            UpdateEnabledState();
        }

        #endregion

        // ====================================================================
        // Content Detection
        // ====================================================================

        /// <summary>
        /// Scans the currently loaded scene for any Clara-related components.
        /// Returns true if any Clara content is found.
        /// </summary>
        private bool DetectClaraContent()
        {
            // Check for StationaryClaraZone
            var stationaryZones = UnityEngine.Object.FindObjectsOfType<StationaryClaraZone>();
            if (stationaryZones.Length > 0)
            {
                Log($"Detected StationaryClaraZone");
                return true;
            }

            // Check for ClaraContextProvider (interactable objects)
            var contextProviders = UnityEngine.Object.FindObjectsOfType<ClaraContextProvider>();
            if (contextProviders.Length > 0)
            {
                Log($"Detected ClaraContextProvider");
                return true;
            }

            // Check for ClaraWorkspaceContextHolder
            var workspaceHolder = UnityEngine.Object.FindObjectOfType<ClaraWorkspaceContextHolder>();
            if (workspaceHolder != null)
            {
                Log($"Detected ClaraWorkspaceContextHolder");
                return true;
            }

            // Check for ClaraSpeechClipContext PlayMaker action
            bool hasClaraSpeech = DetectClaraSpeechClipContextAction();
            if (hasClaraSpeech)
            {
                Log($"Detected ClaraSpeechClipContext PlayMaker action");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans all PlayMaker FSMs and their states for the ClaraSpeechClipContext action.
        /// </summary>
        private bool DetectClaraSpeechClipContextAction()
        {
            // Find all PlayMaker FSMs in the scene
            var fsmComponents = UnityEngine.Object.FindObjectsOfType<PlayMakerFSM>();

            foreach (var fsm in fsmComponents)
            {
                // Iterate through all states and their actions
                if (fsm.FsmStates != null)
                {
                    foreach (var state in fsm.FsmStates)
                    {
                        if (state.Actions != null)
                        {
                            foreach (var action in state.Actions)
                            {
                                if (action == null)
                                    continue;

                                // Check if this is a ClaraSpeechClipContext action
                                var actionType = action.GetType();
                                // Matched by type name only, so a type of that name in any
                                // namespace counts.
                                if (actionType.Name == "ClaraSpeechClipContext")
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        // ====================================================================
        // State Management
        // ====================================================================

        /// <summary>
        /// Recompute IsClaraEnabled and fire changed event + push to components if state changed.
        /// </summary>
        private void UpdateEnabledState()
        {
            bool currentState = IsClaraEnabled;
            // Skipping unchanged states keeps OnClaraEnabledChanged and the component push from
            // firing repeatedly.
            if (currentState == lastEnabledState)
                return;

            lastEnabledState = currentState;
            Log($"Clara enabled state changed to: {currentState}");

            // Fire event for subscribers
            OnClaraEnabledChanged?.Invoke(currentState);

            // Push to components
            PushStateToComponents(currentState);
        }

        /// <summary>
        /// Push enabled state to all Clara-related components in the scene.
        /// Called on start and on state change.
        /// </summary>
        private void PushStateToComponents(bool enabled)
        {
            Log($"Pushing state to components: enabled={enabled}");

            // Update ClaraChatUI
            var chatUI = UnityEngine.Object.FindObjectOfType<ClaraChatUI>();
            if (chatUI != null)
            {
                chatUI.SetClaraFeatureEnabled(enabled);
            }

            // Update PlayerMenu Clara tab
            var playerMenu = PlayerMenu.Instance;
            if (playerMenu != null)
            {
                playerMenu.SetClaraTabEnabled(enabled);
            }

            // Update ClaraVisibilityController (may be inactive — include inactive objects)
            var visibilityController = UnityEngine.Object.FindObjectOfType<Melritec.Spaces.Clara.Avatar.ClaraVisibilityController>(true);
            if (visibilityController != null)
            {
                visibilityController.SetClaraFeatureEnabled(enabled);
            }

            // Update HotkeyManager Clara hotkey
            var hotkeyManager = Singleton<HotkeyManager>.Instance;
            if (hotkeyManager != null)
            {
                if (enabled)
                {
                    hotkeyManager.EnableClaraHotkey();
                }
                else
                {
                    hotkeyManager.DisableClaraHotkey();
                }
            }
        }

        /// <summary>
        /// Logs a message if debug mode is enabled.
        /// </summary>
        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraFeatureGate] {message}");
            }
        }
    }
}
