#if CLARA_SDK

using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Clara.TTS;

namespace Melritec.Spaces
{
    /// <summary>
    /// VR-optimized Clara chat panel with enable/disable toggle.
    ///
    /// Unlike ClaraChatPanel (desktop), this panel:
    /// - Shows/hides instead of destroying/recreating
    /// - Has a large messages area for extended conversations
    /// - Works with ClaraVisibilityController's manual toggle
    /// - Is always in the scene hierarchy (disabled when not in use)
    /// </summary>
    public class ClaraVRPanel : MonoBehaviour
    {
        // ========================================
        // INSPECTOR FIELDS - MESSAGES
        // ========================================
        [Header("Messages")]
        [SerializeField] private ScrollRect messagesScrollRect;
        [SerializeField] private RectTransform messagesContainer;
        [SerializeField] private ClaraChatMessageUI messagePrefab;

        // ========================================
        // INSPECTOR FIELDS - INPUT
        // ========================================
        [Header("Input")]
        [SerializeField] private TMP_InputField messageInputField;
        [SerializeField] private Button sendButton;

        [Header("Restart")]
        [SerializeField] private Button restartButton;
        [SerializeField] private ClaraRestartPopup restartPopup;

        // ========================================
        // INSPECTOR FIELDS - AVATAR CONTROLS
        // ========================================
        [Header("Avatar Toggle")]
        [SerializeField] private Toggle avatarToggle;
        [SerializeField] private MonoBehaviour visibilityControllerComponent;
        [SerializeField] [Tooltip("Container for avatar toggle - hidden when in stationary Clara zone")]
        private GameObject avatarToggleContainer;

        // ========================================
        // INSPECTOR FIELDS - STATIONARY CLARA
        // ========================================
        [Header("Stationary Clara")]
        [Tooltip("Text field to display Clara's role description")]
        [SerializeField] private TMP_Text roleText;
        [Tooltip("Text field showing 'Private' or 'Public' depending on active Clara mode")]
        [SerializeField] private TMP_Text modeText;

        // ========================================
        // INSPECTOR FIELDS - VOICE CONTROLS
        // ========================================
        [Header("Voice Controls")]
        [SerializeField] [Tooltip("Toggle to enable/disable Clara voice output")]
        private Toggle voiceToggle;
        [SerializeField] [Tooltip("Button to skip the current TTS audio")]
        private Button skipButton;

        // ========================================
        // INSPECTOR FIELDS - PUSH-TO-TALK
        // ========================================
        [Header("Push-to-Talk")]
        [SerializeField] private Button micButton;
        [SerializeField] private ClaraMicButtonAnimator micButtonAnimator;

        // ========================================
        // INSPECTOR FIELDS - THINKING INDICATOR
        // ========================================
        [Header("Thinking Indicator")]
        [SerializeField] private ClaraThinkingIndicator thinkingIndicator;

        // ========================================
        // INSPECTOR FIELDS - DEBUG
        // ========================================
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        // ========================================
        // CALLBACKS
        // ========================================
        /// <summary>
        /// Called when the send button is clicked. Return true to intercept
        /// the click (skip TrySendMessage). Used by keyboard button handlers.
        /// </summary>
        public Func<bool> OnSendButtonIntercepted;

        // ========================================
        // PRIVATE FIELDS
        // ========================================
        private ClaraChatManager chatManager;
        private ClaraSTTService sttService;
        private ClaraTTSService ttsService;
        private IAvatarVisibilityController visibilityController;
        private ClaraChatMessageUI streamingMessageUI;
        private bool isStreaming;
        private bool expectInitialStreamingMessage;
        private bool scrollPending;
        private bool isInitialized;
        private bool isSendingEnabled = true;

        private bool isInStationaryZone;
        private bool stationaryZoneActive;
        private string stationaryRole;
        private Coroutine avatarToggleCoroutine;
        private readonly HybridMicButton hybridMic = new HybridMicButton(0.3f);
        private bool isMicPointerDown;

        // ========================================
        // UNITY LIFECYCLE
        // ========================================
        private void Awake()
        {
            InitializeVisibilityController();
        }

        private void Start()
        {
            FindReferences();
            SetupUI();
        }

        private void OnEnable()
        {
            if (isInitialized)
            {
                SubscribeAndRebuild();
            }
            ClaraStrings.OnStringsChanged += HandleStringsChanged;
            NotifyVisibilityControllerChatOpen();
        }

        private void OnDisable()
        {
            Unsubscribe();
            ClaraStrings.OnStringsChanged -= HandleStringsChanged;
            if (avatarToggleCoroutine != null)
            {
                avatarToggleCoroutine = null;
                var claraController = visibilityController as ClaraVisibilityController;
                if (claraController != null)
                {
                    claraController.IsExternalChatOpen = () => true;
                    claraController.ApplyManualOverrideState();
                }
            }
            NotifyVisibilityControllerChatClosed();
            // Reset streaming state so next open starts clean
            scrollPending = false;
            isStreaming = false;
            expectInitialStreamingMessage = false;
            streamingMessageUI = null;
        }

        private void OnDestroy()
        {
            Unsubscribe();
            RemoveUIListeners();
            NotifyVisibilityControllerChatClosed();
        }

        private void Update()
        {
            UpdateSkipButtonState();

            if (sttService != null && !sttService.IsRecording)
            {
                if (isMicPointerDown) isMicPointerDown = false;
                if (hybridMic.IsToggleRecording) hybridMic.Reset();
            }
        }

        // ========================================
        // INITIALIZATION
        // ========================================
        private void InitializeVisibilityController()
        {
            if (visibilityControllerComponent != null)
            {
                visibilityController = visibilityControllerComponent as IAvatarVisibilityController;
            }
        }

        /// <summary>
        /// Register a visibility controller that becomes available after this panel's Start().
        /// </summary>
        public void RegisterVisibilityController(IAvatarVisibilityController controller)
        {
            if (visibilityController != null && visibilityController != controller)
            {
                visibilityController.OnManualOverrideChanged -= HandleVisibilityChanged;
            }

            visibilityController = controller;

            if (avatarToggle != null && visibilityController != null)
            {
                visibilityController.OnManualOverrideChanged += HandleVisibilityChanged;
                StartCoroutine(SyncToggleStateDelayed());
            }
        }

        private IEnumerator SyncToggleStateDelayed()
        {
            yield return null;
            if (avatarToggle != null && visibilityController != null)
            {
                avatarToggle.onValueChanged.RemoveListener(HandleAvatarToggleChanged);
                avatarToggle.isOn = visibilityController.ManualOverrideEnabled;
                avatarToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
            }
        }

        private void FindReferences()
        {
            chatManager = FindObjectOfType<ClaraChatManager>();
            sttService = FindObjectOfType<ClaraSTTService>();
            ttsService = FindObjectOfType<ClaraTTSService>();

            // Find visibility controller - try local avatar first, then scene fallback
            if (visibilityController == null)
            {
                var claraAvatar = ClaraAvatar.LocalInstance;
                if (claraAvatar != null)
                {
                    var localController = claraAvatar.GetComponent<ClaraVisibilityController>();
                    if (localController != null)
                    {
                        visibilityController = localController;
                    }
                }

                // Fallback: find any active visibility controller in the scene
                if (visibilityController == null)
                {
                    var allControllers = FindObjectsOfType<ClaraVisibilityController>(true);
                    foreach (var ctrl in allControllers)
                    {
                        if (ctrl.enabled)
                        {
                            visibilityController = ctrl;
                            break;
                        }
                    }
                }
            }

            // Validate required references
            if (chatManager == null)
            {
                Debug.LogWarning("[ClaraVRPanel] ClaraChatManager not found.");
            }

            if (sttService == null)
            {
                Log("ClaraSTTService not found - mic button will be disabled.");
            }

            if (visibilityController == null)
            {
                Log("IAvatarVisibilityController not found - avatar toggle will be disabled.");
            }
        }

        private void SetupUI()
        {
            // Send button
            if (sendButton != null)
            {
                sendButton.onClick.AddListener(HandleSendButtonClick);
            }

            // Input field
            if (messageInputField != null)
            {
                messageInputField.onSubmit.AddListener(HandleInputSubmit);
                messageInputField.onValueChanged.AddListener(HandleInputChanged);
            }

            // Restart button + confirmation popup
            if (restartButton != null)
            {
                restartButton.onClick.AddListener(HandleRestartButtonClick);
            }
            if (restartPopup != null)
            {
                restartPopup.OnRestartConfirmed += HandleRestartConfirmed;
            }

            // Avatar toggle
            if (avatarToggle != null)
            {
                if (visibilityController != null)
                {
                    avatarToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
                    RegisterVisibilityController(visibilityController);
                }
                else
                {
                    avatarToggle.interactable = false;
                    avatarToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
                }
            }

            // Voice toggle
            if (voiceToggle != null)
            {
                if (ttsService != null)
                {
                    voiceToggle.isOn = ttsService.IsVoiceEnabled;
                    voiceToggle.onValueChanged.AddListener(HandleVoiceToggleChanged);
                    ttsService.OnVoiceToggleChanged += HandleVoiceToggleExternalChanged;
                }
                else
                {
                    voiceToggle.interactable = false;
                }
            }

            // Skip button
            if (skipButton != null)
            {
                if (ttsService != null)
                {
                    skipButton.onClick.AddListener(HandleSkipButtonClick);
                    UpdateSkipButtonState();
                }
                else
                {
                    skipButton.interactable = false;
                }
            }

            // Push-to-talk mic button (EventTrigger for pointer down/up)
            if (micButton != null)
            {
                if (sttService != null && sttService.IsAvailable)
                {
                    var trigger = micButton.GetComponent<EventTrigger>();
                    if (trigger == null)
                    {
                        trigger = micButton.gameObject.AddComponent<EventTrigger>();
                    }

                    var pointerDown = new EventTrigger.Entry
                    {
                        eventID = EventTriggerType.PointerDown
                    };
                    pointerDown.callback.AddListener((_) => HandleMicPointerDown());
                    trigger.triggers.Add(pointerDown);

                    var pointerUp = new EventTrigger.Entry
                    {
                        eventID = EventTriggerType.PointerUp
                    };
                    pointerUp.callback.AddListener((_) => HandleMicPointerUp());
                    trigger.triggers.Add(pointerUp);
                }
                else
                {
                    micButton.interactable = false;
                }
            }

            // Configure mic button animator with STT service reference
            if (micButtonAnimator != null && sttService != null)
            {
                micButtonAnimator.SetSTTService(sttService);
            }

            // Configure thinking indicator with chat manager reference
            if (thinkingIndicator != null && chatManager != null)
            {
                thinkingIndicator.SetChatManager(chatManager);
            }

            // Initialize labels
            ApplyStationaryLabels();

            // Initialize send button state
            UpdateSendButtonState();

            isInitialized = true;

            // If already active, subscribe immediately
            if (gameObject.activeInHierarchy)
            {
                SubscribeAndRebuild();
                NotifyVisibilityControllerChatOpen();
            }
        }

        private void RemoveUIListeners()
        {
            if (sendButton != null)
            {
                sendButton.onClick.RemoveListener(HandleSendButtonClick);
            }
            if (messageInputField != null)
            {
                messageInputField.onSubmit.RemoveListener(HandleInputSubmit);
                messageInputField.onValueChanged.RemoveListener(HandleInputChanged);
            }
            if (restartButton != null)
            {
                restartButton.onClick.RemoveListener(HandleRestartButtonClick);
            }
            if (restartPopup != null)
            {
                restartPopup.OnRestartConfirmed -= HandleRestartConfirmed;
            }
            if (avatarToggle != null)
            {
                avatarToggle.onValueChanged.RemoveListener(HandleAvatarToggleChanged);
            }
            if (visibilityController != null)
            {
                visibilityController.OnManualOverrideChanged -= HandleVisibilityChanged;
            }
            if (voiceToggle != null)
            {
                voiceToggle.onValueChanged.RemoveListener(HandleVoiceToggleChanged);
            }
            if (skipButton != null)
            {
                skipButton.onClick.RemoveListener(HandleSkipButtonClick);
            }
            if (ttsService != null)
            {
                ttsService.OnVoiceToggleChanged -= HandleVoiceToggleExternalChanged;
            }
            if (micButton != null)
            {
                var trigger = micButton.GetComponent<EventTrigger>();
                if (trigger != null)
                {
                    trigger.triggers.Clear();
                }
            }
            if (thinkingIndicator != null)
            {
                thinkingIndicator.SetChatManager(null);
            }
        }

        // ========================================
        // SUBSCRIPTION MANAGEMENT
        // ========================================
        private void SubscribeAndRebuild()
        {
            if (chatManager == null)
            {
                return;
            }

            chatManager.OnUserMessageSent += HandleUserMessageSent;
            chatManager.OnClaraMessageSent += HandleClaraMessageSent;
            chatManager.OnClaraStreamingStarted += HandleStreamingStarted;
            chatManager.OnClaraStreamingToken += HandleStreamingToken;
            chatManager.OnConversationRestarted += HandleConversationRestarted;
            RebuildMessages();
        }

        private void Unsubscribe()
        {
            if (chatManager == null)
            {
                return;
            }

            chatManager.OnUserMessageSent -= HandleUserMessageSent;
            chatManager.OnClaraMessageSent -= HandleClaraMessageSent;
            chatManager.OnClaraStreamingStarted -= HandleStreamingStarted;
            chatManager.OnClaraStreamingToken -= HandleStreamingToken;
            chatManager.OnConversationRestarted -= HandleConversationRestarted;
        }

        // ========================================
        // MESSAGE MANAGEMENT
        // ========================================
        private void RebuildMessages()
        {
            ClearAllMessages();

            if (chatManager == null)
            {
                return;
            }

            var history = chatManager.GetConversationHistory();
            foreach (var message in history)
            {
                AddMessageToDisplay(message);
            }

            ScrollToBottom();
        }

        public void ClearAllMessages()
        {
            if (messagesContainer == null)
            {
                return;
            }

            foreach (Transform child in messagesContainer)
            {
                Destroy(child.gameObject);
            }

            isStreaming = false;
            expectInitialStreamingMessage = false;
            streamingMessageUI = null;
        }

        public ClaraChatMessageUI AddMessage(ClaraChatMessage message)
        {
            return AddMessageToDisplay(message);
        }

        private ClaraChatMessageUI AddMessageToDisplay(ClaraChatMessage message)
        {
            if (messagePrefab == null || messagesContainer == null)
            {
                return null;
            }

            var messageUI = Instantiate(messagePrefab, messagesContainer);

            // Pass the actual container width — vertical layout children expand to
            // fill the full width, so messagesContainer.rect.width gives the correct value.
            float containerWidth = messagesContainer.rect.width;
            messageUI.Initialize(message, containerWidth);
            ScrollToBottom();

            return messageUI;
        }

        public void ScrollToBottom()
        {
            if (messagesScrollRect == null) return;
            if (scrollPending) return;
            scrollPending = true;
            StartCoroutine(ScrollToBottomCoroutine());
        }

        private IEnumerator ScrollToBottomCoroutine()
        {
            yield return new WaitForEndOfFrame();
            // Canvas.ForceUpdateCanvases() alone doesn't propagate rect changes through
            // nested HorizontalLayoutGroup (Viewport) → VerticalLayoutGroup (Container).
            // ForceRebuildLayoutImmediate processes the layout tree bottom-up,
            // ensuring content height is computed before normalizing scroll position.
            if (messagesContainer != null)
                LayoutRebuilder.ForceRebuildLayoutImmediate(messagesContainer);
            Canvas.ForceUpdateCanvases();
            if (messagesScrollRect != null)
                messagesScrollRect.verticalNormalizedPosition = 0f;
            scrollPending = false;
        }

        // ========================================
        // EVENT HANDLERS - CHAT
        // ========================================
        private void HandleUserMessageSent(ClaraChatMessage message)
        {
            AddMessageToDisplay(message);
        }

        private void HandleClaraMessageSent(ClaraChatMessage message)
        {
            if (expectInitialStreamingMessage)
            {
                expectInitialStreamingMessage = false;
                return;
            }

            if (isStreaming)
            {
                isStreaming = false;
                streamingMessageUI = null;
                return;
            }

            AddMessageToDisplay(message);
        }

        private void HandleStreamingStarted()
        {
            isStreaming = true;
            expectInitialStreamingMessage = true;
            var emptyMessage = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, string.Empty);
            streamingMessageUI = AddMessageToDisplay(emptyMessage);
        }

        private void HandleStreamingToken(string token)
        {
            if (isStreaming && streamingMessageUI != null)
            {
                streamingMessageUI.AppendText(token);
                ScrollToBottom();
            }
        }

        private void HandleConversationRestarted()
        {
            RebuildMessages();
        }

        // ========================================
        // INPUT HANDLING
        // ========================================
        private void HandleSendButtonClick()
        {
            if (OnSendButtonIntercepted != null && OnSendButtonIntercepted())
            {
                return;
            }
            TrySendMessage();
        }

        private void HandleInputSubmit(string text)
        {
            TrySendMessage();
            if (messageInputField != null)
            {
                messageInputField.ActivateInputField();
            }
        }

        private void HandleInputChanged(string text)
        {
            UpdateSendButtonState();
        }

        private void TrySendMessage()
        {
            if (messageInputField == null || chatManager == null || !isSendingEnabled) return;

            string text = messageInputField.text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            chatManager.SubmitMessage(text);
            messageInputField.text = string.Empty;
            UpdateSendButtonState();
        }

        private void UpdateSendButtonState()
        {
            if (sendButton == null || messageInputField == null) return;

            bool hasText = !string.IsNullOrWhiteSpace(messageInputField.text);
            sendButton.interactable = isSendingEnabled && hasText;
        }

        // ========================================
        // RESTART HANDLING
        // ========================================
        private void HandleRestartButtonClick()
        {
            if (restartPopup != null)
            {
                restartPopup.Show();
            }
            else
            {
                HandleRestartConfirmed();
            }
        }

        private void HandleRestartConfirmed()
        {
            if (chatManager != null)
            {
                chatManager.RestartConversation();
            }
        }

        // ========================================
        // AVATAR VISIBILITY HANDLING
        // ========================================
        private void NotifyVisibilityControllerChatOpen()
        {
            var claraController = visibilityController as ClaraVisibilityController;
            if (claraController == null)
            {
                return;
            }

            claraController.IsExternalChatOpen = () => gameObject.activeInHierarchy;
            claraController.NotifyExternalChatOpened();
        }

        private void NotifyVisibilityControllerChatClosed()
        {
            var claraController = visibilityController as ClaraVisibilityController;
            if (claraController == null)
            {
                return;
            }

            claraController.IsExternalChatOpen = null;
            claraController.NotifyExternalChatClosed();
        }

        private void HandleAvatarToggleChanged(bool isOn)
        {
            if (visibilityController == null)
            {
                return;
            }

            // Debounce rapid toggle clicks: restart timer on each change
            if (avatarToggleCoroutine != null)
            {
                StopCoroutine(avatarToggleCoroutine);
                avatarToggleCoroutine = null;
            }

            visibilityController.SetManualOverride(isOn);
            avatarToggleCoroutine = StartCoroutine(DelayedApplyAvatarToggle());
        }

        private IEnumerator DelayedApplyAvatarToggle()
        {
            yield return new WaitForSeconds(visibilityController.ManualToggleDelay);
            visibilityController.ApplyManualOverrideState();
            avatarToggleCoroutine = null;
        }

        private void HandleVisibilityChanged(bool enabled)
        {
            if (avatarToggle != null)
            {
                avatarToggle.onValueChanged.RemoveListener(HandleAvatarToggleChanged);
                avatarToggle.isOn = enabled;
                avatarToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
            }
        }

        // ========================================
        // STATIONARY CLARA STATE
        // ========================================

        /// <summary>
        /// Marks whether the user is inside a stationary Clara zone, hides the avatar
        /// toggle while inside and updates the role and mode labels.
        /// </summary>
        public void SetStationaryZoneActive(bool active, string role = null)
        {
            isInStationaryZone = active;
            stationaryZoneActive = active;
            stationaryRole = role;

            if (avatarToggleContainer != null)
            {
                avatarToggleContainer.SetActive(!isInStationaryZone);
            }
            else if (avatarToggle != null)
            {
                avatarToggle.gameObject.SetActive(!isInStationaryZone);
            }

            ApplyStationaryLabels();
        }

        private void ApplyStationaryLabels()
        {
            if (roleText != null)
            {
                roleText.text = stationaryZoneActive
                    && !string.IsNullOrEmpty(stationaryRole)
                    ? stationaryRole
                    : ClaraStrings.Get("Clara.Tagline");
            }

            if (modeText != null)
            {
                modeText.text = stationaryZoneActive
                    ? ClaraStrings.Get("Clara.Mode.Public")
                    : ClaraStrings.Get("Clara.Mode.Private");
            }
        }

        private void HandleStringsChanged()
        {
            ApplyStationaryLabels();
        }


        // ========================================
        // VOICE CONTROLS
        // ========================================
        private void HandleSkipButtonClick()
        {
            if (ttsService != null && ttsService.SkipAllowed)
            {
                 ttsService.Skip();
            }
        }

        private void HandleVoiceToggleChanged(bool isOn)
        {
            if (ttsService == null)
            {
                return;
            }

            if (ttsService.IsVoiceEnabled != isOn)
            {
                ttsService.SetVoiceEnabled(isOn);
            }
        }

        private void HandleVoiceToggleExternalChanged(bool enabled)
        {
            if (voiceToggle != null)
            {
                voiceToggle.onValueChanged.RemoveListener(HandleVoiceToggleChanged);
                voiceToggle.isOn = enabled;
                voiceToggle.onValueChanged.AddListener(HandleVoiceToggleChanged);
            }
        }

        private void UpdateSkipButtonState()
        {
            if (skipButton == null || ttsService == null) return;
            skipButton.interactable = ttsService.SkipAllowed
                && (ttsService.IsPlaying || !isSendingEnabled);
        }

        // ========================================
        // PUSH-TO-TALK HANDLING
        // ========================================
        private void HandleMicPointerDown()
        {
            if (sttService == null) return;
            isMicPointerDown = true;

            var action = hybridMic.HandlePointerDown(sttService.IsRecording, sttService.IsProcessing);
            ExecuteMicAction(action);
        }

        private void HandleMicPointerUp()
        {
            if (sttService == null) return;
            if (!isMicPointerDown) return;

            isMicPointerDown = false;
            var action = hybridMic.HandlePointerUp(
                sttService.IsRecording, sttService.RecordingDuration, sttService.MinimumRecordingDuration);
            ExecuteMicAction(action);
        }

        private void ExecuteMicAction(HybridMicButton.MicAction action)
        {
            switch (action)
            {
                case HybridMicButton.MicAction.StartRecording:
                    sttService.StartRecording();
                    break;
                case HybridMicButton.MicAction.StopRecording:
                    sttService.StopRecording();
                    break;
                case HybridMicButton.MicAction.CancelRecording:
                    sttService.CancelRecording();
                    break;
            }
        }
        // ========================================
        // PUBLIC API
        // ========================================

        /// <summary>
        /// Returns true if the chat panel GameObject is active.
        /// </summary>
        public bool IsChatOpen => gameObject.activeInHierarchy;

        /// <summary>
        /// Returns the send button so external code can intercept its onClick.
        /// </summary>
        public Button SendButton => sendButton;

        /// <summary>
        /// Returns the messages container RectTransform for rebuilding layout.
        /// </summary>
        public RectTransform MessagesContainer => messagesContainer;

        /// <summary>
        /// Current avatar visibility state.
        /// </summary>
        public bool IsAvatarEnabled
        {
            get => visibilityController != null && visibilityController.ManualOverrideEnabled;
            set
            {
                if (visibilityController != null)
                {
                    visibilityController.SetManualOverride(value);
                }
            }
        }

        /// <summary>
        /// Toggle avatar visibility.
        /// </summary>
        public void ToggleAvatarVisibility()
        {
            if (visibilityController != null)
            {
                visibilityController.ToggleManualOverride();
            }
        }

        /// <summary>
        /// Set input text externally.
        /// </summary>
        public void SetInputText(string text)
        {
            if (messageInputField != null)
            {
                messageInputField.text = text;
                UpdateSendButtonState();
            }
        }

        /// <summary>
        /// Submit the current input text to chat.
        /// </summary>
        public void SubmitCurrentInput()
        {
            TrySendMessage();
        }

        /// <summary>
        /// Enable or disable chat input (send button and keyboard submissions).
        /// Used during stationary Clara zone transitions.
        /// </summary>
        public void SetInputEnabled(bool enabled)
        {
            isSendingEnabled = enabled;
            UpdateSendButtonState();
        }

        /// <summary>
        /// Set the TMP_InputField interactable state directly.
        /// Used by stationary Clara hide/show (separate from SetInputEnabled which controls send button).
        /// </summary>
        public void SetInputFieldInteractable(bool interactable)
        {
            if (messageInputField != null)
            {
                messageInputField.interactable = interactable;
            }
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraVRPanel] {message}");
            }
        }
    }
}

#endif
