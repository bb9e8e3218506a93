/*
 * Shows a spinner while a chat turn is in progress and animates its fill so the user can tell
 * "thinking" from "responding". Chat-manager and TTS events move the state: turn start goes to
 * Thinking; the first streamed token goes to Responding only when voice is off; speech start goes
 * to Responding; voice switched off or turn end goes to Idle. Every state write calls ApplyState,
 * which shows or hides the spinner and resets the fill when hidden. Update animates only while
 * visible. isSubscribed tracks whether handlers are attached, so the setters can move them and
 * OnEnable/OnDisable pair up.
 */
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Clara.TTS;

namespace Melritec.Spaces.Clara.Avatar
{
    public class ClaraThinkingIndicator : MonoBehaviour
    {
        public enum ThinkingState { Idle, Thinking, Responding }

        [Header("References")]
        [SerializeField] private ClaraChatManager chatManager;
        [SerializeField] private ClaraTTSService ttsService;
        [SerializeField] private GameObject spinnerObject;
        [SerializeField] private Image spinnerImage;

        [Header("Rotation")]
        [SerializeField] private float thinkingRotationSpeed = -180f;
        [SerializeField] private float respondingRotationSpeed = 180f;

        private ThinkingState currentState = ThinkingState.Idle;
        private bool suppressVisuals;
        /// <summary>
        /// Guards against attaching handlers twice and tells the setters whether the handlers need
        /// moving to a replacement.
        /// </summary>
        private bool isSubscribed;
        /// <summary>
        /// Radians kept within 0 to 2π and reset to 0 whenever the spinner is hidden.
        /// </summary>
        private float fillPhase;

        public ThinkingState CurrentState
        {
            get => currentState;
            set
            {
                currentState = value;
                // ApplyState runs even when the value is unchanged, so reassigning the same state
                // re-applies visibility.
                ApplyState();
            }
        }

        /// <summary>
        /// When true, the indicator stays in its current logical state but
        /// hides its visuals. Used to defer rendering until the chat bubble
        /// transition has completed.
        /// </summary>
        public bool SuppressVisuals
        {
            get => suppressVisuals;
            set
            {
                suppressVisuals = value;
                if (value || currentState != ThinkingState.Idle)
                {
                    // Hiding is applied at once. Clearing the flag during an active turn shows
                    // the spinner again right away, since Update does not reactivate it.
                    ApplyState();
                }
            }
        }

        public void SetTTSService(ClaraTTSService service)
        {
            // Replace the Inspector-assigned TTS service, moving any active subscriptions.
            if (ttsService == service) return;
            if (isSubscribed && ttsService != null)
            {
                ttsService.OnSpeechStarted -= HandleTtsPlaybackStarted;
                ttsService.OnVoiceToggleChanged -= HandleVoiceToggleChanged;
            }
            ttsService = service;
            if (isSubscribed && ttsService != null)
            {
                ttsService.OnSpeechStarted += HandleTtsPlaybackStarted;
                ttsService.OnVoiceToggleChanged += HandleVoiceToggleChanged;
            }
        }

        /// <summary>
        /// Replace the Inspector-assigned chat manager.
        /// No-op when unchanged; a changed manager re-subscribes.
        /// </summary>
        public void SetChatManager(ClaraChatManager manager)
        {
            if (chatManager == manager) return;
            // Runs before the assignment so the handlers come off the old manager; doing it
            // afterwards would leave them attached to the old one.
            UnsubscribeFromEvents();
            chatManager = manager;
            if (chatManager != null && isActiveAndEnabled) SubscribeToEvents();
            else CurrentState = ThinkingState.Idle;
        }

        private void Awake()
        {
            if (spinnerObject != null)
            {
                // The spinner starts hidden because ApplyState is not called until the first state
                // change.
                spinnerObject.SetActive(false);
            }
        }

        private void OnEnable()
        {
            if (chatManager != null)
            {
                SubscribeToEvents();
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromEvents();
            // A re-enable therefore never resumes a stale spinner; SubscribeToEvents restores
            // Thinking or Responding if the manager still reports an active turn.
            currentState = ThinkingState.Idle;
            ApplyState();
        }

        private void OnDestroy()
        {
            // After OnDisable has run, this is a no-op because isSubscribed is already false.
            UnsubscribeFromEvents();
        }

        private void Update()
        {
            if (suppressVisuals || currentState == ThinkingState.Idle) return;

            // The fill grows from empty to full and shrinks back once per cycle,
            // mirrored horizontally for the second half.
            float speed = currentState == ThinkingState.Thinking
                ? thinkingRotationSpeed
                : respondingRotationSpeed;

            if (spinnerImage != null)
            {
                // For example, 180 degrees per second gives 0.5 cycles per second, so the phase
                // gains π radians per second (about 0.052 per frame at 60 fps).
                float progressPerSecond = Mathf.Abs(speed) / 360f;
                fillPhase += progressPerSecond * Time.deltaTime * Mathf.PI * 2f;
                if (fillPhase > Mathf.PI * 2f)
                {
                    // Subtracting rather than zeroing keeps the overshoot, so the cycle stays
                    // smooth as long as less than one cycle passes per frame.
                    fillPhase -= Mathf.PI * 2f;
                }

                bool isSecondHalf = fillPhase > Mathf.PI;
                // Thinking mirrors during the second half and Responding during the first, so the
                // two states sweep in opposite directions.
                bool flipHorizontally = currentState == ThinkingState.Thinking
                    ? isSecondHalf
                    : !isSecondHalf;

                Vector3 localEuler = spinnerImage.transform.localEulerAngles;
                localEuler.y = flipHorizontally ? 180f : 0f;
                spinnerImage.transform.localEulerAngles = localEuler;
                // Phase 0 gives fill 0, π/2 gives 0.5, π gives 1 and 3π/2 gives 0.5 again, so the
                // fill grows and shrinks smoothly.
                spinnerImage.fillAmount = (1f - Mathf.Cos(fillPhase)) * 0.5f;
            }
        }

        private void ApplyState()
        {
            bool shouldShow = !suppressVisuals && currentState != ThinkingState.Idle;

            if (spinnerObject != null)
            {
                spinnerObject.SetActive(shouldShow);
            }

            if (!shouldShow)
            {
                // Resetting here makes the next appearance start from an empty fill.
                fillPhase = 0f;
                if (spinnerImage != null)
                {
                    spinnerImage.fillAmount = 0f;
                }
                if (spinnerObject != null)
                {
                    spinnerObject.transform.localRotation = Quaternion.identity;
                }
            }
        }

        private void SubscribeToEvents()
        {
            if (isSubscribed || chatManager == null) return;

            chatManager.OnConversationTurnStarted += HandleTurnStarted;
            chatManager.OnClaraStreamingToken += HandleFirstStreamingToken;
            chatManager.OnConversationTurnEnded += HandleTurnEnded;
            // TTS handlers attach only if a service is present now; a service supplied later
            // through SetTTSService is attached there.
            if (ttsService != null)
            {
                ttsService.OnSpeechStarted += HandleTtsPlaybackStarted;
                ttsService.OnVoiceToggleChanged += HandleVoiceToggleChanged;
            }
            isSubscribed = true;
            // This syncs the state when subscribing mid-turn: it is Responding if tokens are
            // already streaming, otherwise Thinking.
            if (chatManager.IsConversationActive)
            {
                CurrentState = chatManager.IsStreaming ? ThinkingState.Responding : ThinkingState.Thinking;
            }
        }

        private void UnsubscribeFromEvents()
        {
            if (!isSubscribed || chatManager == null) return;

            chatManager.OnConversationTurnStarted -= HandleTurnStarted;
            chatManager.OnClaraStreamingToken -= HandleFirstStreamingToken;
            chatManager.OnConversationTurnEnded -= HandleTurnEnded;
            if (ttsService != null)
            {
                ttsService.OnSpeechStarted -= HandleTtsPlaybackStarted;
                ttsService.OnVoiceToggleChanged -= HandleVoiceToggleChanged;
            }
            isSubscribed = false;
        }

        private void HandleTurnStarted()
        {
            CurrentState = ThinkingState.Thinking;
        }

        private void HandleFirstStreamingToken(string token)
        {
            // While TTS is enabled, keep thinking until the sentence queue actually
            // starts audio playback. With TTS disabled, the first token is visible.
            if (currentState != ThinkingState.Thinking) return;
            if (ttsService == null || !ttsService.IsVoiceEnabled)
            {
                CurrentState = ThinkingState.Responding;
            }
        }

        private void HandleTtsPlaybackStarted()
        {
            // Speech that starts outside Thinking leaves the state unchanged, so Idle is never
            // turned back into Responding.
            if (currentState == ThinkingState.Thinking)
            {
                CurrentState = ThinkingState.Responding;
            }
        }

        private void HandleVoiceToggleChanged(bool enabled)
        {
            // Switching voice off mid-turn hides the spinner until the next turn starts.
            if (!enabled && currentState != ThinkingState.Idle)
            {
                CurrentState = ThinkingState.Idle;
            }
        }

        private void HandleTurnEnded()
        {
            CurrentState = ThinkingState.Idle;
        }
    }
}
