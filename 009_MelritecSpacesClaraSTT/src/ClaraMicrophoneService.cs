using System;
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    /// <summary>
    /// Service for capturing microphone input and converting to audio data for STT processing.
    /// When an external microphone provider is set via <see cref="ExternalProvider"/>, it takes
    /// precedence over the internal Unity Microphone class. Otherwise, the internal provider
    /// handles recording.
    /// </summary>
    public class ClaraMicrophoneService : MonoBehaviour
    {
        [Header("Configuration")]
        [SerializeField] private ClaraSTTConfig config;

        [Header("Amplitude Detection")]
        [Tooltip("Size of the buffer for amplitude calculation (in samples)")]
        [SerializeField] private int amplitudeBufferSize = 256;

        [Header("Debug")]
        [SerializeField] private bool debugMode;

        private IClaraMicrophoneProvider externalProvider;
        private IDisposable internalSource;
        private IClaraMicrophoneProvider internalProvider;
        private bool wasRecordingLastFrame;

        public event Action OnRecordingStarted;
        public event Action<byte[]> OnRecordingComplete;
        public event Action<string> OnRecordingError;
        public event Action<float> OnRecordingProgress;

        public int MaxRecordingSeconds => config != null ? config.MaxRecordingSeconds : 20;

        private int SampleRate => config != null ? config.SampleRate : 16000;

        /// <summary>
        /// Set an external microphone provider (e.g., Melritec). When set, the external provider
        /// handles all capture and the internal Unity Microphone is disabled.
        /// Set to null to revert to the internal provider.
        /// </summary>
        public IClaraMicrophoneProvider ExternalProvider
        {
            get => externalProvider;
            set
            {
                // Assigning the same provider again does nothing, so a running recording is not
                // cancelled by a repeated set.
                if (externalProvider == value) return;
                if (value != null)
                {
                    // This is read before externalProvider changes, so it is the provider that is
                    // about to be replaced: a previous external one or the internal source.
                    var oldProvider = ActiveProvider;
                    if (oldProvider != null && oldProvider.IsRecording)
                        oldProvider.CancelRecording();
                    // The internal source holds the device open for level monitoring, so it is
                    // released while an external provider owns capture.
                    DisposeInternalSource();
                }
                else
                {
                    // Clearing the provider rebuilds the internal source before the field is
                    // nulled, so ActiveProvider falls back to it on the next read.
                    EnsureInternalSource();
                }
                externalProvider = value;
                Log(value != null ? "External mic provider set" : "External mic provider cleared");
            }
        }

        /// <summary>
        /// Returns true if the active provider has a usable microphone.
        /// </summary>
        public bool IsMicrophoneAvailable => ActiveProvider?.IsAvailable ?? false;

        /// <summary>
        /// Returns true if the active provider is recording.
        /// </summary>
        public bool IsRecording => ActiveProvider?.IsRecording ?? false;

        /// <summary>
        /// Recording duration in seconds.
        /// </summary>
        public float RecordingDuration => ActiveProvider?.RecordingDuration ?? 0f;

        /// <summary>
        /// Peak-to-peak audio amplitude (0-1) from the active provider.
        /// </summary>
        public float CurrentAmplitude => ActiveProvider?.CurrentAmplitude ?? 0f;

        /// <summary>
        /// The external provider always wins, and internalProvider is null while one is set.
        /// </summary>
        private IClaraMicrophoneProvider ActiveProvider => externalProvider ?? internalProvider;

        public void SetConfig(ClaraSTTConfig sttConfig)
        {
            config = sttConfig;
        }

        private void Start()
        {
            if (externalProvider == null)
                EnsureInternalSource();
        }

        /// <summary>
        /// Tick is driven from here because the native source has no update loop of its own and
        /// only refreshes its level when ticked.
        /// </summary>
        private void Update()
        {
            (internalSource as ClaraNativeMicSource)?.Tick();

            var provider = ActiveProvider;
            bool recording = provider != null && provider.IsRecording;
            // Recording can begin late, after the internal source's warmup, so the start event is
            // raised on the frame where IsRecording first turns true.
            if (recording && !wasRecordingLastFrame)
            {
                OnRecordingStarted?.Invoke();
            }
            wasRecordingLastFrame = recording;
            if (!recording) return;

            float duration = provider.RecordingDuration;
            // With a 20 s limit, 5 s recorded gives 0.25. The Max(1, ...) guard keeps a zero limit
            // from dividing by zero.
            float progress = duration / Mathf.Max(1, MaxRecordingSeconds);
            OnRecordingProgress?.Invoke(Mathf.Clamp01(progress));
            // This auto-stop hands the audio over through OnRecordingComplete, the same as a
            // manual stop.
            if (duration >= MaxRecordingSeconds)
            {
                Log("Max recording duration reached, auto-stopping");
                StopRecording();
            }
        }

        public void StartRecording()
        {
            var provider = ActiveProvider;
            if (provider == null)
            {
                OnRecordingError?.Invoke(ClaraStrings.Get("Clara.Mic.NoneAvailable"));
                return;
            }
            if (provider.IsRecording)
            {
                Log("Already recording, ignoring start request");
                return;
            }
            if (!provider.IsAvailable)
            {
                OnRecordingError?.Invoke(ClaraStrings.Get("Clara.Mic.NoneDetected"));
                return;
            }
            Log("Starting recording");
            // For the internal source this only opens the device and begins warmup. IsRecording
            // usually stays false until samples arrive, and Update raises the start event then.
            provider.StartRecording(SampleRate, MaxRecordingSeconds);
            if (provider.IsRecording)
            {
                OnRecordingStarted?.Invoke();
                // Setting the flag here keeps Update from raising OnRecordingStarted a second time
                // for this recording.
                wasRecordingLastFrame = true;
            }
        }

        /// <summary>
        /// Returns true when the given provider has live audio capture running.
        /// This covers two cases:
        ///   1. The provider reports IsRecording == true (normal).
        ///   2. The provider is the internal ClaraNativeMicSource and it is still
        ///      warming up — the mic device has been started (Microphone.Start was
        ///      called) but IsRecording is not yet true because the short
        ///      warmup coroutine hasn't confirmed samples are flowing yet.
        /// </summary>
        private bool IsProviderEngaged(IClaraMicrophoneProvider p)
        {
            if (p.IsRecording) return true;
            // Only the internal native source has a warmup state. External providers count as
            // engaged only while they report IsRecording.
            if (p == internalProvider && internalSource is ClaraNativeMicSource native && native.IsWarmingUp) return true;
            return false;
        }

        public void StopRecording()
        {
            var provider = ActiveProvider;
            // A stop during warmup still reaches the provider so the device is closed, and the
            // provider then returns no samples, which reports NoAudio.
            if (provider == null || !IsProviderEngaged(provider))
            {
                Log("Not recording, ignoring stop request");
                return;
            }
            var (samples, sampleRate) = provider.StopRecording();
            // Empty audio is reported as an error rather than sent on as an empty WAV.
            if (samples == null || samples.Length == 0)
            {
                OnRecordingError?.Invoke(ClaraStrings.Get("Clara.Mic.NoAudio"));
                return;
            }
            byte[] wavData = ClaraWavEncoder.Encode(samples, sampleRate);
            Log($"Recording stopped. Samples: {samples.Length} @ {sampleRate}Hz → WAV: {wavData.Length} bytes");
            OnRecordingComplete?.Invoke(wavData);
        }

        public void CancelRecording()
        {
            var provider = ActiveProvider;
            if (provider == null || !IsProviderEngaged(provider))
            {
                return;
            }
            provider.CancelRecording();
            Log("Recording cancelled");
        }

        private void EnsureInternalSource()
        {
            // Idempotent: Start and clearing ExternalProvider can both call this without opening a
            // second source.
            if (internalProvider != null) return;
            // SampleRate is read now only as the fallback rate. StartRecording passes the current
            // rate each time.
            var native = new ClaraNativeMicSource(this, SampleRate, amplitudeBufferSize, Log);
            native.OnWarmupTimeout += () =>
                OnRecordingError?.Invoke(ClaraStrings.Get("Clara.Mic.WarmupTimeout"));
            // Level monitoring starts at once so CurrentAmplitude is live before any recording.
            native.StartMonitoring();
            internalProvider = native;
            internalSource = native;
        }

        private void DisposeInternalSource()
        {
            internalSource?.Dispose();
            internalSource = null;
            internalProvider = null;
        }

        private void OnDestroy()
        {
            // Only the external provider is cancelled here. The internal source ends its own
            // capture when disposed.
            if (externalProvider != null && externalProvider.IsRecording)
                externalProvider.CancelRecording();
            externalProvider = null;
            DisposeInternalSource();
        }

        private void Log(string message)
        {
            // Either the component flag or the config flag turns logging on.
            if (debugMode || (config != null && config.DebugMode))
            {
                Debug.Log($"[ClaraMicrophoneService] {message}");
            }
        }
    }
}
