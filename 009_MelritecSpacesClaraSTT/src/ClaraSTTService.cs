/*
 * Turns voice into chat messages. A record button or hotkey calls start and stop a microphone
 * component that Awake adds to this object. When that component reports a finished recording, the
 * audio goes to the transcription client, and the returned text is cleaned, typed into the chat
 * input and submitted. A four-value state gates every public call and drives what the chat input
 * shows. StartRecording and StopRecording only make requests; the moves to Recording and
 * Processing happen in the microphone event handlers, while errors, cancels and finished
 * transcriptions return to Idle.
 */
using System;
using System.Collections;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace Melritec.Spaces.Clara.STT
{
    /// <summary>
    /// Service for Speech-to-Text functionality in Clara.
    /// Enables voice input that gets transcribed and automatically sent to Clara.
    /// </summary>
    public class ClaraSTTService : MonoBehaviour, IClaraSTTEventSource
    {
        /// <summary>
        /// Handed to the microphone component in Awake; its DebugMode flag also turns on Log
        /// output.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private ClaraSTTConfig config;

        /// <summary>
        /// Looked up in the scene when unassigned; if it stays null, input-field updates and
        /// auto-submit are skipped.
        /// </summary>
        [Header("References")]
        [SerializeField] private ClaraChatUI chatUI;

        [Header("UI")]
        [Tooltip("Toggle button for voice recording")]
        [SerializeField] private Button recordButton;
        /// <summary>
        /// These colors are not applied here; they are only exposed through the IdleColor,
        /// RecordingColor and ProcessingColor properties.
        /// </summary>
        [Tooltip("Color when idle (not recording)")]
        [SerializeField] private Color idleColor = Color.white;
        [Tooltip("Color when recording")]
        [SerializeField] private Color recordingColor = Color.red;
        [Tooltip("Color when processing transcription")]
        [SerializeField] private Color processingColor = Color.yellow;

        /// <summary>
        /// Used as the interpolation step in UpdateAmplitudeDisplay; 0.3 gives a rise factor of 0.7
        /// and a fall factor of 0.35.
        /// </summary>
        [Header("Amplitude Visualization")]
        [Tooltip("Smoothing factor for amplitude changes (lower = smoother, 0.1-1.0)")]
        [SerializeField, Range(0.1f, 1.0f)] private float amplitudeSmoothing = 0.3f;
        [Tooltip("Multiplier for amplitude sensitivity (1-100)")]
        [SerializeField, Range(1f, 100f)] private float amplitudeSensitivity = 2.0f;

        /// <summary>
        /// Checked on pointer release and hotkey release; a recording shorter than this is
        /// cancelled instead of transcribed.
        /// </summary>
        [Header("Recording Settings")]
        [Tooltip("Minimum recording duration in seconds. Shorter recordings are ignored.")]
        [SerializeField] private float minimumRecordingDuration = 0.5f;

        [Header("Debug")]
        [SerializeField] private bool debugMode;

        /// <summary>
        /// Created by AddComponent in Awake rather than assigned, so its events are wired before
        /// any button or hotkey can fire.
        /// </summary>
        private ClaraMicrophoneService microphoneService;
        /// <summary>
        /// Optional; used only to open the chat when a hotkey recording starts.
        /// </summary>
        private ClaraChatManager chatManager;
        /// <summary>
        /// Stays null when no gateway config is found; TranscribeAndSubmit then reports an error
        /// for every recording.
        /// </summary>
        private ClaraTranscriptionClient transcriptionClient;
        /// <summary>
        /// A press released within 0.3 seconds switches the button to tap-to-toggle mode; a longer
        /// press works as push-to-talk.
        /// </summary>
        private readonly HybridMicButton hybridMic = new HybridMicButton(0.3f);

        private State currentState = State.Idle;
        /// <summary>
        /// While true, record button presses are ignored so the pointer and the hotkey cannot both
        /// drive one recording.
        /// </summary>
        private bool isHotkeyControlled;
        /// <summary>
        /// Set only when a pointer-down was accepted, so a stray pointer-up (for example one that
        /// started during hotkey control) does nothing.
        /// </summary>
        private bool isRecordPointerDown;
        /// <summary>
        /// One-shot flag: the next successful transcription is still raised through
        /// OnTranscriptionReceived but is not typed into the chat or submitted. Success, errors and
        /// cancels all clear it.
        /// </summary>
        private bool suppressAutoSubmit;
        private Coroutine recordingTimeCoroutine;
        private float smoothedAmplitude;

        public event Action OnRecordingStarted;
        public event Action OnRecordingStopped;
        public event Action<string> OnTranscriptionReceived;
        public event Action<string> OnError;
        public event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;

        /// <summary>
        /// WarmingUp means the microphone start was requested but HandleRecordingStarted has not
        /// confirmed it yet.
        /// </summary>
        private enum State
        {
            Idle,
            WarmingUp,
            Recording,
            Processing
        }

        /// <summary>
        /// The microphone component must exist before Start, because SetupRecordButton reads its
        /// IsMicrophoneAvailable.
        /// </summary>
        private void Awake()
        {
            ValidateReferences();
            InitializeComponents();
        }

        private void Start()
        {
            SetupRecordButton();
            SetupSendButtonInterceptor();
        }

        private void Update()
        {
            UpdateAmplitudeDisplay();

            // Whenever no recording is active, for example after an error or a cancel, stale
            // pointer and toggle state is dropped so it cannot stop or skip the next recording.
            if (currentState != State.Recording && currentState != State.WarmingUp)
            {
                if (isRecordPointerDown)
                {
                    isRecordPointerDown = false;
                }
                if (hybridMic.IsToggleRecording)
                {
                    hybridMic.Reset();
                }
            }
        }

        /// <summary>
        /// Rises follow the input faster than falls. With smoothing 0.3, smoothed 0 and scaled 1,
        /// one frame gives 0.7; if scaled then drops to 0, the next frame gives 0.7 × (1 − 0.35) =
        /// 0.455.
        /// </summary>
        private void UpdateAmplitudeDisplay()
        {
            if (microphoneService == null) return;

            float rawAmplitude = microphoneService.CurrentAmplitude;
            // Raw 0.2 with sensitivity 2 gives 0.4; anything at or above 0.5 clamps to 1.
            float scaledAmplitude = Mathf.Clamp01(rawAmplitude * amplitudeSensitivity);

            if (scaledAmplitude > smoothedAmplitude)
            {
                smoothedAmplitude = Mathf.Lerp(smoothedAmplitude, scaledAmplitude, 1f - amplitudeSmoothing);
            }
            else
            {
                smoothedAmplitude = Mathf.Lerp(smoothedAmplitude, scaledAmplitude, (1f - amplitudeSmoothing) * 0.5f);
            }
        }

        private void OnDestroy()
        {
            // Clears every entry on the button's EventTrigger, not just the two added in
            // SetupRecordButton.
            RemoveRecordButtonListener();
            RemoveSendButtonInterceptor();
            UnsubscribeFromMicrophoneEvents();
        }

        #region Initialization

        private void ValidateReferences()
        {
            if (chatUI == null)
            {
                chatUI = FindObjectOfType<ClaraChatUI>();
                if (chatUI == null)
                {
                    Debug.LogError("[ClaraSTTService] ClaraChatUI not found!");
                }
            }

            // Always searched, even when chatUI was assigned; a null result only disables the
            // chat-manager path in StartHotkeyRecording.
            chatManager = FindObjectOfType<ClaraChatManager>();
        }

        private void InitializeComponents()
        {
            microphoneService = gameObject.AddComponent<ClaraMicrophoneService>();
            if (config != null)
            {
                microphoneService.SetConfig(config);
            }
            microphoneService.OnRecordingStarted += HandleRecordingStarted;
            microphoneService.OnRecordingComplete += HandleRecordingComplete;
            microphoneService.OnRecordingError += HandleRecordingError;
            microphoneService.OnRecordingProgress += HandleRecordingProgress;

            IClaraGatewayConfig gwConfig = null;
            // Scans every MonoBehaviour in the scene and keeps the first one that implements the
            // gateway config interface.
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is IClaraGatewayConfig cfg)
                {
                    gwConfig = cfg;
                    break;
                }
            }

            if (gwConfig != null)
            {
                // The URL and key are read once here; later changes to the config object do not
                // reach the client.
                transcriptionClient = new ClaraTranscriptionClient(
                    gwConfig.ClaraGatewayUrl,
                    gwConfig.ClaraGatewayApiKey,
                    ClaraUserIdentity.GetOrCreate(),
                    debugMode);
            }
            else
            {
                Debug.LogWarning("[ClaraSTTService] No IClaraGatewayConfig found - transcription will not work");
            }
        }

        private void UnsubscribeFromMicrophoneEvents()
        {
            if (microphoneService != null)
            {
                microphoneService.OnRecordingStarted -= HandleRecordingStarted;
                microphoneService.OnRecordingComplete -= HandleRecordingComplete;
                microphoneService.OnRecordingError -= HandleRecordingError;
                microphoneService.OnRecordingProgress -= HandleRecordingProgress;
            }
        }

        #endregion

        #region UI Setup

        /// <summary>
        /// PointerDown and PointerUp entries are used instead of a click, so HybridMicButton can
        /// time how long the button is held. Entries are added to any EventTrigger already on the
        /// button.
        /// </summary>
        private void SetupRecordButton()
        {
            if (recordButton != null)
            {
                var eventTrigger = recordButton.GetComponent<UnityEngine.EventSystems.EventTrigger>();
                if (eventTrigger == null)
                {
                    eventTrigger = recordButton.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
                }

                var pointerDownEntry = new UnityEngine.EventSystems.EventTrigger.Entry
                {
                    eventID = UnityEngine.EventSystems.EventTriggerType.PointerDown
                };
                pointerDownEntry.callback.AddListener((_) => HandleRecordPointerDown());
                eventTrigger.triggers.Add(pointerDownEntry);

                var pointerUpEntry = new UnityEngine.EventSystems.EventTrigger.Entry
                {
                    eventID = UnityEngine.EventSystems.EventTriggerType.PointerUp
                };
                pointerUpEntry.callback.AddListener((_) => HandleRecordPointerUp());
                eventTrigger.triggers.Add(pointerUpEntry);

                // Depends on Awake having created microphoneService.
                if (!microphoneService.IsMicrophoneAvailable)
                {
                    recordButton.interactable = false;
                    Log("Record button disabled - no microphone available");
                }
            }
        }

        private void RemoveRecordButtonListener()
        {
            if (recordButton != null)
            {
                var eventTrigger = recordButton.GetComponent<UnityEngine.EventSystems.EventTrigger>();
                if (eventTrigger != null)
                {
                    eventTrigger.triggers.Clear();
                }
            }
        }

        private void SetupSendButtonInterceptor()
        {
            if (chatUI != null)
            {
                // Replaces any interceptor already assigned on the chat UI.
                chatUI.OnSendButtonIntercepted = HandleSendButtonIntercepted;
            }
        }

        private void RemoveSendButtonInterceptor()
        {
            if (chatUI != null)
            {
                chatUI.OnSendButtonIntercepted = null;
            }
        }

        /// <summary>
        /// Returns true only when the click was used to stop a recording; the transcript, not the
        /// placeholder text, then becomes the submitted message.
        /// </summary>
        private bool HandleSendButtonIntercepted()
        {
            if (currentState == State.Recording ||
                currentState == State.WarmingUp)
            {
                Log("Send button clicked during recording - stopping recording");
                StopRecording();
                return true;
            }
            return false;
        }

        #endregion

        #region Hybrid Hold/Toggle Handlers

        private void HandleRecordPointerDown()
        {
            if (isHotkeyControlled)
            {
                Log("Ignoring click - hotkey is controlling recording");
                return;
            }

            // Marked before asking HybridMicButton, so the matching pointer-up is handled even
            // when the press results in no action.
            isRecordPointerDown = true;

            var action = hybridMic.HandlePointerDown(
                IsRecording,
                currentState == State.Processing);

            ExecuteRecordAction(action);
        }

        private void HandleRecordPointerUp()
        {
            // Ignores releases whose press was rejected because of hotkey control or that were
            // already cleared by Update.
            if (!isRecordPointerDown) return;
            isRecordPointerDown = false;

            var action = hybridMic.HandlePointerUp(
                IsRecording,
                RecordingDuration,
                minimumRecordingDuration);

            ExecuteRecordAction(action);
        }

        /// <summary>
        /// MicAction.None falls through without any effect.
        /// </summary>
        private void ExecuteRecordAction(HybridMicButton.MicAction action)
        {
            switch (action)
            {
                case HybridMicButton.MicAction.StartRecording:
                    StartRecording();
                    break;
                case HybridMicButton.MicAction.StopRecording:
                    StopRecording();
                    break;
                case HybridMicButton.MicAction.CancelRecording:
                    CancelRecording();
                    break;
            }
        }

        #endregion

        #region Recording Control

        /// <summary>
        /// Starts voice recording.
        /// </summary>
        public void StartRecording()
        {
            // Only allowed from Idle. WarmingUp is set before the microphone call, so a second
            // press during warm-up is rejected. OnRecordingStarted fires at request time, before
            // the microphone confirms.
            if (currentState != State.Idle)
            {
                Log($"Cannot start recording - current state: {currentState}");
                return;
            }

            currentState = State.WarmingUp;
            UpdateInputFieldState();

            OnRecordingStarted?.Invoke();
            microphoneService.StartRecording();
        }

        /// <summary>
        /// Stops voice recording and triggers transcription.
        /// </summary>
        public void StopRecording()
        {
            // Also allowed while WarmingUp. The state is not changed here; HandleRecordingComplete
            // or HandleRecordingError moves it on.
            if (currentState != State.Recording &&
                currentState != State.WarmingUp)
            {
                Log($"Cannot stop recording - current state: {currentState}");
                return;
            }

            microphoneService.StopRecording();
        }

        private void HandleRecordingStarted()
        {
            // The timer coroutine is started only here, because its loop runs only while the state
            // is Recording.
            currentState = State.Recording;
            UpdateInputFieldState();
            recordingTimeCoroutine = StartCoroutine(UpdateRecordingTimeCoroutine());
            Log("Mic ready — recording started");
        }

        private void HandleRecordingComplete(byte[] audioData)
        {
            // Processing is set before UpdateInputFieldState so the input shows the transcribing
            // text and stays disabled until TranscribeAndSubmit ends.
            currentState = State.Processing;
            StopRecordingTimeCoroutine();
            UpdateInputFieldState();
            OnRecordingStopped?.Invoke();
            Log($"Recording complete, {audioData.Length} bytes");
            StartCoroutine(TranscribeAndSubmit(audioData));
        }

        private void HandleRecordingError(string error)
        {
            currentState = State.Idle;
            // The suppress flag is cleared so it does not carry over to a later, unrelated
            // recording.
            suppressAutoSubmit = false;
            StopRecordingTimeCoroutine();
            UpdateInputFieldState();
            OnError?.Invoke(error);
            Debug.LogError($"[ClaraSTTService] Recording error: {error}");
        }

        /// <summary>
        /// Progress reports are received but not used.
        /// </summary>
        private void HandleRecordingProgress(float progress) { }

        #endregion

        #region Transcription

        private IEnumerator TranscribeAndSubmit(byte[] audioData)
        {
            // Missing client goes through the normal error path, so the state still returns to
            // Idle.
            if (transcriptionClient == null)
            {
                HandleTranscriptionError("Transcription client not initialized");
                yield break;
            }

            string transcribedText = null;
            string error = null;

            // On a 429 the client invokes the limit callback and then the error callback, so the
            // error branch below still runs after OnLimitReached.
            yield return transcriptionClient.Transcribe(
                audioData,
                (text) => { transcribedText = text; },
                (err) => { error = err; },
                (limitError) =>
                {
                    Debug.LogWarning($"[ClaraSTTService] Usage limit reached ({limitError.type}): retry in {limitError.retry_after_seconds}s");
                    OnLimitReached?.Invoke(limitError);
                });

            if (!string.IsNullOrEmpty(error))
            {
                HandleTranscriptionError(error);
                yield break;
            }

            if (string.IsNullOrWhiteSpace(transcribedText))
            {
                HandleTranscriptionError(ClaraStrings.Get("Clara.Stt.NoSpeech"));
                yield break;
            }

            // Sanitizing can remove every character, for example a transcript made only of emoji,
            // which is reported as not recognized rather than sent.
            transcribedText = SanitizeTranscription(transcribedText);
            if (string.IsNullOrWhiteSpace(transcribedText))
            {
                HandleTranscriptionError(ClaraStrings.Get("Clara.Stt.NotRecognized"));
                yield break;
            }

            Log($"Transcription successful: {transcribedText}");

            // Raised even when auto-submit is suppressed.
            OnTranscriptionReceived?.Invoke(transcribedText);

            // Idle must be applied before SetInputText, because the Idle branch of
            // UpdateInputFieldState clears the input and would otherwise wipe the transcript.
            currentState = State.Idle;
            UpdateInputFieldState();

            if (suppressAutoSubmit)
            {
                suppressAutoSubmit = false;
            }
            else if (chatUI != null)
            {
                chatUI.SetInputText(transcribedText);
                chatUI.SubmitCurrentInput();
            }
        }

        /// <summary>
        /// Keeps printable ASCII, Latin-1 from the no-break space up, Latin Extended-A and B,
        /// General Punctuation and Arrows, strips everything else (control characters, emoji
        /// surrogates, other scripts), then trims. "Hi 😀" becomes "Hi".
        /// </summary>
        private string SanitizeTranscription(string text)
        {
            return System.Text.RegularExpressions.Regex.Replace(text, @"[^\u0020-\u007E\u00A0-\u00FF\u0100-\u024F\u2000-\u206F\u2190-\u21FF]", "").Trim();
        }

        private void HandleTranscriptionError(string error)
        {
            currentState = State.Idle;
            suppressAutoSubmit = false;

            UpdateInputFieldState();
            OnError?.Invoke(error);
            Debug.LogError($"[ClaraSTTService] Transcription error: {error}");
        }

        #endregion

        #region UI Updates

        /// <summary>
        /// The Idle branch clears the input text, so callers that want to show a transcript must
        /// set it after this call.
        /// </summary>
        private void UpdateInputFieldState()
        {
            if (chatUI == null) return;

            switch (currentState)
            {
                case State.Idle:
                    chatUI.SetInputFieldInteractable(true);
                    chatUI.SetInputEnabled(true);
                    chatUI.SetInputText("");
                    break;

                // The send button stays clickable during recording so it can stop the recording
                // through the interceptor.
                case State.WarmingUp:
                case State.Recording:
                    chatUI.SetInputFieldInteractable(false);
                    chatUI.SetInputText(GetRecordingText());
                    if (chatUI.SendButton != null)
                    {
                        chatUI.SendButton.interactable = true;
                    }
                    break;

                case State.Processing:
                    chatUI.SetInputFieldInteractable(false);
                    chatUI.SetInputEnabled(false);
                    chatUI.SetInputText(ClaraStrings.Get("Clara.Stt.Transcribing"));
                    break;
            }
        }

        /// <summary>
        /// 75.9 seconds floors to 75, shown as the recording label followed by 1:15.
        /// </summary>
        private string GetRecordingText()
        {
            if (microphoneService == null) return ClaraStrings.Get("Clara.Stt.Recording");

            int totalSeconds = Mathf.FloorToInt(microphoneService.RecordingDuration);
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            return $"{ClaraStrings.Get("Clara.Stt.Recording")} {minutes}:{seconds:D2}";
        }

        private void UpdateRecordingTimeDisplay()
        {
            if (currentState == State.Recording && chatUI != null)
            {
                chatUI.SetInputText(GetRecordingText());
                if (chatUI.SendButton != null)
                {
                    chatUI.SendButton.interactable = true;
                }
            }
        }

        /// <summary>
        /// The first update runs right away, then once per second, and the loop exits on its own
        /// once the state leaves Recording.
        /// </summary>
        private IEnumerator UpdateRecordingTimeCoroutine()
        {
            while (currentState == State.Recording)
            {
                UpdateRecordingTimeDisplay();
                yield return new WaitForSeconds(1f);
            }
        }

        private void StopRecordingTimeCoroutine()
        {
            if (recordingTimeCoroutine != null)
            {
                StopCoroutine(recordingTimeCoroutine);
                recordingTimeCoroutine = null;
            }
        }

        #endregion

        #region Event Source Properties

        /// <summary>
        /// IsRecording counts WarmingUp as recording, so callers see a recording as soon as it is
        /// requested.
        /// </summary>
        public bool IsAvailable => microphoneService?.IsMicrophoneAvailable ?? false;
        public bool IsRecording => currentState == State.Recording || currentState == State.WarmingUp;
        public bool IsProcessing => currentState == State.Processing;
        public bool IsHotkeyControlled => isHotkeyControlled;
        public float SmoothedAmplitude => smoothedAmplitude;
        public Color IdleColor => idleColor;
        public Color RecordingColor => recordingColor;
        public Color ProcessingColor => processingColor;
        public float RecordingDuration => microphoneService?.RecordingDuration ?? 0f;
        /// <summary>
        /// Falls back to 20 seconds when no microphone component exists.
        /// </summary>
        public float MaxRecordingSeconds => microphoneService?.MaxRecordingSeconds ?? 20f;
        public float MinimumRecordingDuration => minimumRecordingDuration;

        #endregion

        #region Hotkey Handlers

        public void SuppressNextAutoSubmit()
        {
            suppressAutoSubmit = true;
        }

        /// <summary>
        /// Sets hotkey control before starting, so record button presses are ignored until
        /// StopHotkeyRecording. Opening the chat goes through the chat manager when one was found,
        /// otherwise through the chat UI.
        /// </summary>
        public void StartHotkeyRecording()
        {
            Log("Hotkey held - starting recording");
            isHotkeyControlled = true;

            if (chatManager != null && !chatUI.IsChatOpen)
            {
                chatManager.OpenChat();
            }
            else if (chatUI != null && !chatUI.IsChatOpen)
            {
                chatUI.OpenChat();
            }

            // The hotkey flag stays set even when not Idle, for example while a previous
            // transcription is still processing.
            if (currentState == State.Idle)
            {
                StartRecording();
            }
        }

        public void StartHotkeyRecordingSilent()
        {
            Log("Hotkey held - starting silent recording (no chat open)");
            isHotkeyControlled = true;

            if (currentState == State.Idle)
            {
                StartRecording();
            }
        }

        /// <summary>
        /// The microphone's own duration decides: with a 0.5 s minimum, a 0.3 s hold cancels and a
        /// 1.2 s hold transcribes. Hotkey control is released in every case.
        /// </summary>
        public void StopHotkeyRecording()
        {
            if (currentState == State.Recording || currentState == State.WarmingUp)
            {
                float duration = microphoneService?.RecordingDuration ?? 0f;

                if (duration < minimumRecordingDuration)
                {
                    Log($"Hotkey released - recording too short ({duration:F2}s < {minimumRecordingDuration}s), cancelling");
                    CancelRecording();
                }
                else
                {
                    Log($"Hotkey released - stopping recording ({duration:F2}s)");
                    StopRecording();
                }
            }
            isHotkeyControlled = false;
        }

        /// <summary>
        /// Cancels the current recording without transcribing.
        /// </summary>
        public void CancelRecording()
        {
            // Only an active or warming-up recording can be cancelled. The state returns to Idle
            // here directly, without waiting for a microphone event.
            if (currentState != State.Recording &&
                currentState != State.WarmingUp)
            {
                return;
            }

            microphoneService?.CancelRecording();
            suppressAutoSubmit = false;

            currentState = State.Idle;
            StopRecordingTimeCoroutine();
            UpdateInputFieldState();

            Log("Recording cancelled");
        }
        #endregion

        /// <summary>
        /// Does nothing when no microphone is available, so a button disabled in SetupRecordButton
        /// stays disabled; during Processing it is forced off.
        /// </summary>
        public void SetRecordButtonInteractable(bool interactable)
        {
            if (recordButton != null && microphoneService != null && microphoneService.IsMicrophoneAvailable)
            {
                recordButton.interactable = interactable && currentState != State.Processing;
            }
        }

        private void Log(string message)
        {
            if (debugMode || (config != null && config.DebugMode))
            {
                Debug.Log($"[ClaraSTTService] {message}");
            }
        }
    }

    /// <summary>
    /// Decides hold-versus-tap behaviour from pointer timing alone. The caller passes in the
    /// recording state and runs the returned action.
    /// </summary>
    public class HybridMicButton
    {
        public enum MicAction
        {
            None,
            StartRecording,
            StopRecording,
            CancelRecording
        }

        public float HoldThreshold { get; set; }
        public bool IsToggleRecording { get; private set; }

        /// <summary>
        /// Real time since startup, so the hold timing ignores Time.timeScale.
        /// </summary>
        private float pointerDownTime;
        /// <summary>
        /// Marks that this press already stopped a toggle recording, so its release must not act
        /// again.
        /// </summary>
        private bool stoppedInDown;

        public HybridMicButton(float holdThreshold = 0.3f)
        {
            HoldThreshold = holdThreshold;
        }

        /// <summary>
        /// A press during a toggle recording stops it; a press while recording in hold mode or
        /// while processing does nothing; otherwise it times the press and starts recording.
        /// </summary>
        public MicAction HandlePointerDown(bool isRecording, bool isProcessing)
        {
            stoppedInDown = false;

            if (isRecording && IsToggleRecording)
            {
                IsToggleRecording = false;
                stoppedInDown = true;
                return MicAction.StopRecording;
            }

            if (isRecording || isProcessing)
            {
                return MicAction.None;
            }

            pointerDownTime = Time.realtimeSinceStartup;
            return MicAction.StartRecording;
        }

        /// <summary>
        /// Press at 10.0 s and release at 10.2 s: 0.2 is below the 0.3 threshold, so toggle mode
        /// begins and recording continues. A release at 10.6 s with 0.4 s recorded against a 0.5 s
        /// minimum cancels; with 0.6 s recorded it stops.
        /// </summary>
        public MicAction HandlePointerUp(bool isRecording, float recordingDuration, float minRecordingDuration)
        {
            if (stoppedInDown)
            {
                stoppedInDown = false;
                return MicAction.None;
            }

            if (!isRecording)
            {
                return MicAction.None;
            }

            float holdDuration = Time.realtimeSinceStartup - pointerDownTime;

            if (holdDuration < HoldThreshold)
            {
                IsToggleRecording = true;
                return MicAction.None;
            }

            IsToggleRecording = false;

            if (recordingDuration < minRecordingDuration)
            {
                return MicAction.CancelRecording;
            }

            return MicAction.StopRecording;
        }

        public void Reset()
        {
            IsToggleRecording = false;
            stoppedInDown = false;
        }
    }
}
