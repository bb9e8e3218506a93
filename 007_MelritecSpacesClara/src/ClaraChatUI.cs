using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// UI component for the Clara chat system.
    /// Handles the chat window display, message history, and user input.
    /// </summary>
    public class ClaraChatUI : MonoBehaviour
    {
        [Header("Chat Window")]
        [SerializeField] private GameObject chatWindow;
        [Tooltip("Toggle button for personal Clara chat - always visible, non-interactable in stationary zones")]
        [SerializeField] private Button personalClaraToggleButton;
        [Tooltip("Toggle button for stationary Clara chat - only visible in a stationary zone")]
        [SerializeField] private Button stationaryClaraToggleButton;
        [SerializeField] private Button closeChatButton;

        [Header("Messages Area")]
        [SerializeField] private ScrollRect messagesScrollRect;
        [SerializeField] private RectTransform messagesContainer;
        [SerializeField] private ClaraChatMessageUI messagePrefab;

        [Header("Input Area")]
        [SerializeField] private TMP_InputField messageInputField;
        [SerializeField] private Button sendButton;

        [Header("Restart")]
        [SerializeField] private Button restartButton;
        [SerializeField] private ClaraRestartPopup restartPopup;

        [Header("Avatar Toggle")]
        [SerializeField] private Toggle avatarVisibilityToggle;
        /// <summary>
        /// Declared as MonoBehaviour so it can be assigned in the Inspector; it is only used if it
        /// also implements IAvatarVisibilityController.
        /// </summary>
        [SerializeField] private MonoBehaviour visibilityControllerComponent;
        [Tooltip("Container for avatar toggle - hidden when in stationary Clara zone")]
        [SerializeField] private GameObject avatarToggleContainer;

        [Header("Stationary Clara")]
        [Tooltip("Text field to display Clara's role description")]
        [SerializeField] private TMP_Text roleText;
        [Tooltip("Text field showing 'Private' or 'Public' depending on active Clara mode")]
        [SerializeField] private TMP_Text modeText;

        [Header("Settings")]
        [SerializeField] private bool startChatOpen = false;
        [SerializeField] private bool clearInputAfterSend = true;
        [SerializeField] private bool scrollToBottomOnNewMessage = true;

        // State
        private bool isChatOpen = false;
        private bool scrollPending = false;
        private bool isSendingEnabled = true;
        private IAvatarVisibilityController visibilityController;
        private Coroutine avatarToggleCoroutine;
        /// <summary>
        /// These two flags are always set together in SetStationaryZoneActive. The first drives the
        /// buttons and the avatar toggle, and the second drives the header labels.
        /// </summary>
        private bool isInStationaryZone = false;
        private bool stationaryZoneActive = false;
        private string stationaryRole = null;

        /// <summary>
        /// Event fired when the user submits a message.
        /// </summary>
        public event System.Action<string> OnMessageSubmitted;

        /// <summary>
        /// Optional interceptor for the send button. When assigned, clicking the send button calls this
        /// delegate first; if it returns true the interceptor consumed the click and the message is not
        /// submitted through the normal path. Return false to allow the normal submit to proceed.
        /// </summary>
        public System.Func<bool> OnSendButtonIntercepted;

        /// <summary>
        /// Event fired when the chat window opens.
        /// </summary>
        public event System.Action OnChatOpened;

        /// <summary>
        /// Event fired when the chat window closes.
        /// </summary>
        public event System.Action OnChatClosed;

        /// <summary>
        /// Event fired when the user requests a restart of the conversation.
        /// </summary>
        public event System.Action OnRestartRequested;

        private void Awake()
        {
            ValidateReferences();
            InitializeVisibilityController();
        }

        /// <summary>
        /// Initialize visibility controller reference.
        /// </summary>
        private void InitializeVisibilityController()
        {
            if (visibilityControllerComponent != null)
            {
                // If the assigned component does not implement the interface, the controller stays
                // null and all avatar toggle handling is silently skipped.
                visibilityController = visibilityControllerComponent as IAvatarVisibilityController;
            }
        }
        
        /// <summary>
        /// Register an avatar visibility controller.
        /// </summary>
        /// <param name="controller">The visibility controller to register.</param>
        public void RegisterVisibilityController(IAvatarVisibilityController controller)
        {
            // The handler is removed from the old controller first, so swapping controllers never
            // leaves two subscriptions firing the same handler.
            if (visibilityController != null)
            {
                visibilityController.OnManualOverrideChanged -= HandleVisibilityControllerChanged;
            }

            visibilityController = controller;
            if (avatarVisibilityToggle != null && visibilityController != null)
            {
                visibilityController.OnManualOverrideChanged += HandleVisibilityControllerChanged;
                // Syncing is deferred by one frame because the new controller may not have its
                // override state ready in the same frame it is registered.
                StartCoroutine(SyncToggleStateDelayed());
            }
        }
        
        /// <summary>
        /// Sync toggle state after a frame to ensure controller is initialized.
        /// </summary>
        private IEnumerator SyncToggleStateDelayed()
        {
            yield return null;
            if (avatarVisibilityToggle != null && visibilityController != null)
            {
                // The listener is detached while the value is set; otherwise setting isOn would
                // call HandleAvatarToggleChanged and push the state straight back into the
                // controller.
                avatarVisibilityToggle.onValueChanged.RemoveListener(HandleAvatarToggleChanged);
                avatarVisibilityToggle.isOn = visibilityController.ManualOverrideEnabled;
                avatarVisibilityToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
            }
        }

        private void Start()
        {
            SetupButtonListeners();
            SetupInputFieldListeners();
            InitializeChatState();
            ClaraStrings.OnStringsChanged += HandleStringsChanged;
        }

        private void OnDestroy()
        {
            RemoveButtonListeners();
            RemoveInputFieldListeners();
            ClaraStrings.OnStringsChanged -= HandleStringsChanged;
            if (visibilityController != null)
            {
                visibilityController.OnManualOverrideChanged -= HandleVisibilityControllerChanged;
            }
        }

        /// <summary>
        /// Re-apply localized labels when translations change at runtime.
        /// </summary>
        private void HandleStringsChanged()
        {
            ApplyStationaryLabels();
        }

        /// <summary>
        /// Validate that all required references are assigned.
        /// </summary>
        private void ValidateReferences()
        {
            if (chatWindow == null)
                Debug.LogError("[ClaraChatUI] Chat window reference is not assigned!");
            if (messagesScrollRect == null)
                Debug.LogError("[ClaraChatUI] Messages ScrollRect reference is not assigned!");
            if (messagesContainer == null)
                Debug.LogError("[ClaraChatUI] Messages container reference is not assigned!");
            if (messagePrefab == null)
                Debug.LogError("[ClaraChatUI] Message prefab reference is not assigned!");
            if (messageInputField == null)
                Debug.LogError("[ClaraChatUI] Message input field reference is not assigned!");
        }

        /// <summary>
        /// Setup button click listeners.
        /// </summary>
        private void SetupButtonListeners()
        {
            if (personalClaraToggleButton != null)
                personalClaraToggleButton.onClick.AddListener(ToggleChat);
            if (stationaryClaraToggleButton != null)
                stationaryClaraToggleButton.onClick.AddListener(ToggleChat);
            if (closeChatButton != null)
                closeChatButton.onClick.AddListener(CloseChat);
            if (sendButton != null)
                sendButton.onClick.AddListener(HandleSendButtonClick);
            if (restartButton != null)
                restartButton.onClick.AddListener(HandleRestartButtonClick);
            if (restartPopup != null)
                restartPopup.OnRestartConfirmed += HandleRestartConfirmed;
            if (avatarVisibilityToggle != null)
                avatarVisibilityToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
            
            // Listen for visibility controller events
            if (visibilityController != null)
            {
                // Covers a controller assigned in the Inspector: Awake assigns it without
                // subscribing to it, and registering it here adds the subscription and the delayed
                // toggle sync.
                RegisterVisibilityController(visibilityController);
            }
        }

        /// <summary>
        /// Remove button click listeners.
        /// </summary>
        private void RemoveButtonListeners()
        {
            if (personalClaraToggleButton != null)
                personalClaraToggleButton.onClick.RemoveListener(ToggleChat);
            if (stationaryClaraToggleButton != null)
                stationaryClaraToggleButton.onClick.RemoveListener(ToggleChat);
            if (closeChatButton != null)
                closeChatButton.onClick.RemoveListener(CloseChat);
            if (sendButton != null)
                sendButton.onClick.RemoveListener(HandleSendButtonClick);
            if (restartButton != null)
                restartButton.onClick.RemoveListener(HandleRestartButtonClick);
            if (restartPopup != null)
                restartPopup.OnRestartConfirmed -= HandleRestartConfirmed;
            if (avatarVisibilityToggle != null)
                avatarVisibilityToggle.onValueChanged.RemoveListener(HandleAvatarToggleChanged);
            
            // Unsubscribe from visibility controller events
            if (visibilityController != null)
            {
                visibilityController.OnManualOverrideChanged -= HandleVisibilityControllerChanged;
            }
        }

        /// <summary>
        /// Setup input field listeners.
        /// </summary>
        private void SetupInputFieldListeners()
        {
            if (messageInputField != null)
            {
                messageInputField.onSubmit.AddListener(HandleInputSubmit);
                messageInputField.onValueChanged.AddListener(HandleInputValueChanged);
            }
        }

        /// <summary>
        /// Remove input field listeners.
        /// </summary>
        private void RemoveInputFieldListeners()
        {
            if (messageInputField != null)
            {
                messageInputField.onSubmit.RemoveListener(HandleInputSubmit);
                messageInputField.onValueChanged.RemoveListener(HandleInputValueChanged);
            }
        }

        /// <summary>
        /// Initialize the chat window state.
        /// </summary>
        private void InitializeChatState()
        {
            // The chat starts closed for users who are blocked from personal Clara, even when
            // startChatOpen is set.
            isChatOpen = startChatOpen && !ClaraGuestGate.IsPersonalClaraBlocked();
            if (chatWindow != null)
            {
                chatWindow.SetActive(isChatOpen);
            }

            // Guests never see or interact with the personal Clara button.
            if (personalClaraToggleButton != null && ClaraGuestGate.IsGuest)
            {
                personalClaraToggleButton.gameObject.SetActive(false);
            }

            // Stationary Clara button starts hidden; it is shown when entering a stationary zone.
            if (stationaryClaraToggleButton != null)
            {
                stationaryClaraToggleButton.gameObject.SetActive(false);
            }
            ApplyStationaryLabels();
            UpdateSendButtonState();
        }

        /// <summary>
        /// Toggle the chat window open/closed.
        /// </summary>
        public void ToggleChat()
        {
            if (isChatOpen)
            {
                CloseChat();
            }
            else
            {
                OpenChat(true);
            }
        }

        /// <summary>
        /// Open the chat window.
        /// </summary>
        /// <param name="focusInput">Whether to focus the input field immediately after opening.</param>
        public void OpenChat(bool focusInput = true)
        {
            // Repeated opens are ignored, so OnChatOpened fires only once per actual open.
            if (isChatOpen) return;

            // Block the personal Clara chat when it is not available to this user.
            if (ClaraGuestGate.IsPersonalClaraBlocked())
            {
                return;
            }

            isChatOpen = true;

            if (chatWindow != null)
            {
                chatWindow.SetActive(true);
            }

            OnChatOpened?.Invoke();

            if (focusInput && messageInputField != null)
            {
                // Focus input field
                messageInputField.Select();
                messageInputField.ActivateInputField();
            }
        }

        /// <summary>
        /// Close the chat window.
        /// </summary>
        public void CloseChat()
        {
            // Closing an already closed chat does nothing, so OnChatClosed is never raised twice
            // in a row.
            if (!isChatOpen) return;

            isChatOpen = false;

            if (chatWindow != null)
            {
                chatWindow.SetActive(false);
            }

            // The restart confirmation popup is hidden together with the chat window, so it cannot
            // stay on screen after the chat is gone.
            if (restartPopup != null && restartPopup.IsVisible)
            {
                restartPopup.Hide();
            }

            OnChatClosed?.Invoke();
        }

        /// <summary>
        /// Check if the chat is currently open.
        /// </summary>
        public bool IsChatOpen => isChatOpen;

        /// <summary>
        /// Handle send button click.
        /// </summary>
        private void HandleSendButtonClick()
        {
            // Optional interceptor: lets other systems handle the click first.
            if (OnSendButtonIntercepted != null && OnSendButtonIntercepted())
            {
                return;
            }
            TrySendMessage();
        }

        /// <summary>
        /// Handle input field submit (Enter key).
        /// </summary>
        private void HandleInputSubmit(string text)
        {
            // The Enter key does not go through OnSendButtonIntercepted, so an interceptor affects
            // only button clicks.
            TrySendMessage();
            
            // Keep focus on input field
            if (messageInputField != null)
            {
                // Submitting deactivates a TMP input field, so it is reactivated here to let the
                // user keep typing without clicking the field again.
                messageInputField.ActivateInputField();
            }
        }

        /// <summary>
        /// Handle input field value change.
        /// </summary>
        private void HandleInputValueChanged(string text)
        {
            UpdateSendButtonState();
        }

        /// <summary>
        /// Attempt to send the current message.
        /// </summary>
        private void TrySendMessage()
        {
            if (messageInputField == null) return;
            if (!isSendingEnabled) return;

            // The message is trimmed before the empty check, so whitespace-only input sends
            // nothing and subscribers receive only trimmed text.
            string message = messageInputField.text.Trim();
            if (string.IsNullOrEmpty(message)) return;

            OnMessageSubmitted?.Invoke(message);

            if (clearInputAfterSend)
            {
                messageInputField.text = string.Empty;
            }

            UpdateSendButtonState();
        }

        /// <summary>
        /// Update the send button interactable state based on input.
        /// </summary>
        private void UpdateSendButtonState()
        {
            if (sendButton == null || messageInputField == null) return;

            bool hasText = !string.IsNullOrWhiteSpace(messageInputField.text);
            // Both conditions are required: sending must be enabled, and the field must contain
            // something other than whitespace.
            sendButton.interactable = isSendingEnabled && hasText;
        }
        
        /// <summary>
        /// Enable or disable sending messages.
        /// </summary>
        public void SetInputEnabled(bool enabled)
        {
            isSendingEnabled = enabled;
            UpdateSendButtonState();
        }
        
        /// <summary>
        /// Set the interactable state of the message input field.
        /// </summary>
        public void SetInputFieldInteractable(bool interactable)
        {
            if (messageInputField != null)
            {
                messageInputField.interactable = interactable;
            }
        }

        /// <summary>
        /// Add a message to the chat display.
        /// </summary>
        /// <param name="message">The message data to display.</param>
        /// <returns>The created message UI element.</returns>
        public ClaraChatMessageUI AddMessage(ClaraChatMessage message)
        {
            if (messagePrefab == null || messagesContainer == null)
            {
                Debug.LogError("[ClaraChatUI] Cannot add message - prefab or container is null!");
                return null;
            }

            ClaraChatMessageUI messageElement = Instantiate(messagePrefab, messagesContainer);
            
            // The current container width is read for every new bubble; bubbles that already exist
            // keep the width they were given when they were created.
            float containerWidth = messagesContainer.rect.width;
            messageElement.Initialize(message, containerWidth);

            if (scrollToBottomOnNewMessage)
            {
                ScrollToBottom();
            }

            return messageElement;
        }

        /// <summary>
        /// Clear all messages from the chat display.
        /// </summary>
        public void ClearAllMessages()
        {
            if (messagesContainer == null) return;

            // Destroy takes effect at the end of the frame, so the children can be iterated
            // without the collection changing during the loop.
            foreach (Transform child in messagesContainer)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// Scroll the message area to the bottom.
        /// </summary>
        public void ScrollToBottom()
        {
            if (messagesScrollRect == null) return;
            // Many messages added in the same frame share one pending scroll instead of starting a
            // coroutine for each message.
            if (scrollPending) return;
            scrollPending = true;
            StartCoroutine(ScrollToBottomCoroutine());
        }

        /// <summary>
        /// Coroutine to scroll to bottom after layout updates.
        /// </summary>
        private IEnumerator ScrollToBottomCoroutine()
        {
            // Wait for layout to update
            yield return new WaitForEndOfFrame();

            // Force layout rebuild
            LayoutRebuilder.ForceRebuildLayoutImmediate(messagesContainer);
            Canvas.ForceUpdateCanvases();

            // Scroll to bottom
            messagesScrollRect.verticalNormalizedPosition = 0f;
            scrollPending = false;
        }
        
        /// <summary>
        /// Handle restart button click - show confirmation popup.
        /// </summary>
        private void HandleRestartButtonClick()
        {
            if (restartPopup != null)
            {
                restartPopup.Show();
            }
            else
            {
                // With no popup assigned, the restart is requested immediately with no
                // confirmation step.
                HandleRestartConfirmed();
            }
        }
        
        /// <summary>
        /// Handle confirmed restart - fire the restart event.
        /// </summary>
        private void HandleRestartConfirmed()
        {
            OnRestartRequested?.Invoke();
        }
        
        /// <summary>
        /// Handle avatar toggle value changed with delay.
        /// </summary>
        private void HandleAvatarToggleChanged(bool isOn)
        {
            if (visibilityController == null)
            {
                return;
            }

            // Immediately stop any in-flight coroutine so the latest toggle state always wins,
            // preventing out-of-sync state when the user clicks while a delay is pending.
            if (avatarToggleCoroutine != null)
            {
                StopCoroutine(avatarToggleCoroutine);
                avatarToggleCoroutine = null;
            }

            // Set the state immediately (without applying to objects yet)
            visibilityController.SetManualOverride(isOn);

            // Start async delay before applying changes
            avatarToggleCoroutine = StartCoroutine(DelayedApplyAvatarToggle());
        }

        /// <summary>
        /// Apply avatar visibility change after delay.
        /// </summary>
        private IEnumerator DelayedApplyAvatarToggle()
        {
            // Waits for the delay set by the controller and then applies the stored state; a newer
            // toggle click stops this wait, so only the latest choice is applied.
            yield return new WaitForSeconds(visibilityController.ManualToggleDelay);
            visibilityController.ApplyManualOverrideState();
            avatarToggleCoroutine = null;
        }

        /// <summary>
        /// Handle visibility controller state change.
        /// </summary>
        private void HandleVisibilityControllerChanged(bool enabled)
        {
            if (avatarVisibilityToggle != null)
            {
                // The listener is detached so that reflecting the controller's state does not
                // start another delayed apply.
                avatarVisibilityToggle.onValueChanged.RemoveListener(HandleAvatarToggleChanged);
                avatarVisibilityToggle.isOn = enabled;
                avatarVisibilityToggle.onValueChanged.AddListener(HandleAvatarToggleChanged);
            }
        }

        /// <summary>
        /// Set the enabled state of the Clara chat feature.
        /// When disabled, the chat button is hidden and the chat window closes.
        /// </summary>
        public void SetClaraFeatureEnabled(bool enabled)
        {
            // Guests never get the personal button, even when the feature is enabled.
            bool showPersonalButton = enabled && !ClaraGuestGate.IsGuest;

            if (personalClaraToggleButton != null)
            {
                personalClaraToggleButton.gameObject.SetActive(showPersonalButton);
            }

            // An open chat is also closed if personal Clara has become blocked, not only when the
            // feature is switched off.
            if (isChatOpen && (!enabled || ClaraGuestGate.IsPersonalClaraBlocked()))
            {
                CloseChat();
            }
        }

        /// <summary>
        /// Called when the player enters or exits a stationary zone.
        /// Updates the header labels and hides/shows the avatar visibility toggle.
        ///
        /// When <paramref name="active"/> is true the personal Clara button is made
        /// non-interactable and the stationary Clara button is revealed. When false
        /// both buttons revert to their normal states. The avatar toggle container
        /// is always hidden in a zone.
        /// </summary>
        public void SetStationaryZoneActive(bool active, string role = null)
        {
            isInStationaryZone  = active;
            stationaryZoneActive = active;
            stationaryRole       = role;

            if (personalClaraToggleButton != null)
            {
                // The personal button stays visible but cannot be clicked in a zone, so the chat
                // window can only be toggled there through the stationary button.
                personalClaraToggleButton.interactable = !isInStationaryZone;
            }

            if (stationaryClaraToggleButton != null)
            {
                stationaryClaraToggleButton.gameObject.SetActive(isInStationaryZone);
            }

            if (avatarToggleContainer != null)
            {
                // The container is hidden when present; otherwise the toggle itself is hidden.
                avatarToggleContainer.SetActive(!isInStationaryZone);
            }
            else if (avatarVisibilityToggle != null)
            {
                avatarVisibilityToggle.gameObject.SetActive(!isInStationaryZone);
            }

            ApplyStationaryLabels();
        }

        /// <summary>
        /// Set the header labels to reflect the active Clara mode.
        /// In a stationary zone: role text shows the zone role, mode text shows "Public".
        /// Otherwise: role text shows the tagline, mode text shows "Private".
        /// </summary>
        private void ApplyStationaryLabels()
        {
            if (roleText != null)
            {
                // An empty or missing role falls back to the tagline, even while inside a zone.
                roleText.text = stationaryZoneActive && !string.IsNullOrEmpty(stationaryRole)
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
        
        /// <summary>
        /// Set text in the input field programmatically.
        /// </summary>
        /// <param name="text">The text to set.</param>
        public void SetInputText(string text)
        {
            if (messageInputField != null)
            {
                messageInputField.text = text;
                UpdateSendButtonState();
            }
        }

        /// <summary>
        /// Programmatically submit the text currently in the input field.
        /// </summary>
        public void SubmitCurrentInput()
        {
            // Uses the same checks as the Enter key, so disabled sending or blank input submits
            // nothing.
            TrySendMessage();
        }

        /// <summary>
        /// Get the messages container transform.
        /// </summary>
        public RectTransform MessagesContainer => messagesContainer;

        /// <summary>
        /// Get the send button.
        /// </summary>
        public Button SendButton => sendButton;
        
        /// <summary>
        /// Get or set the agent avatar enabled state.
        /// </summary>
        public bool IsAvatarEnabled
        {
            get => visibilityController != null && visibilityController.ManualOverrideEnabled;
            set
            {
                if (visibilityController != null)
                    visibilityController.SetManualOverride(value);
            }
        }
        
        /// <summary>
        /// Toggle the agent avatar visibility.
        /// </summary>
        public void ToggleAvatarVisibility()
        {
            // Unlike the Inspector toggle, this and the IsAvatarEnabled setter change the override
            // with no delayed apply; any apply is left to the controller.
            if (visibilityController != null)
                visibilityController.ToggleManualOverride();
        }
    }
}
