using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Bridges the HotkeyManager with Clara UI components.
    /// </summary>
    public class ClaraHotkeyHandler : MonoBehaviour
    {
        [SerializeField]
        [Header("References")]
        private ClaraChatManager chatManager;

        [SerializeField]
        private ClaraSTTService sttService;

        // Interface allows either ClaraAvatarController or ClaraVisibilityController
        private IAvatarVisibilityController visibilityController;
        /// <summary>
        /// Set on key down and cleared on tap release and on record start.
        /// </summary>
        private bool chatWasOpenBeforeKeyDown; // Track chat state to suppress recording when closed
        private bool menuHotkeyDisabledByChat; // Track whether we disabled menu hotkey due to chat open

        private void Awake()
        {
            FindReferences();
        }

        private void Start()
        {
            SubscribeToHotkeyEvents();
            SubscribeToChatManagerEvents();
        }

        private void OnDestroy()
        {
            UnsubscribeFromHotkeyEvents();
            UnsubscribeFromChatManagerEvents();
            
            // Ensure menu hotkey is re-enabled if it was disabled due to chat being open
            if (menuHotkeyDisabledByChat && HotkeyManager.Instance != null)
            {
                HotkeyManager.Instance.EnableMenuHotkey();
                menuHotkeyDisabledByChat = false;
            }
        }

        private void Update()
        {
            // Block the record button while the hotkey is held
            if (sttService != null && HotkeyManager.Instance != null)
            {
                bool hotkeyHeld = HotkeyManager.Instance.IsClaraHotkeyHeld;
                sttService.SetRecordButtonInteractable(!hotkeyHeld);
            }

            // Close the chat with Escape
            if (chatManager != null && chatManager.IsChatOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                chatManager.CloseChat();
            }
        }

        /// <summary>
        /// Find required Clara references.
        /// </summary>
        private void FindReferences()
        {
            // Find ChatUI if not assigned
            if (chatManager == null)
            {
                chatManager = FindObjectOfType<ClaraChatManager>();
            }

            // Find STT service if not assigned
            if (sttService == null)
            {
                sttService = FindObjectOfType<ClaraSTTService>();
            }

            // Find visibility controller via interface
            if (visibilityController == null)
            {
                // Only ClaraVisibilityController is searched for; when none exists,
                // visibilityController stays null and the avatar is treated as not hidden.
                var controller = FindObjectOfType<Clara.Avatar.ClaraVisibilityController>();
                if (controller != null)
                {
                    visibilityController = controller;
                }
            }
        }

        /// <summary>
        /// Subscribe to HotkeyManager events.
        /// </summary>
        private void SubscribeToHotkeyEvents()
        {
            // Subscribes only if HotkeyManager already exists by Start; a manager created later
            // will not raise events to this handler.
            if (HotkeyManager.Instance != null)
            {
                // Assignment rather than +=, so this handler replaces any other interceptor;
                // unsubscribe likewise clears it to null.
                HotkeyManager.Instance.OnClaraKeyDownIntercepted = HandleClaraKeyDownIntercepted;
                HotkeyManager.Instance.OnClaraKeyDown += HandleClaraKeyDown;
                HotkeyManager.Instance.OnClaraTapRelease += HandleClaraTapRelease;
                HotkeyManager.Instance.OnClaraRecordStart += HandleClaraRecordStart;
                HotkeyManager.Instance.OnClaraRecordStop += HandleClaraRecordStop;
            }
        }

        /// <summary>
        /// Unsubscribe from HotkeyManager events.
        /// </summary>
        private void UnsubscribeFromHotkeyEvents()
        {
            if (HotkeyManager.Instance != null)
            {
                HotkeyManager.Instance.OnClaraKeyDownIntercepted = null;
                HotkeyManager.Instance.OnClaraKeyDown -= HandleClaraKeyDown;
                HotkeyManager.Instance.OnClaraTapRelease -= HandleClaraTapRelease;
                HotkeyManager.Instance.OnClaraRecordStart -= HandleClaraRecordStart;
                HotkeyManager.Instance.OnClaraRecordStop -= HandleClaraRecordStop;
            }
        }

        /// <summary>
        /// Subscribe to chat manager events for runtime menu hotkey gating.
        /// </summary>
        private void SubscribeToChatManagerEvents()
        {
            if (chatManager == null)
                return;

            chatManager.OnChatOpened += HandleChatOpenedForMenuGate;
            chatManager.OnChatClosed += HandleChatClosedForMenuGate;
        }

        /// <summary>
        /// Unsubscribe from chat manager events.
        /// </summary>
        private void UnsubscribeFromChatManagerEvents()
        {
            if (chatManager == null)
                return;

            chatManager.OnChatOpened -= HandleChatOpenedForMenuGate;
            chatManager.OnChatClosed -= HandleChatClosedForMenuGate;
        }

        /// <summary>
        /// Disable menu hotkey at chat-open runtime transition.
        /// </summary>
        private void HandleChatOpenedForMenuGate()
        {
            if (HotkeyManager.Instance == null)
                return;

            HotkeyManager.Instance.DisableMenuHotkey();
            menuHotkeyDisabledByChat = true;
        }

        /// <summary>
        /// Re-enable menu hotkey at chat-close runtime transition.
        /// </summary>
        private void HandleChatClosedForMenuGate()
        {
            // Re-enables only what this handler disabled, so a menu hotkey disabled elsewhere is
            // not turned back on.
            if (!menuHotkeyDisabledByChat)
                return;

            if (HotkeyManager.Instance != null)
            {
                HotkeyManager.Instance.EnableMenuHotkey();
            }

            menuHotkeyDisabledByChat = false;
        }

        /// <summary>
        /// Handle Clara hotkey press - check FIRST if should intercept before HotkeyManager starts timer.
        /// This prevents the interrupt hotkey from being absorbed by the long-press detection.
        /// </summary>
        /// <returns>True if event should be interrupted (recording active), false otherwise</returns>
        private bool HandleClaraKeyDownIntercepted()
        {
            // Gate: Skip if Clara is disabled
            if (Clara.Context.ClaraFeatureGate.Instance != null && !Clara.Context.ClaraFeatureGate.Instance.IsClaraEnabled)
            {
                return false;
            }

            if (sttService == null)
                return false;

            // If recording is active, initiated by UI button (not hotkey), and button was clicked to stop
            // then stop the recording and interrupt the event
            if (sttService.IsRecording && !sttService.IsHotkeyControlled)
            {
                Debug.Log("[ClaraHotkeyHandler] Hotkey pressed while UI-initiated recording active - stopping recording");
                sttService.StopRecording();
                return true; // Interrupt the event
            }

            return false; // Allow normal event processing
        }

        /// <summary>
        /// Handle Clara hotkey press - capture chat state before any handling.
        /// </summary>
        private void HandleClaraKeyDown()
        {
            // Gate: Skip if Clara is disabled
            if (Clara.Context.ClaraFeatureGate.Instance != null && !Clara.Context.ClaraFeatureGate.Instance.IsClaraEnabled)
            {
                return;
            }

            if (chatManager == null)
                return;

            // Capture chat state BEFORE any UI interaction can change it
            chatWasOpenBeforeKeyDown = chatManager.IsChatOpen;
        }

        /// <summary>
        /// Handle Clara hotkey tap release - toggle chat visibility.
        /// </summary>
        private void HandleClaraTapRelease()
        {
            // Gate: Skip if Clara is disabled
            if (Clara.Context.ClaraFeatureGate.Instance != null && !Clara.Context.ClaraFeatureGate.Instance.IsClaraEnabled)
            {
                return;
            }

            if (chatManager != null)
            {
                Debug.Log($"[ClaraHotkeyHandler] Clara hotkey tap release - toggling chat");
                // A tap only toggles the chat; recording is started by the hold path.
                chatManager.ToggleChat();
            }
            // Reset the captured state
            chatWasOpenBeforeKeyDown = false;
        }

        /// <summary>
        /// Handle Clara hotkey hold start - start hotkey-controlled recording.
        /// Recording behavior depends on chat state:
        /// - Chat open: recording allowed
        /// - Avatar hidden and not in stationary zone: recording allowed
        /// - Otherwise: silent start without recording
        /// </summary>
        private void HandleClaraRecordStart()
        {
            // Gate: Skip if Clara is disabled
            if (Clara.Context.ClaraFeatureGate.Instance != null && !Clara.Context.ClaraFeatureGate.Instance.IsClaraEnabled)
            {
                return;
            }

            chatWasOpenBeforeKeyDown = false; // Reset for next interaction

            if (sttService == null)
                return;

            // The avatar counts as hidden when a visibility controller exists and its manual
            // override is off.
            bool avatarHidden = visibilityController != null
                && !visibilityController.ManualOverrideEnabled;
            bool inStationaryZone = Clara.Context.StationaryClaraManager.Instance != null
                && Clara.Context.StationaryClaraManager.Instance.IsInStationaryZone;

            // If chat is already open, allow hotkey recording (normal path)
            if (chatManager != null && chatManager.IsChatOpen)
            {
                sttService.StartHotkeyRecording();
            }
            // If avatar is hidden (auto-hidden) and NOT in stationary zone, start recording
            else if (avatarHidden && !inStationaryZone)
            {
                sttService.StartHotkeyRecording();
            }
            // Otherwise start silently without recording
            else
            {
                sttService.StartHotkeyRecordingSilent();
            }
        }

        /// <summary>
        /// Handle Clara hotkey hold end - stop hotkey-controlled recording.
        /// </summary>
        private void HandleClaraRecordStop()
        {
            // Gate: Skip if Clara is disabled
            if (Clara.Context.ClaraFeatureGate.Instance != null && !Clara.Context.ClaraFeatureGate.Instance.IsClaraEnabled)
            {
                return;
            }

            if (sttService != null)
            {
                sttService.StopHotkeyRecording();
            }
        }
    }
}
