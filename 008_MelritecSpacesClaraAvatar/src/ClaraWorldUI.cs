using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Clara.TTS;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// World-space speech bubble panel for Clara avatar.
    /// Displays chat messages floating near the avatar's head.
    /// </summary>
    public class ClaraWorldUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private ClaraChatManager chatManager;
        [SerializeField] private ClaraChatUI chatUI;
        [SerializeField] private ClaraSTTService sttService;

        public ClaraSTTService STTService { get { return sttService; } }
        [SerializeField] private ClaraTTSService ttsService;

        [Header("Canvas")]
        [SerializeField] private Canvas worldCanvas;

        [Header("Messages")]
        [SerializeField] private RectTransform messageContainer;
        [SerializeField] private ClaraWorldMessageBubble messageBubblePrefab;

        [Header("Buttons")]
        [SerializeField] private Button micButton;
        [SerializeField] private Toggle muteToggle;
        [SerializeField] private Button skipButton;
        [SerializeField] private Toggle pinToggle;

        [Header("Button Bar Hover")]
        [SerializeField] private CanvasGroup buttonBarCanvasGroup;
        [SerializeField] private Graphic buttonBarHoverTarget;
        [SerializeField] private float buttonBarFadeDuration = 0.3f;

        [Header("Stationary Clara")]
        [SerializeField] private bool isStationaryAvatar;

        /// <summary>
        /// Whether event processing is active (chat events, TTS, STT).
        /// Active by default; can be switched with SetEventProcessing.
        /// </summary>
        private bool isEventProcessingActive = true;

        [Header("Settings")]
        [SerializeField] private float messageLifetime = 60f;
        [SerializeField] private float fadeOutDuration = 0.5f;
        [SerializeField] private float bubbleSpacing = 10f;
        [SerializeField] private float repositionSpeed = 8f;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        /// <summary>
        /// Maximum number of bubbles visible at any time, including the streaming bubble.
        /// </summary>
        private const int MaxVisibleBubbles = 2;

        /// <summary>
        /// Tracks an active speech bubble and its associated components.
        /// </summary>
        private class ActiveBubble
        {
            public ClaraWorldMessageBubble Bubble;
            public RectTransform RectTransform;
            public CanvasGroup CanvasGroup;
            public Coroutine FadeCoroutine;
            public Coroutine LifetimeCoroutine;
            public float TargetY;
        }

        /// <summary>
        /// All active speech bubbles, oldest first.
        /// </summary>
        private readonly List<ActiveBubble> activeBubbles = new List<ActiveBubble>();

        /// <summary>
        /// The bubble currently receiving streaming tokens (null if no streaming in progress).
        /// </summary>
        private ActiveBubble streamingBubble;

        /// <summary>
        /// Whether the button bar is currently hovered.
        /// </summary>
        private bool isButtonBarHovered;

        /// <summary>
        /// Whether the mic button is currently pointer-pressed.
        /// </summary>
        private bool isMicPointerDown;

        /// <summary>
        /// Hybrid tap/hold state machine for the mic button.
        /// </summary>
        private readonly HybridMicButton hybridMic = new HybridMicButton(0.3f);

        /// <summary>
        /// Whether this component has been initialized (for deferred init).
        /// </summary>
        private bool hasInitialized;

        private bool suppressSTTAutoSubmit;
        private bool wasSTTActive;

        /// <summary>
        /// Pin behavior for this avatar (controls Follow/Pinned mode).
        /// Found in parent via GetComponentInParent.
        /// </summary>
        private ClaraFollowBehavior followBehavior;

        /// <summary>
        /// Whether this World UI represents the stationary Clara avatar.
        /// Controls which bubbles are shown based on the avatar-only/shared toggle.
        /// </summary>
        public bool IsStationaryAvatar
        {
            get { return isStationaryAvatar; }
            set { isStationaryAvatar = value; }
        }

        #region Unity Lifecycle

        private void Start()
        {
            FindReferences();
            if (isEventProcessingActive)
            {
                SubscribeToEvents();

                // Give the latency indicator visibility and access to streaming state
                ClaraThinkingIndicator indicator = GetComponentInChildren<ClaraThinkingIndicator>();
                if (indicator != null)
                {
                    indicator.SetTTSService(ttsService);
                    indicator.SetChatManager(chatManager);
                }
            }
            SetupButtons();
            SetupButtonBarHover();
            UpdateVisibility();
            SyncMuteToggleState();
            SyncPinToggleState();
            hasInitialized = true;
        }

        private void OnEnable()
        {
            // Skipped before Start has run, because Start subscribes itself; subscribing here too
            // would attach every handler twice.
            if (hasInitialized && isEventProcessingActive)
            {
                // When user explicitly selects an avatar mode, it should be movable/pinnable
                if (!isStationaryAvatar && followBehavior != null)
                {
                    // Unpinning is done for the in-hand avatar only; the stationary avatar keeps
                    // its pin state.
                    followBehavior.IsPinned = false;
                }

                SubscribeToEvents();
                UpdateVisibility();
                RepopulateFromHistory();
                SyncMuteToggleState();
                SyncPinToggleState();
            }
        }

        private void OnDisable()
        {
            if (hasInitialized)
            {
                UnsubscribeFromEvents();
                // Bubbles are destroyed on disable because the coroutines that would expire them
                // stop with the component.
                ClearAllBubbles();
            }
        }

        /// <summary>
        /// Enables or disables event processing. When active, the World UI subscribes to
        /// chat events, TTS, and STT. When inactive, it stays quiet so the UI-aligned
        /// instance can be the active listener.
        /// </summary>
        public void SetEventProcessing(bool active)
        {
            // Returns early on an unchanged value so the handlers are never attached twice.
            if (active == isEventProcessingActive)
            {
                return;
            }

            isEventProcessingActive = active;

            if (!hasInitialized)
            {
                // Start() hasn't run yet — it will handle subscription based on the current value
                return;
            }

            if (active)
            {
                // While disabled, OnEnable attaches the handlers when the component is enabled again
                if (isActiveAndEnabled)
                {
                    SubscribeToEvents();
                }
                UpdateVisibility();
                RepopulateFromHistory();
                SyncPinToggleState();

                // Give the latency indicator visibility and access to streaming state
                ClaraThinkingIndicator indicator = GetComponentInChildren<ClaraThinkingIndicator>();
                if (indicator != null)
                {
                    indicator.SetTTSService(ttsService);
                    indicator.SetChatManager(chatManager);
                }
            }
            else
            {
                UnsubscribeFromEvents();
                ClearAllBubbles();

                // Remove indicator's access to event state
                ClaraThinkingIndicator indicator = GetComponentInChildren<ClaraThinkingIndicator>();
                if (indicator != null)
                {
                    // The indicator keeps its TTS service but loses the chat manager, so it stops
                    // reacting to streaming state.
                    indicator.SetChatManager(null);
                }
            }
        }

        /// <summary>
        /// Switches this World UI to use a different STT service.
        /// If suppressAutoSubmit is true, this instance won't auto-submit STT results
        /// (e.g. when the in-hand avatar's World UI is STT-only for VR hand controls).
        /// </summary>
        public void SetSTTService(ClaraSTTService service, bool suppressAutoSubmit = false)
        {
            sttService = service;
            // Only applies to recordings started from this instance's mic button, through
            // ExecuteMicAction.
            suppressSTTAutoSubmit = suppressAutoSubmit;

            // Also update the mic button animator if present on this prefab
            ClaraMicButtonAnimator micAnimator = GetComponentInChildren<ClaraMicButtonAnimator>();
            if (micAnimator != null)
            {
                micAnimator.SetSTTService(service);
            }
        }

        private void OnDestroy()
        {
            // Unsubscribing again is harmless, because removing a delegate that is not attached
            // does nothing.
            UnsubscribeFromEvents();
            RemoveButtonListeners();
        }

        private void LateUpdate()
        {
            // Billboard: keep canvas facing the main camera
            if (worldCanvas != null)
            {
                // LookRotation from the camera toward the canvas makes the canvas's forward axis
                // point away from the viewer, which is the way world-space UI faces the camera.
                Camera cam = Camera.main;
                if (cam != null)
                {
                    transform.rotation = Quaternion.LookRotation(
                        transform.position - cam.transform.position);
                }
            }

            // Refresh buttons when STT state changes (recording started/stopped, processing started/stopped)
            bool sttActive = sttService != null &&
                             (sttService.IsRecording || sttService.IsProcessing);
            // Visibility is refreshed only on a change, not every frame, so the canvas SetActive
            // is not called each frame.
            if (sttActive != wasSTTActive)
            {
                wasSTTActive = sttActive;
                UpdateVisibility();
            }

            // Recalculate target positions (heights may have changed)
            RecalculateBubblePositions();

            // Smoothly reposition all bubbles toward their targets
            foreach (ActiveBubble bubble in activeBubbles)
            {
                if (bubble.RectTransform == null)
                {
                    continue;
                }

                Vector2 pos = bubble.RectTransform.anchoredPosition;
                // Frame-rate-dependent exponential ease; with a speed of 8 at 60 fps each frame
                // closes roughly 13% of the remaining gap.
                float newY = Mathf.Lerp(pos.y, bubble.TargetY, Time.unscaledDeltaTime * repositionSpeed);

                // Snap when close enough to avoid perpetual tiny movements
                if (Mathf.Abs(newY - bubble.TargetY) < 0.5f)
                {
                    newY = bubble.TargetY;
                }

                pos.y = newY;
                bubble.RectTransform.anchoredPosition = pos;
            }

            // Button bar hover fade
            UpdateButtonBarVisibility();

            // Skip button interactable based on TTS playing state
            if (skipButton != null && ttsService != null)
            {
                skipButton.interactable = ttsService.IsPlaying;
            }

            // Release mic button if STT auto-stopped while button is still held
            if (sttService != null && !sttService.IsRecording)
            {
                if (isMicPointerDown)
                {
                    isMicPointerDown = false;
                }

                if (hybridMic.IsToggleRecording)
                {
                    hybridMic.Reset();
                }
            }
        }

        #endregion

        #region Initialization

        private void FindReferences()
        {
            if (chatManager == null)
            {
                chatManager = FindObjectOfType<ClaraChatManager>();
            }

            if (chatUI == null)
            {
                chatUI = FindObjectOfType<ClaraChatUI>();
            }

            if (sttService == null)
            {
                sttService = FindObjectOfType<ClaraSTTService>();
            }

            if (ttsService == null)
            {
                ttsService = FindObjectOfType<ClaraTTSService>();
            }

            if (followBehavior == null)
            {
                followBehavior = GetComponentInParent<ClaraFollowBehavior>();
            }
        }

        #endregion

        #region Event Subscriptions

        private void SubscribeToEvents()
        {
            if (chatManager != null)
            {
                chatManager.OnUserMessageSent += HandleMessage;
                chatManager.OnClaraMessageSent += HandleMessage;
                chatManager.OnRemoteUserMessageReceived += HandleMessage;
                chatManager.OnConversationTurnEnded += HandleConversationTurnEnded;
                chatManager.OnClaraStreamingStarted += HandleStreamingStarted;
                chatManager.OnClaraStreamingToken += HandleStreamingToken;
                chatManager.OnClaraStreamingSegmentEnded += HandleSegmentEnded;
                chatManager.OnConversationRestarted += HandleConversationRestarted;
            }

            if (chatUI != null)
            {
                chatUI.OnChatOpened += HandleChatOpened;
                chatUI.OnChatClosed += HandleChatClosed;
            }

            // Voice toggle changes from 2D UI need to sync to World UI mute button
            if (ttsService != null)
            {
                ttsService.OnVoiceToggleChanged += HandleVoiceToggleChanged;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (chatManager != null)
            {
                chatManager.OnUserMessageSent -= HandleMessage;
                chatManager.OnClaraMessageSent -= HandleMessage;
                chatManager.OnRemoteUserMessageReceived -= HandleMessage;
                chatManager.OnConversationTurnEnded -= HandleConversationTurnEnded;
                chatManager.OnClaraStreamingStarted -= HandleStreamingStarted;
                chatManager.OnClaraStreamingToken -= HandleStreamingToken;
                chatManager.OnClaraStreamingSegmentEnded -= HandleSegmentEnded;
                chatManager.OnConversationRestarted -= HandleConversationRestarted;
            }

            if (chatUI != null)
            {
                chatUI.OnChatOpened -= HandleChatOpened;
                chatUI.OnChatClosed -= HandleChatClosed;
            }

            if (ttsService != null)
            {
                ttsService.OnVoiceToggleChanged -= HandleVoiceToggleChanged;
            }
        }

        #endregion

        #region UI State

        /// <summary>
        /// Updates visibility based on device support and 2D UI state.
        /// Desktop/non-VR: visible only when the 2D Chat UI is closed.
        /// VR: always visible (primary interface).
        /// </summary>
        private void UpdateVisibility()
        {
            if (worldCanvas == null)
            {
                return;
            }

            bool isVR = UnityEngine.XR.XRSettings.isDeviceActive;
            bool is2DChatOpen = chatUI != null && chatUI.IsChatOpen;

            // VR: always show. Non-VR: show only when 2D chat is closed.
            bool shouldShow = isVR || !is2DChatOpen;

            worldCanvas.gameObject.SetActive(shouldShow);
        }

        #endregion

        #region Chat UI Events

        private void HandleChatOpened()
        {
            UpdateVisibility();
        }

        private void HandleChatClosed()
        {
            UpdateVisibility();
            SyncMuteToggleState();
            SyncPinToggleState();
            RepopulateFromHistory();
        }

        /// <summary>
        /// Handles conversation restart — clears all world UI bubbles and repopulates from history.
        /// </summary>
        private void HandleConversationRestarted()
        {
            RepopulateFromHistory();
        }

        #endregion

        #region Message Display

        private void HandleMessage(ClaraChatMessage message)
        {
            // Empty messages never get a bubble; streaming placeholders start empty and fill
            // through tokens.
            if (string.IsNullOrEmpty(message.Content))
            {
                return;
            }

            // Avatar-only mode: Speech clips are avatar-specific.
            // Stationary avatar only shows its own clips, in-hand avatar only shows its own.
            if (message.IsSpeechClip && isStationaryAvatar != message.IsForStationaryClara)
            {
                return;
            }

            // Skip if our canvas is not visible (e.g. avatar-only mode hides shared UI bubbles)
            if (worldCanvas == null || !worldCanvas.gameObject.activeInHierarchy)
            {
                return;
            }

            // Clara's complete message (non-streaming, e.g. speech clips) while a streaming
            // bubble is active: the streaming bubble already covers this text via tokens,
            // so finalize it instead of creating a duplicate bubble.
            if (!message.IsFromUser && streamingBubble != null)
            {
                FinalizeStreamingBubble();
                return;
            }

            AddBubble(message);
        }

        #endregion

        #region Streaming Display

        private void HandleStreamingStarted()
        {
            if (worldCanvas == null || !worldCanvas.gameObject.activeInHierarchy)
            {
                return;
            }

            // Enforce the 2-bubble cap BEFORE creating the new bubble. AddBubble's
            // cap check reads activeBubbles.Count, but a streaming bubble isn't in
            // the list until it's created — so without this eviction, every turn
            // creates a stacked bubble. Check count >= cap (not ==) so a duplicate
            // event can't push the UI past its target state.
            while (activeBubbles.Count >= MaxVisibleBubbles)
            {
                ActiveBubble oldest = activeBubbles[0];
                activeBubbles.RemoveAt(0);
                StartFadeOut(oldest);
            }

            // Create a placeholder bubble immediately, before tokens arrive.
            ClaraChatMessage streamingMessage = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, "");
            ClaraWorldMessageBubble bubble = Instantiate(messageBubblePrefab, messageContainer);
            bubble.Initialize(streamingMessage);

            streamingBubble = new ActiveBubble
            {
                Bubble = bubble,
                RectTransform = bubble.GetComponent<RectTransform>(),
                CanvasGroup = bubble.GetComponent<CanvasGroup>(),
                TargetY = 0f
            };

            // The streaming bubble joins the list with no lifetime coroutine, so it never expires
            // while tokens arrive; its lifetime starts only when it is finalized.
            activeBubbles.Add(streamingBubble);
            RecalculateBubblePositions();

            Log("Streaming bubble created");
        }

        private void HandleStreamingToken(string token)
        {
            if (streamingBubble == null || streamingBubble.Bubble == null)
            {
                return;
            }

            streamingBubble.Bubble.AppendText(token);
        }

        private void FinalizeStreamingBubble()
        {
            // Callers must check streamingBubble for null first; this method dereferences it
            // without a check.
            if (streamingBubble.Bubble != null)
            {
                streamingBubble.Bubble.TrimTrailingWhitespace();
            }

            // The full messageLifetime starts at finalization, not at the start of streaming, so a
            // reply that streamed for 10 s with a 60 s lifetime stays visible about 70 s in total.
            streamingBubble.LifetimeCoroutine = StartCoroutine(
                BubbleLifetimeCoroutine(streamingBubble, messageLifetime));

            Log("Streaming bubble finalized");
            streamingBubble = null;
        }

        /// <summary>
        /// Handles streaming segment end. Finalizes the current streaming bubble and
        /// creates a new one so Clara's second thought appears as a separate, stacked bubble.
        /// </summary>
        private void HandleSegmentEnded()
        {
            if (streamingBubble == null)
            {
                return;
            }

            // When the canvas is hidden the old streaming bubble is left unfinalized and still
            // receives tokens; no lifetime coroutine runs until a later event finalizes or clears
            // it.
            if (worldCanvas == null || !worldCanvas.gameObject.activeInHierarchy)
            {
                // Don't create a new streaming bubble — it would start a lifetime coroutine
                // that silently destroys the bubble in the background.
                return;
            }

            // Finalize the old streaming bubble (starts its lifetime coroutine)
            if (streamingBubble.Bubble != null)
            {
                streamingBubble.Bubble.TrimTrailingWhitespace();
            }

            streamingBubble.LifetimeCoroutine = StartCoroutine(
                BubbleLifetimeCoroutine(streamingBubble, messageLifetime));
            streamingBubble = null;

            // Create a new streaming bubble for the next segment
            HandleStreamingStarted();
        }

        /// <summary>
        /// Handles the end of a conversation turn. Repopulates from history when fewer
        /// bubbles are visible than the recent non-expired messages (up to MaxVisibleBubbles).
        /// </summary>
        private void HandleConversationTurnEnded()
        {
            if (worldCanvas == null || !worldCanvas.gameObject.activeInHierarchy)
            {
                return;
            }

            if (chatManager == null)
            {
                return;
            }

            // Count how many world-visible messages we should have
            List<ClaraChatMessage> history = chatManager.GetConversationHistory();
            int expectedVisible = 0;
            // Counts from newest to oldest and stops at the cap, so the loop never looks at more
            // history than the number of bubbles that can be shown.
            for (int i = history.Count - 1; i >= 0 && expectedVisible < MaxVisibleBubbles; i--)
            {
                if (!string.IsNullOrEmpty(history[i].Content) &&
                    GetRemainingLifetime(history[i]) > 0f)
                {
                    expectedVisible++;
                }
            }

            // If we have fewer bubbles than expected, repopulate to restore them
            if (activeBubbles.Count < expectedVisible)
            {
                Log($"Turn ended with {activeBubbles.Count}/{expectedVisible} bubbles, repopulating");
                RepopulateFromHistory();
            }
        }

        #endregion

        #region Bubble Management

        /// <summary>
        /// Calculates how much lifetime a message has remaining.
        /// Returns zero or negative if the message has already expired.
        /// </summary>
        private float GetRemainingLifetime(ClaraChatMessage message)
        {
            // Timestamps are compared against local DateTime.Now, so a message stamped in the
            // future has more than messageLifetime remaining.
            float age = (float)(DateTime.Now - message.Timestamp).TotalSeconds;
            return messageLifetime - age;
        }

        private void AddBubble(ClaraChatMessage message)
        {
            if (messageBubblePrefab == null || messageContainer == null)
            {
                return;
            }

            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // Skip already-expired messages (e.g. when restarting app with old history)
            float remainingLifetime = GetRemainingLifetime(message);
            // Zero or negative lifetime means expired. This also keeps WaitForSecondsRealtime from
            // getting a non-positive duration.
            if (remainingLifetime <= 0f)
            {
                return;
            }

            // Enforce max visible bubbles cap: remove oldest from the list and fade it out so
            // new bubbles slide smoothly into existing positions via RecalculateBubblePositions.
            while (activeBubbles.Count >= MaxVisibleBubbles)
            {
                ActiveBubble oldest = activeBubbles[0];
                activeBubbles.RemoveAt(0);
                StartFadeOut(oldest);
            }

            ClaraWorldMessageBubble bubbleObj = Instantiate(messageBubblePrefab, messageContainer);
            bubbleObj.Initialize(message);

            ActiveBubble ab = new ActiveBubble
            {
                Bubble = bubbleObj,
                RectTransform = bubbleObj.GetComponent<RectTransform>(),
                CanvasGroup = bubbleObj.GetComponent<CanvasGroup>(),
                TargetY = 0f
            };

            // Each bubble gets only its remaining lifetime, so a message 45 s old with a 60 s
            // lifetime is shown for 15 s more.
            ab.LifetimeCoroutine = StartCoroutine(BubbleLifetimeCoroutine(ab, remainingLifetime));
            activeBubbles.Add(ab);

            Log($"Added bubble (remaining={remainingLifetime:F1}s): {message.Content.Substring(0, Math.Min(30, message.Content.Length))}...");
        }

        /// <summary>
        /// Recalculates target Y positions for all bubbles. Newest bubble at Y=0,
        /// older bubbles above with spacing.
        /// </summary>
        private void RecalculateBubblePositions()
        {
            float currentY = 0f;

            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                activeBubbles[i].TargetY = currentY;

                float height = 0f;
                if (activeBubbles[i].RectTransform != null)
                {
                    height = activeBubbles[i].RectTransform.rect.height;
                }

                currentY += height + bubbleSpacing;
            }
        }

        private IEnumerator BubbleLifetimeCoroutine(ActiveBubble bubble, float lifetime)
        {
            yield return new WaitForSecondsRealtime(lifetime);

            // Remove is a no-op if eviction already took this bubble out of the list; StartFadeOut
            // then restarts the fade from the current alpha.
            activeBubbles.Remove(bubble);
            StartFadeOut(bubble);
            // RecalculateBubblePositions will be called next LateUpdate
            // and remaining bubbles will lerp toward their new positions
        }

        private void StartFadeOut(ActiveBubble bubble)
        {
            // The lifetime coroutine is stopped first so that, when eviction triggers the fade,
            // the lifetime timer cannot later fire and fade the bubble again.
            if (bubble.LifetimeCoroutine != null)
            {
                StopCoroutine(bubble.LifetimeCoroutine);
                bubble.LifetimeCoroutine = null;
            }

            if (bubble.FadeCoroutine != null)
            {
                StopCoroutine(bubble.FadeCoroutine);
            }

            bubble.FadeCoroutine = StartCoroutine(FadeOutCoroutine(bubble));
        }

        private IEnumerator FadeOutCoroutine(ActiveBubble bubble)
        {
            // A prefab without a CanvasGroup cannot fade, so the bubble is destroyed at once.
            if (bubble.CanvasGroup == null)
            {
                if (bubble.Bubble != null)
                {
                    Destroy(bubble.Bubble.gameObject);
                }
                yield break;
            }

            float elapsed = 0f;
            float startAlpha = bubble.CanvasGroup.alpha;

            // Unscaled time keeps the fade running while Time.timeScale is 0; a zero
            // fadeOutDuration skips the loop and destroys the bubble at once.
            while (elapsed < fadeOutDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / fadeOutDuration);
                bubble.CanvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, t);
                yield return null;
            }

            if (bubble.Bubble != null)
            {
                Destroy(bubble.Bubble.gameObject);
            }
        }

        /// <summary>
        /// Repopulates speech bubbles from conversation history.
        /// Called when the 2D UI closes to restore avatar speech display.
        /// </summary>
        private void RepopulateFromHistory()
        {
            if (chatManager == null || messageBubblePrefab == null || messageContainer == null)
            {
                return;
            }

            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            if (messageContainer != null && !messageContainer.gameObject.activeInHierarchy)
            {
                return;
            }

            // Clearing first makes repopulating idempotent: calling it twice yields the same
            // bubbles, not duplicates.
            ClearAllBubbles();

            List<ClaraChatMessage> history = chatManager.GetConversationHistory();

            // Find the last MaxVisibleBubbles non-expired messages
            List<ClaraChatMessage> messagesToShow = new List<ClaraChatMessage>();
            for (int i = history.Count - 1; i >= 0 && messagesToShow.Count < MaxVisibleBubbles; i--)
            {
                ClaraChatMessage msg = history[i];
                if (string.IsNullOrEmpty(msg.Content))
                {
                    continue;
                }
                if (GetRemainingLifetime(msg) <= 0f)
                {
                    continue;
                }
                // Insert at 0 restores oldest-first order, which AddBubble and the layout expect.
                messagesToShow.Insert(0, msg);
            }

            foreach (ClaraChatMessage msg in messagesToShow)
            {
                AddBubble(msg);
            }

            // Snap bubbles to their target positions instead of lerping there
            foreach (ActiveBubble bubble in activeBubbles)
            {
                if (bubble.RectTransform != null)
                {
                    Vector2 pos = bubble.RectTransform.anchoredPosition;
                    pos.y = bubble.TargetY;
                    bubble.RectTransform.anchoredPosition = pos;
                }
            }
        }

        private void ClearAllBubbles()
        {
            foreach (ActiveBubble bubble in activeBubbles)
            {
                if (bubble.LifetimeCoroutine != null)
                {
                    StopCoroutine(bubble.LifetimeCoroutine);
                }

                if (bubble.FadeCoroutine != null)
                {
                    StopCoroutine(bubble.FadeCoroutine);
                }

                if (bubble.Bubble != null)
                {
                    Destroy(bubble.Bubble.gameObject);
                }
            }

            activeBubbles.Clear();
            streamingBubble = null;

            // Also destroy any rogue bubbles directly in messageContainer (orphaned UI)
            if (messageContainer != null)
            {
                // Destroys every child of the container, not only tracked bubbles, so the
                // container must hold bubbles only; Destroy is deferred to the end of the frame.
                for (int i = messageContainer.childCount - 1; i >= 0; i--)
                {
                    Destroy(messageContainer.GetChild(i).gameObject);
                }
            }
        }

        #endregion

        #region Button Listeners

        private void SetupButtons()
        {
            if (micButton != null)
            {
                AddEventTriggerEntry(micButton, EventTriggerType.PointerDown,
                    _ => HandleMicPointerDown());
                AddEventTriggerEntry(micButton, EventTriggerType.PointerUp,
                    _ => HandleMicPointerUp());
            }

            if (muteToggle != null)
            {
                muteToggle.onValueChanged.AddListener(HandleMuteToggleChanged);
            }

            if (skipButton != null)
            {
                AddEventTriggerEntry(skipButton, EventTriggerType.PointerDown,
                    _ => HandleSkipPointerDown());
            }

            if (pinToggle != null)
            {
                pinToggle.onValueChanged.AddListener(HandlePinToggleChanged);

                // Hide pin toggle for the stationary avatar — it never moves
                pinToggle.gameObject.SetActive(!isStationaryAvatar);
            }
        }

        private void RemoveButtonListeners()
        {
            if (micButton != null)
            {
                EventTrigger trigger = micButton.GetComponent<EventTrigger>();
                if (trigger != null)
                {
                    // Clears every entry on the trigger, including any added outside this class.
                    trigger.triggers.Clear();
                }
            }

            if (muteToggle != null)
            {
                muteToggle.onValueChanged.RemoveListener(HandleMuteToggleChanged);
            }

            if (skipButton != null)
            {
                EventTrigger trigger = skipButton.GetComponent<EventTrigger>();
                if (trigger != null)
                {
                    trigger.triggers.Clear();
                }
            }

            if (pinToggle != null)
            {
                pinToggle.onValueChanged.RemoveListener(HandlePinToggleChanged);
            }
        }

        /// <summary>
        /// Adds an EventTrigger entry to a component for the specified event type.
        /// </summary>
        private void AddEventTriggerEntry(Component target, EventTriggerType eventType, UnityEngine.Events.UnityAction<BaseEventData> callback)
        {
            EventTrigger trigger = target.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = target.gameObject.AddComponent<EventTrigger>();
            }

            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = eventType };
            entry.callback.AddListener(callback);
            trigger.triggers.Add(entry);
        }

        #endregion

        #region Button Events

        private void SetupButtonBarHover()
        {
            if (buttonBarCanvasGroup != null)
            {
                buttonBarCanvasGroup.alpha = 0f;
                buttonBarCanvasGroup.interactable = false;
            }

            if (buttonBarHoverTarget == null)
            {
                return;
            }

            EventTrigger hover = buttonBarHoverTarget.GetComponent<EventTrigger>();
            if (hover == null)
            {
                hover = buttonBarHoverTarget.gameObject.AddComponent<EventTrigger>();
            }

            EventTrigger.Entry enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => isButtonBarHovered = true);
            hover.triggers.Add(enter);

            EventTrigger.Entry exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => isButtonBarHovered = false);
            hover.triggers.Add(exit);
        }

        /// <summary>
        /// Shows the button bar when hovered or during STT recording.
        /// Always hidden for the stationary avatar while event processing is inactive.
        /// </summary>
        private void UpdateButtonBarVisibility()
        {
            if (buttonBarCanvasGroup == null)
            {
                return;
            }

            bool isStationaryAmbient = isStationaryAvatar && !isEventProcessingActive;
            bool sttActive = sttService != null && sttService.IsRecording;
            bool targetVisible = !isStationaryAmbient && (isButtonBarHovered || sttActive);
            float targetAlpha = targetVisible ? 1f : 0f;

            // Clamped to avoid dividing by zero; the alpha moves linearly, so 0.3 s gives 1/0.3
            // alpha per second.
            float fadeDuration = Mathf.Max(buttonBarFadeDuration, 0.001f);
            float fadeSpeed = 1f / fadeDuration;
            buttonBarCanvasGroup.alpha = Mathf.MoveTowards(
                buttonBarCanvasGroup.alpha,
                targetAlpha,
                Time.unscaledDeltaTime * fadeSpeed);

            // Buttons only take input once the bar is more than half visible, so a faded-out bar
            // cannot be clicked.
            buttonBarCanvasGroup.interactable = buttonBarCanvasGroup.alpha > 0.5f;
        }

        /// <summary>
        /// Hybrid tap/hold: starts recording immediately, updates UI state.
        /// </summary>
        private void HandleMicPointerDown()
        {
            if (sttService == null)
            {
                return;
            }

            isMicPointerDown = true;

            HybridMicButton.MicAction action = hybridMic.HandlePointerDown(
                sttService.IsRecording, sttService.IsProcessing);
            ExecuteMicAction(action);
        }

        /// <summary>
        /// Hybrid tap/hold: hold releases stop, below threshold enters tap-toggle, in tap-toggle stops.
        /// </summary>
        private void HandleMicPointerUp()
        {
            if (sttService == null)
            {
                return;
            }

            if (!isMicPointerDown)
            {
                return;
            }

            // Cleared before asking the state machine so a second PointerUp without a matching
            // PointerDown returns early above and cannot stop or cancel a recording twice.
            isMicPointerDown = false;

            HybridMicButton.MicAction action = hybridMic.HandlePointerUp(
                sttService.IsRecording, sttService.RecordingDuration,
                sttService.MinimumRecordingDuration);
            ExecuteMicAction(action);
        }

        /// <summary>
        /// Executes a mic action from the hybrid tap/hold state machine.
        /// </summary>
        private void ExecuteMicAction(HybridMicButton.MicAction action)
        {
            switch (action)
            {
                case HybridMicButton.MicAction.StartRecording:
                    if (suppressSTTAutoSubmit)
                    {
                        // Must be called before StartRecording so the suppression applies to this
                        // recording.
                        sttService.SuppressNextAutoSubmit();
                    }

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

        private void HandleMuteToggleChanged(bool isOn)
        {
            if (ttsService == null)
            {
                return;
            }

            // Compared before toggling so that a value already matching TTS does not flip it back.
            if (ttsService.IsVoiceEnabled != isOn)
            {
                ttsService.ToggleVoice();
            }
        }

        private void HandleSkipPointerDown()
        {
            if (ttsService != null && ttsService.IsPlaying)
            {
                ttsService.Skip();
            }
        }

        private void HandlePinToggleChanged(bool isOn)
        {
            if (followBehavior != null)
            {
                followBehavior.IsPinned = isOn;
            }
        }

        private void SyncPinToggleState()
        {
            if (pinToggle == null)
            {
                return;
            }

            bool isPinned = followBehavior != null && followBehavior.IsPinned;
            // Setting isOn fires HandlePinToggleChanged, which writes back the same pin value.
            pinToggle.isOn = isPinned;
        }

        /// <summary>
        /// Called when TTS voice toggle changes from any source (audio button, Clear History, or this mute button).
        /// Syncs the mute toggle without triggering ToggleVoice to avoid a feedback loop.
        /// </summary>
        private void HandleVoiceToggleChanged(bool isEnabled)
        {
            SyncMuteToggleState();
        }

        /// <summary>
        /// Syncs the mute toggle visual state from TTS service without triggering ToggleVoice.
        /// Toggle = ON when voice is enabled.
        /// </summary>
        private void SyncMuteToggleState()
        {
            if (muteToggle == null)
            {
                return;
            }

            bool voiceEnabled = ttsService != null && ttsService.IsVoiceEnabled;

            // Temporarily remove listener to avoid triggering ToggleVoice
            muteToggle.onValueChanged.RemoveListener(HandleMuteToggleChanged);
            // Listener removed around the assignment so setting isOn does not re-enter
            // HandleMuteToggleChanged.
            muteToggle.isOn = voiceEnabled;
            muteToggle.onValueChanged.AddListener(HandleMuteToggleChanged);
        }

        #endregion

        #region Utility

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraWorldUI] {message}");
            }
        }

        #endregion
    }
}
