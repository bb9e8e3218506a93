using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.TTS
{
    /// <summary>
    /// Main service for Clara TTS (Text-to-Speech) integration.
    /// Receives audio chunks from ClaraAIService, converts Base64 to AudioClips, and plays them.
    /// Also handles queued SpeechClips.
    /// </summary>
    public class ClaraTTSService : MonoBehaviour, IClaraTTSService
    {
        private bool voiceEnabled = true;

        [Header("Configuration")]
        [SerializeField] private ClaraTTSConfig config;

        [Header("References")]
        [SerializeField] private ClaraAIService aiService;
        [SerializeField] private AudioSource audioSource;

        [Header("UI")]
        [SerializeField]
        [Tooltip("Toggle button to enable/disable voice output")]
        private Toggle voiceToggle;

        [SerializeField]
        [Tooltip("Button to skip the current audio and move to the next")]
        private Button skipButton;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        // Components
        private AudioPlaybackQueue playbackQueue;
        private bool continuePlaybackWhenMuted = false;

        /// <summary>
        /// When true, TTS operations remain active even when voice is muted.
        /// Audio will be generated and played through AudioPlaybackQueue (for delayed playback).
        /// </summary>
        public bool ContinuePlaybackWhenMuted
        {
            get => continuePlaybackWhenMuted;
            set
            {
                // UpdateTTSState runs only on a real change, so setting the same value does not
                // call SetTTSEnabled again.
                if (continuePlaybackWhenMuted != value)
                {
                    continuePlaybackWhenMuted = value;
                    UpdateTTSState(); // Ensure TTS state is updated to reflect new setting
                    Log($"ContinuePlaybackWhenMuted set to {value}");
                }
            }
        }

        /// <summary>
        /// Indicates whether the voice toggle is on.
        /// </summary>
        public bool IsVoiceEnabled => voiceEnabled;

        /// <summary>
        /// When true, incoming audio chunks are not played locally.
        /// The caller takes ownership of playback (e.g. sending audio over the network).
        /// </summary>
        public bool SuppressLocalPlayback { get; set; } = false;

        /// <summary>
        /// When set, SpeechClips for a stationary Clara are handed to this callback
        /// instead of being spoken locally.
        /// </summary>
        public Action<string> OnStationarySpeechClipRequested { get; set; }

        // When true, the Skip button is interactable at all; false disables it.
        public bool SkipAllowed { get; set; } = true;

        // Pending SpeakText requests whose audio hasn't been queued into playback yet.
        // Skip cancels the first entry to avoid losing queued SpeechClip audio.
        private readonly List<int> pendingSpeakTextIds = new List<int>();
        private readonly HashSet<int> cancelledSpeakTextIds = new HashSet<int>();

        // Running coroutines that dispatch speech-synced function marks.
        private readonly List<Coroutine> activeMarkCoroutines = new List<Coroutine>();

        /// <summary>
        /// Fires when an audio sentence actually begins playback (clip started).
        /// Provides the sentence text. Use this to synchronize UI updates with audio playback.
        /// </summary>
        public event Action<string> OnSentencePlaybackStarted;

        // Recording state
        private ClaraSTTService sttService;
        /// <summary>
        /// Fires when a sentence's audio is queued for playback.
        /// Useful for telemetry — confirms the TTS pipeline received the sentence.
        /// </summary>
        public event Action<string> OnSentenceQueued;

        /// <summary>
        /// Fires for each function mark of a sentence whose audio has been queued, reporting
        /// the function call. Use this to forward speech-sync calls
        /// to a non-playing Clara (e.g. multi-user listeners that did not generate TTS).
        /// </summary>
        public event Action<string> OnSpeechSyncedCallScheduled;

        /// <summary>
        /// Fires at the moment a speech-synced call should hit its target Clara:
        /// playbackStart + mark.TimeSeconds. Use this to dispatch calls
        /// so that visual actions line up with words in the spoken sentence.
        /// </summary>
        public event Action<string> OnSpeechSyncedCallReady;

        // Other Events
        public event Action OnSpeechStarted;
        public event Action OnSpeechComplete;
        public event Action<string> OnError;
        public event Action<bool> OnVoiceToggleChanged;
        public event Action<AudioClip> OnAudioClipStarted;

        // State
        private bool isProcessing = false;
        private bool firstAudioPlayed = false;
        private bool skipCurrentResponse = false;
        private int nextSpeakTextId = 0;
        private int skipGeneration = 0;

        #region Speech Clip Queue

        private struct QueuedSpeechClip
        {
            public string Text;
            public bool DisplayInChat;
            public bool OpenChat;
            public bool IsForStationaryClara;
            public Action OnComplete;
            public Action<string> OnError;
            public float PlaybackDurationSeconds;
        }

        private readonly Queue<QueuedSpeechClip> speechClipQueue = new Queue<QueuedSpeechClip>();

        // Conversation/Chat state
        private IClaraConversationState conversationState;
        private IClaraChatDisplay chatDisplay;

        // Audio format constants
        private const int SampleRate = 24000;
        private const int Channels = 1;
        private const int BitsPerSample = 16;

        private void Awake()
        {
            ValidateReferences();
            InitializeComponents();
        }

        private void Start()
        {
            SubscribeToAIEvents();
            SetupVoiceToggle();
            SetupSkipButton();
            UpdateTTSState();

            // Find conversation/chat services
            FindConversationServices();

            // Subscribe to recording events to stop playback when user wants to speak
            SubscribeToRecordingEvents();
        }

        private void OnDestroy()
        {
            UnsubscribeFromAIEvents();
            RemoveVoiceToggleListener();
            RemoveSkipButtonListener();
            UnsubscribeFromConversationEvents();
            UnsubscribeFromRecordingEvents();
        }

        /// <summary>
        /// Finds IClaraConversationState and IClaraChatDisplay services in the scene.
        /// </summary>
        private void FindConversationServices()
        {
            // Find all MonoBehaviours in the scene
            var behaviours = FindObjectsOfType<MonoBehaviour>();

            foreach (var behaviour in behaviours)
            {
                // Look for IClaraConversationState
                if (conversationState == null && behaviour is IClaraConversationState convState)
                {
                    conversationState = convState;
                    // Turn-end events drain speechClipQueue; without this service SpeechClips play
                    // at once.
                    conversationState.OnConversationTurnEnded += HandleConversationTurnEnded;
                    Log("Found conversation state service");
                }

                // Look for IClaraChatDisplay
                if (chatDisplay == null && behaviour is IClaraChatDisplay chat)
                {
                    chatDisplay = chat;
                    Log("Found chat display service");
                }

                // Stop if we found both
                if (conversationState != null && chatDisplay != null)
                    break;
            }

            if (conversationState == null)
            {
                Log("Conversation state service not found - SpeechClips will play immediately");
            }
        }

        /// <summary>
        /// Unsubscribes from conversation events.
        /// </summary>
        private void UnsubscribeFromConversationEvents()
        {
            if (conversationState != null)
            {
                conversationState.OnConversationTurnEnded -= HandleConversationTurnEnded;
            }
        }

        /// <summary>
        /// Subscribes to recording events from ClaraSTTService.
        /// </summary>
        private void SubscribeToRecordingEvents()
        {
            // Find STT service
            sttService = FindObjectOfType<ClaraSTTService>();
            if (sttService != null)
            {
                sttService.OnRecordingStarted += HandleSpeechRecordingStarted;
            }
        }

        /// <summary>
        /// Unsubscribes from recording events.
        /// </summary>
        private void UnsubscribeFromRecordingEvents()
        {
            if (sttService != null)
            {
                sttService.OnRecordingStarted -= HandleSpeechRecordingStarted;
            }
        }

        /// <summary>
        /// Handles recording started event - stops Clara speech when user wants to speak.
        /// </summary>
        private void HandleSpeechRecordingStarted()
        {
            Stop();
            Log("Clara speech stopped — user started recording");
        }

        /// <summary>
        /// Handles conversation turn ended - processes queued SpeechClips.
        /// </summary>
        private void HandleConversationTurnEnded()
        {
            Log("Conversation turn ended - processing queued SpeechClips");
            ProcessSpeechClipQueue();
        }

        /// <summary>
        /// Processes the queue of pending SpeechClips.
        /// </summary>
        private void ProcessSpeechClipQueue()
        {
            if (speechClipQueue.Count == 0)
            {
                return;
            }

            var clip = speechClipQueue.Dequeue();
            Log($"Processing queued SpeechClip: \"{TruncateSentence(clip.Text)}\"");

            // Stationary clips are handed to the callback and never spoken locally, so chat open
            // and display are skipped for them.
            if (clip.IsForStationaryClara && OnStationarySpeechClipRequested != null)
            {
                Log($"Routing queued stationary SpeechClip through network: \"{TruncateSentence(clip.Text)}\" (waitSeconds={clip.PlaybackDurationSeconds:F2})");
                OnStationarySpeechClipRequested?.Invoke(clip.Text);
                if (clip.PlaybackDurationSeconds > 0f)
                    StartCoroutine(DelayedInvoke(clip.PlaybackDurationSeconds, clip.OnComplete, ProcessSpeechClipQueue));
                else
                {
                    clip.OnComplete?.Invoke();
                    // Recursion continues draining the queue; each call removes one item, so it
                    // ends when the queue is empty.
                    ProcessSpeechClipQueue();
                }
                return;
            }

            // Open chat if requested
            if (clip.OpenChat && chatDisplay != null && !chatDisplay.IsChatOpen)
            {
                chatDisplay.OpenChat();
            }

            // Display in chat if requested
            if (clip.DisplayInChat && chatDisplay != null)
            {
                chatDisplay.AddSpeechClipMessage(clip.Text, clip.IsForStationaryClara);
            }

            // Speak the text
            SpeakText(clip.Text,
                onComplete: () =>
                {
                    clip.OnComplete?.Invoke();
                    // Process next item in queue
                    ProcessSpeechClipQueue();
                },
                onError: (error) =>
                {
                    clip.OnError?.Invoke(error);
                    // Continue processing other items
                    ProcessSpeechClipQueue();
                }
            );
        }

        private IEnumerator DelayedInvoke(float seconds, Action callback, Action continuation = null)
        {
            if (seconds > 0f)
            {
                // Skip bumps skipGeneration, so a stationary clip's wait ends early on Skip and
                // the callback and queue continuation still run.
                int startGen = skipGeneration;
                // Unscaled time keeps the wait running while Time.timeScale is 0.
                for (float elapsed = 0f; elapsed < seconds && skipGeneration == startGen; elapsed += Time.unscaledDeltaTime)
                    yield return null;
            }
            callback?.Invoke();
            continuation?.Invoke();
        }

        #endregion

        #region Voice Toggle

        private void SetupVoiceToggle()
        {
            if (voiceToggle != null)
            {
                voiceToggle.isOn = voiceEnabled;
                voiceToggle.onValueChanged.AddListener(HandleVoiceToggleChanged);
            }
        }

        private void RemoveVoiceToggleListener()
        {
            if (voiceToggle != null)
            {
                voiceToggle.onValueChanged.RemoveListener(HandleVoiceToggleChanged);
            }
        }

        #endregion

        #region Skip Button

        private void SetupSkipButton()
        {
            if (skipButton != null)
            {
                skipButton.onClick.AddListener(HandleSkipButtonClick);
                UpdateSkipButtonState();
            }
        }

        private void RemoveSkipButtonListener()
        {
            if (skipButton != null)
            {
                skipButton.onClick.RemoveListener(HandleSkipButtonClick);
            }
        }

        private void HandleSkipButtonClick()
        {
            // Checked again here since SkipAllowed can change after the button was enabled.
            if (!SkipAllowed) return;
            Skip();
        }

        /// <summary>
        /// Updates the skip button interactability based on whether there's active audio or pending sentences.
        /// </summary>
        private void UpdateSkipButtonState()
        {
            if (skipButton != null)
            {
                // The button is enabled for playing, streaming or pending SpeakText audio, and
                // never when SkipAllowed is false.
                skipButton.interactable = SkipAllowed && (IsPlaying || isProcessing || pendingSpeakTextIds.Count > 0);
            }
        }

        private void HandleVoiceToggleChanged(bool isOn)
        {
            voiceEnabled = isOn;

            // Mute/unmute the AudioSource directly for immediate effect
            if (audioSource != null)
            {
                // Muting the source stops sound at once, without waiting for the queue to clear.
                audioSource.mute = !isOn;
            }

            UpdateTTSState();

            // Clear any playing audio when toggled off (unless ContinuePlaybackWhenMuted is set)
            if (!isOn && !ContinuePlaybackWhenMuted)
            {
                playbackQueue?.Clear();
            }

            OnVoiceToggleChanged?.Invoke(isOn);
            Log($"Voice output {(isOn ? "enabled" : "disabled")}, continuePlayback={ContinuePlaybackWhenMuted}");
        }

        #endregion

        #region Initialization

        private void ValidateReferences()
        {
            // Without config, other references are not looked up here, so aiService and
            // audioSource may stay unassigned.
            if (config == null)
            {
                Log("Configuration not assigned, TTS will be disabled");
                return;
            }

            if (aiService == null)
            {
                aiService = FindObjectOfType<ClaraAIService>();
                if (aiService == null)
                {
                    Debug.LogError("[ClaraTTSService] ClaraAIService not found!");
                }
            }

            if (audioSource == null)
            {
                audioSource = GetComponent<AudioSource>();
                if (audioSource == null)
                {
                    // A source is added when none is assigned or found, so playback always has an
                    // AudioSource when config exists.
                    audioSource = gameObject.AddComponent<AudioSource>();
                    Log("Created AudioSource component");
                }
            }
        }

        private void InitializeComponents()
        {
            // Create playback queue component
            playbackQueue = gameObject.AddComponent<AudioPlaybackQueue>();
            // Either the inspector flag or the config flag turns on queue debug logging.
            bool enableDebug = debugMode || (config != null && config.DebugMode);
            playbackQueue.Initialize(audioSource, enableDebug);

            // Apply volume from config
            if (config != null)
            {
                playbackQueue.SetVolume(config.Volume);
            }

            // Subscribe to queue events
            playbackQueue.OnQueueEmpty += HandleQueueEmpty;
            playbackQueue.OnClipStarted += HandleClipStarted;
            playbackQueue.OnSentencePlaybackStarted += HandleSentencePlaybackStarted;
            playbackQueue.OnSentencePlaybackStartedWithMarks += HandleMarksOnPlayback;
        }

        private void HandleSentencePlaybackStarted(string sentence)
        {
            Log($"Sentence playback started: \"{TruncateSentence(sentence)}\"");
            OnSentencePlaybackStarted?.Invoke(sentence);
        }

        private void HandleMarksOnPlayback(string sentence, ClaraFunctionMark[] marks)
        {
            if (marks == null || marks.Length == 0) return;

            // One start time is shared by all marks, so each mark fires at its own offset from
            // clip start.
            float clipStart = Time.unscaledTime;
            foreach (var mark in marks)
            {
                var co = StartCoroutine(DispatchMarkAfterDelay(mark, clipStart));
                activeMarkCoroutines.Add(co);
            }
            Log($"Scheduled {marks.Length} speech-sync mark(s) for: \"{TruncateSentence(sentence)}\"");
        }

        private IEnumerator DispatchMarkAfterDelay(ClaraFunctionMark mark, float startTime)
        {
            // Negative mark times are clamped to zero and fire on the next frame; a mark at 1.5 s
            // fires 1.5 s after clip start.
            float target = startTime + Mathf.Max(0f, mark.TimeSeconds);
            // Unscaled time keeps marks in step with audio even when Time.timeScale changes.
            while (Time.unscaledTime < target)
                yield return null;
            OnSpeechSyncedCallReady?.Invoke(mark.FunctionCall);
        }

        private void CancelPendingMarks()
        {
            // Null entries are skipped so StopCoroutine is never called with null.
            for (int i = 0; i < activeMarkCoroutines.Count; i++)
            {
                if (activeMarkCoroutines[i] != null)
                    StopCoroutine(activeMarkCoroutines[i]);
            }
            activeMarkCoroutines.Clear();
        }

        private void UpdateTTSState()
        {
            if (aiService != null)
            {
                // Enable TTS if either voice is on OR we need to continue playback for queued messages
                bool shouldEnableTTS = voiceEnabled || ContinuePlaybackWhenMuted;
                aiService.SetTTSEnabled(shouldEnableTTS);
            }
        }

        private void SubscribeToAIEvents()
        {
            if (aiService == null) return;

            aiService.OnAudioChunkReceived += HandleAudioChunk;
            aiService.OnAudioComplete += HandleAudioComplete;
            aiService.OnError += HandleAIError;
        }

        private void UnsubscribeFromAIEvents()
        {
            if (aiService == null) return;

            aiService.OnAudioChunkReceived -= HandleAudioChunk;
            aiService.OnAudioComplete -= HandleAudioComplete;
            aiService.OnError -= HandleAIError;
        }

        #endregion

        #region Audio Processing

        private void HandleAudioChunk(string audioBase64, string sentence, ClaraFunctionMark[] marks)
        {
            if (!IsEnabled()) return;

            // The caller handles playback itself
            if (SuppressLocalPlayback)
                return;

            // Chunks arriving while the user records are dropped; recording start already called
            // Stop.
            if (sttService != null && sttService.IsRecording)
            {
                Log($"Ignoring audio chunk (user is recording): \"{TruncateSentence(sentence)}\"");
                return;
            }

            // Track that we're processing a stream
            if (!isProcessing)
            {
                skipCurrentResponse = false;
                isProcessing = true;
                firstAudioPlayed = false;
                UpdateSkipButtonState();
                Log($"Started processing audio chunks");
            }

            // Skip audio if user requested to skip this response
            if (skipCurrentResponse)
            {
                Log($"Ignoring audio chunk (skipped): \"{TruncateSentence(sentence)}\"");
                return;
            }

            DecodeAndQueueAudio(audioBase64, sentence, true, marks);
        }

        private void HandleAudioComplete()
        {
            if (!IsEnabled()) return;

            isProcessing = false;
            skipCurrentResponse = false;

            // If playback already ended before AudioComplete arrived, emit completion now.
            // Otherwise, queue-empty handler will emit it when playback drains.
            if (!(playbackQueue?.IsPlaying ?? false))
            {
                // Completion also waits for pending SpeakText requests, so a SpeechClip still
                // being fetched does not end speech early.
                if ((playbackQueue?.QueueLength ?? 0) == 0 && pendingSpeakTextIds.Count == 0)
                {
                    firstAudioPlayed = false;
                    OnSpeechComplete?.Invoke();
                }
            }

            UpdateSkipButtonState();
            Log("All audio chunks received");
        }

        private void HandleAIError(string error)
        {
            if (!IsEnabled()) return;

            playbackQueue?.Clear();
            CancelPendingMarks();
            isProcessing = false;
            firstAudioPlayed = false;
            skipCurrentResponse = false;
            UpdateSkipButtonState();
            Log("AI error, cleared TTS state: " + error);
        }

        private AudioClip DecodeAndQueueAudio(string audioBase64, string sentence, bool isSkippable = true,
            ClaraFunctionMark[] marks = null)
        {
            byte[] pcmData;

            // Step 1: Decode Base64 to bytes
            try
            {
                pcmData = Convert.FromBase64String(audioBase64);
                Log($"Decoded {pcmData.Length} bytes for: \"{TruncateSentence(sentence)}\" (skippable: {isSkippable})");
            }
            catch (Exception e)
            {
                Debug.LogError($"[ClaraTTSService] Base64 decode error: {e.Message}");
                OnError?.Invoke($"Failed to decode audio: {e.Message}");
                return null;
            }

            // Step 2: Create AudioClip from PCM data
            AudioClip clip = CreateAudioClipFromPCM(pcmData, sentence);
            if (clip == null)
            {
                Debug.LogWarning($"[ClaraTTSService] Failed to create AudioClip for: \"{TruncateSentence(sentence)}\"");
                return null;
            }

            // Step 3: Enqueue for playback
            playbackQueue.Enqueue(clip, isSkippable, sentence, marks);
            // Fired only after the clip is queued; failed decodes return earlier and do not raise
            // it.
            OnSentenceQueued?.Invoke(sentence);

            // Notify consumers for every function mark in this sentence.
            if (marks != null && OnSpeechSyncedCallScheduled != null)
            {
                for (int i = 0; i < marks.Length; i++)
                    OnSpeechSyncedCallScheduled(marks[i].FunctionCall);
            }

            return clip;
        }

        /// <summary>
        /// Creates an AudioClip from raw PCM data.
        /// PCM format: 24kHz, 16-bit signed, mono
        /// </summary>
        private AudioClip CreateAudioClipFromPCM(byte[] pcmBytes, string clipName)
        {
            if (pcmBytes == null || pcmBytes.Length == 0)
            {
                return null;
            }

            try
            {
                // Convert bytes to samples (16-bit PCM -> float)
                int bytesPerSample = 2; // 16-bit = 2 bytes per sample
                // An odd trailing byte is dropped by the integer division, so 48001 bytes give
                // 24000 samples, one second at 24 kHz.
                int sampleCount = pcmBytes.Length / bytesPerSample;
                float[] samples = new float[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    // Convert 2 bytes to a 16-bit signed integer (little-endian)
                    short sample = (short)(pcmBytes[i * 2] | (pcmBytes[i * 2 + 1] << 8));
                    // Normalize to [-1, 1]
                    samples[i] = sample / 32768f;
                }

                // Create AudioClip
                string safeName = $"TTS_{(clipName?.GetHashCode() ?? 0)}_{sampleCount}";
                // Length, channel count and rate must match the decoded data: 24000 samples at
                // 24000 Hz mono make a one-second clip.
                AudioClip clip = AudioClip.Create(safeName, sampleCount, Channels, SampleRate, false);
                clip.SetData(samples, 0);

                Log($"Created AudioClip: {sampleCount} samples, {sampleCount / (float)SampleRate:F2}s duration");
                return clip;
            }
            catch (Exception e)
            {
                Debug.LogError($"[ClaraTTSService] PCM decode error: {e.Message}");
                return null;
            }
        }

        private void HandleClipStarted(AudioClip clip)
        {
            if (!firstAudioPlayed)
            {
                firstAudioPlayed = true;
                OnSpeechStarted?.Invoke();
            }

            // Update skip button state when new audio starts
            UpdateSkipButtonState();

            // Fire clip started event for caller (used for spatial audio transitions)
            OnAudioClipStarted?.Invoke(clip);
        }

        private void HandleQueueEmpty()
        {
            // While chunks are still arriving, an empty queue is only a gap between sentences, not
            // the end of speech.
            if (!isProcessing)
            {
                OnSpeechComplete?.Invoke();
                firstAudioPlayed = false;
                UpdateSkipButtonState();
            }
        }

        #endregion

        #region Spatial Audio

        // Duration in seconds for spatial blend transition (0.2 = 200ms)
        private const float SpatialBlendFadeDuration = 0.2f;

        private Coroutine spatialBlendCoroutine;
        private bool spatialBlendLocked = false;

        /// <summary>
        /// When true, spatial blend is locked to 3D and SetSpatialAudio/Set2DAudio calls are ignored.
        /// Used for stationary Claras that should always play audio positionally.
        /// </summary>
        public bool SpatialBlendLocked
        {
            get => spatialBlendLocked;
            set
            {
                spatialBlendLocked = value;
                // Locking stops a running fade so it cannot move the blend after the lock.
                if (value && spatialBlendCoroutine != null)
                {
                    StopCoroutine(spatialBlendCoroutine);
                    spatialBlendCoroutine = null;
                }
            }
        }

        /// <summary>
        /// Transitions AudioSource spatial blend to 3D (spatial) over a short duration.
        /// Call when function markers or announcements start playing.
        /// </summary>
        public void SetSpatialAudio()
        {
            if (spatialBlendLocked) return;
            FadeSpatialBlend(1f);
        }

        /// <summary>
        /// Transitions AudioSource spatial blend to 2D (non-spatial) over a short duration.
        /// Call to restore regular audio output.
        /// </summary>
        public void Set2DAudio()
        {
            if (spatialBlendLocked) return;
            FadeSpatialBlend(0f);
        }

        /// <summary>
        /// Fades the AudioSource spatial blend from current value to target.
        /// </summary>
        private void FadeSpatialBlend(float targetBlend)
        {
            if (audioSource == null) return;

            // Stop any existing fade coroutine
            if (spatialBlendCoroutine != null)
            {
                StopCoroutine(spatialBlendCoroutine);
            }

            spatialBlendCoroutine = StartCoroutine(FadeSpatialBlendCoroutine(targetBlend));
        }

        private IEnumerator FadeSpatialBlendCoroutine(float targetBlend)
        {
            // The fade starts from the current blend, so a fade cut short continues from where the
            // last one stopped.
            float startBlend = audioSource.spatialBlend;
            float elapsed = 0f;

            Log($"Fading spatial blend from {startBlend:F2} to {targetBlend:F2}");

            while (elapsed < SpatialBlendFadeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / SpatialBlendFadeDuration);
                audioSource.spatialBlend = Mathf.Lerp(startBlend, targetBlend, t);
                yield return null;
            }

            // The exact target is set at the end because the last lerp step may fall just short of
            // it.
            audioSource.spatialBlend = targetBlend;
            spatialBlendCoroutine = null;
            Log($"Spatial blend set to {(targetBlend > 0.5f ? "3D" : "2D")}");
        }

        #endregion

        #region Public API

        /// <summary>
        /// Checks if TTS is currently enabled.
        /// </summary>
        public bool IsEnabled()
        {
            // TTS is enabled if voice is on OR we need to continue playback for queued messages
            return (voiceEnabled || ContinuePlaybackWhenMuted) && playbackQueue != null;
        }

        /// <summary>
        /// Enables or disables TTS at runtime.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            // Unlike UpdateTTSState this ignores voiceEnabled and needs config as well as
            // aiService.
            if (config != null && aiService != null)
            {
                aiService.SetTTSEnabled(enabled);
                Log($"TTS {(enabled ? "enabled" : "disabled")}");
            }
        }

        /// <summary>
        /// Stops all TTS playback and clears the queue.
        /// </summary>
        public void Stop()
        {
            // Stop cancels every pending SpeakText, unlike Skip, which cancels only the first.
            playbackQueue?.Clear();
            // Queued SpeechClips are dropped without calling their OnComplete or OnError
            // callbacks.
            speechClipQueue.Clear();
            CancelPendingMarks();
            foreach (var id in pendingSpeakTextIds)
                cancelledSpeakTextIds.Add(id);
            isProcessing = false;
            firstAudioPlayed = false;
            skipCurrentResponse = false;
            UpdateSkipButtonState();
            Log("Stopped TTS playback");
        }

        /// <summary>
        /// Pauses playback.
        /// </summary>
        public void Pause()
        {
            playbackQueue?.Pause();
        }

        /// <summary>
        /// Resumes paused playback.
        /// </summary>
        public void Resume()
        {
            playbackQueue?.Resume();
        }

        /// <summary>
        /// Skips to the next non-skippable item, or current if only skippable items remain.
        /// Also skips remaining chunks of any response currently being received.
        /// </summary>
        public void Skip()
        {
            // Ends any DelayedInvoke wait that started before this skip.
            skipGeneration++;
            bool skipped = playbackQueue?.SkipAllSkippable() ?? false;
            CancelPendingMarks();

            // Mark that we should skip all remaining chunks from the current response
            skipCurrentResponse = true;

            // If no audio to skip but there are pending SpeakText requests, cancel them.
            // Only cancel one so multiple SpeechClips can still play in order.
            if (!skipped && pendingSpeakTextIds.Count > 0)
            {
                int idToCancel = pendingSpeakTextIds[0];
                cancelledSpeakTextIds.Add(idToCancel);
                skipped = true;
                Log($"Cancelled pending SpeakText request {idToCancel}");
            }

            UpdateSkipButtonState();

            // Completion is emitted here only when nothing is streaming, playing, queued or
            // pending; otherwise HandleQueueEmpty or HandleAudioComplete emits it.
            if (skipped && !isProcessing)
            {
                if (!(playbackQueue?.IsPlaying ?? false))
                {
                    if ((playbackQueue?.QueueLength ?? 0) == 0 && pendingSpeakTextIds.Count == 0)
                    {
                        firstAudioPlayed = false;
                        OnSpeechComplete?.Invoke();
                    }
                }
            }

            Log("Skipped current message");
        }

        /// <summary>
        /// Returns true if there are more items in the queue after the current one.
        /// Only counts non-skippable items, since skippable items will be auto-skipped.
        /// </summary>
        public bool HasNextInQueue => playbackQueue?.HasNextClip ?? false;

        /// <summary>
        /// Sets the volume of TTS playback.
        /// </summary>
        public void SetVolume(float volume)
        {
            playbackQueue?.SetVolume(volume);
        }

        /// <summary>
        /// Checks if TTS is currently playing audio.
        /// </summary>
        public bool IsPlaying => playbackQueue?.IsPlaying ?? false;

        /// <summary>
        /// Toggles the voice output on/off.
        /// </summary>
        public void ToggleVoice()
        {
            SetVoiceEnabled(!voiceEnabled);
        }

        /// <summary>
        /// Sets the voice output enabled state.
        /// </summary>
        public void SetVoiceEnabled(bool enabled)
        {
            if (voiceToggle != null)
            {
                // Setting isOn fires onValueChanged, which runs HandleVoiceToggleChanged; without
                // a toggle it is called directly.
                voiceToggle.isOn = enabled;
            }
            else
            {
                HandleVoiceToggleChanged(enabled);
            }
        }

        /// <summary>
        /// Gets the AudioSource currently used for voice playback.
        /// </summary>
        public AudioSource VoiceAudioSource => audioSource;

        /// <summary>
        /// Swaps the AudioSource used for voice playback.
        /// Used by Clara NPC characters to redirect audio to their scene position.
        /// </summary>
        public void SetVoiceAudioSource(AudioSource newAudioSource)
        {
            // Null is refused because the previous source is not kept, so there is nothing to
            // restore.
            if (newAudioSource == null)
            {
                Log("SetVoiceAudioSource called with null - cannot restore original");
                return;
            }

            var originalSource = audioSource;

            // Use the new source
            audioSource = newAudioSource;

            // Reinitialize the playback queue with the new audio source
            if (playbackQueue != null)
            {
                bool enableDebug = debugMode || (config != null && config.DebugMode);
                // The queue is bound to the new source; clips already queued play through it from
                // now on.
                playbackQueue.Initialize(audioSource, enableDebug);

                // Set spatial audio settings for 3D positioning
                newAudioSource.spatialBlend = 1f; // Fully 3D
                newAudioSource.rolloffMode = AudioRolloffMode.Linear;
                newAudioSource.minDistance = 1f;
                newAudioSource.maxDistance = 20f;
            }

            Log($"Switched voice AudioSource from {originalSource?.name ?? "null"} to {newAudioSource.name}");
        }

        #region SpeechClip Support

        /// <summary>
        /// Queues a SpeechClip for playback.
        /// If in an active conversation, waits for turn end.
        /// Otherwise plays immediately.
        /// </summary>
        /// <param name="text">Text to speak</param>
        /// <param name="displayInChat">Whether to display in chat</param>
        /// <param name="openChat">Whether to open the chat panel</param>
        /// <param name="onComplete">Called when playback completes</param>
        /// <param name="onError">Called if an error occurs</param>
        public void QueueSpeechClip(string text, bool displayInChat, bool openChat,
            Action onComplete = null, Action<string> onError = null,
            bool isForStationaryClara = false, float playbackDurationSeconds = 0f)
        {
            if (string.IsNullOrEmpty(text))
            {
                onError?.Invoke("Text cannot be empty");
                return;
            }

            if (isForStationaryClara && OnStationarySpeechClipRequested != null)
            {
                Log($"Routing stationary SpeechClip through network: \"{TruncateSentence(text)}\" (waitSeconds={playbackDurationSeconds:F2})");
                OnStationarySpeechClipRequested?.Invoke(text);
                if (playbackDurationSeconds > 0f)
                    StartCoroutine(DelayedInvoke(playbackDurationSeconds, onComplete));
                else
                    onComplete?.Invoke();
                return;
            }

            // Check if we're in an active conversation
            if (conversationState != null && conversationState.IsConversationActive)
            {
                // Queue for later
                Log($"Queueing SpeechClip (conversation active): \"{TruncateSentence(text)}\"");
                speechClipQueue.Enqueue(new QueuedSpeechClip
                {
                    Text = text,
                    DisplayInChat = displayInChat,
                    OpenChat = openChat,
                    IsForStationaryClara = isForStationaryClara,
                    OnComplete = onComplete,
                    OnError = onError,
                    PlaybackDurationSeconds = playbackDurationSeconds
                });
            }
            else
            {
                // Play immediately
                Log($"Playing SpeechClip immediately: \"{TruncateSentence(text)}\"");

                // Open chat if requested
                if (openChat && chatDisplay != null && !chatDisplay.IsChatOpen)
                {
                    chatDisplay.OpenChat();
                }

                // Display in chat if requested
                if (displayInChat && chatDisplay != null)
                {
                    chatDisplay.AddSpeechClipMessage(text, isForStationaryClara: isForStationaryClara);
                }

                // Speak the text
                SpeakText(text, onComplete, onError);
            }
        }

        /// <summary>
        /// Directly speaks text via TTS, bypassing all response cleaning.
        /// Used for SpeechClips and other pre-formatted text.
        /// </summary>
        public void SpeakText(string text, Action onComplete = null, Action<string> onError = null)
        {
            // Unlike IsEnabled, this checks only voiceEnabled, so ContinuePlaybackWhenMuted does
            // not make SpeakText speak while muted.
            if (!voiceEnabled)
            {
                Log($"SpeakText skipped - voice is muted");
                onComplete?.Invoke();
                return;
            }

            if (aiService == null)
            {
                onError?.Invoke("ClaraAIService not available");
                return;
            }

            if (string.IsNullOrEmpty(text))
            {
                onError?.Invoke("Text cannot be empty");
                return;
            }

            // Start coroutine to do async TTS request
            StartCoroutine(SpeakTextCoroutine(text, onComplete, onError));
        }

        /// <summary>
        /// Coroutine that handles the async TTS request and playback.
        /// </summary>
        private IEnumerator SpeakTextCoroutine(string text, Action onComplete, Action<string> onError)
        {
            int requestId = nextSpeakTextId++;
            pendingSpeakTextIds.Add(requestId);
            UpdateSkipButtonState();

            Log($"SpeakText request {requestId}: {TruncateSentence(text)}");

            // Request TTS from AI service
            string audioBase64 = null;
            string errorMessage = null;
            bool complete = false;

            yield return aiService.RequestTTS(text,
                onComplete: (audio) =>
                {
                    audioBase64 = audio;
                    complete = true;
                },
                onError: (error) =>
                {
                    errorMessage = error;
                    complete = true;
                }
            );

            while (!complete)
                yield return null;

            // The id is removed before the cancel check, so a request cancelled by Stop or Skip
            // still leaves the pending list.
            pendingSpeakTextIds.Remove(requestId);

            // Check if this request was cancelled by Skip
            if (cancelledSpeakTextIds.Contains(requestId))
            {
                cancelledSpeakTextIds.Remove(requestId);
                Log($"SpeakText request {requestId} was cancelled");
                UpdateSkipButtonState();
                onComplete?.Invoke();
                yield break;
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Log($"SpeakText error: {errorMessage}");
                UpdateSkipButtonState();
                onError?.Invoke(errorMessage);
                yield break;
            }

            if (string.IsNullOrEmpty(audioBase64))
            {
                UpdateSkipButtonState();
                onError?.Invoke("No audio data received");
                yield break;
            }

            // Decode and queue the audio
            var clip = DecodeAndQueueAudio(audioBase64, text, isSkippable: false);

            // Wait for THIS clip to finish playing before calling onComplete
            if (onComplete != null)
            {
                yield return WaitForClipFinished(clip);
                onComplete();
            }
        }

        /// <summary>
        /// Waits until the given AudioClip has finished playing in the queue.
        /// Returns immediately if the clip is null (decode/queue failed).
        /// </summary>
        private IEnumerator WaitForClipFinished(AudioClip clip)
        {
            if (clip == null) yield break;

            bool finished = false;
            System.Action<AudioClip> handler = (finishedClip) =>
            {
                // Matches by reference, so only this request's clip ends the wait, not other clips
                // finishing in the queue.
                if (finishedClip == clip)
                    finished = true;
            };

            playbackQueue.OnClipFinished += handler;

            // Wait for the clip to finish (or be skipped/cleared)
            while (!finished && clip != null)
            {
                yield return null;
            }

            // The handler is removed after the wait so finished requests do not pile up on the
            // queue event.
            playbackQueue.OnClipFinished -= handler;
        }

        #endregion

        /// <summary>
        /// Truncates sentence for logging.
        /// </summary>
        private string TruncateSentence(string sentence)
        {
            if (string.IsNullOrEmpty(sentence)) return "";
            // Sentences over 40 characters are cut to 40 and get "..." added.
            return sentence.Length > 40 ? sentence.Substring(0, 40) + "..." : sentence;
        }

        /// <summary>
        /// Debug logging.
        /// </summary>
        private void Log(string message)
        {
            if (debugMode || (config != null && config.DebugMode))
            {
                Debug.Log($"[ClaraTTSService] {message}");
            }
        }

        #endregion

    }
}
