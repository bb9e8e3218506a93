using System;
using System.Collections;
using Photon.Voice.Unity;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Voice;
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Shares MicrophoneAudioPusher between the Photon voice recorder (voice transmit)
    /// and ClaraMicrophoneService (STT buffering). Only one mic capture, two consumers.
    /// Also takes over mute handling from MuteRecorder so transitions don't pop.
    /// </summary>
    public class ClaraVoiceChatCoordinator : MonoBehaviour, IClaraMicrophoneProvider
    {
        #region Inspector

        [SerializeField, Header("Debug")]
        private bool debugMode = false;

        #endregion

        #region State

        private VoiceConnection voiceConnection;
        private Recorder primaryRecorder;
        private ClaraMicrophoneService microphoneService;
        private MicrophoneAudioPusher micPusher;
        private bool initialized;

        // STT recording state
        private bool isRecording;
        private float recordingStartTime;
        private int targetSampleRate;

        // Original recorder config (restored on destroy)
        private Recorder.InputSourceType originalSourceType;
        private Recorder.MicType originalMicType;

        // Reuse Fusion-system mute state instead of duplicating PTT logic
        private MuteRecorder muteRecorder;
        private global::Spaces.SyncVars.BoolVar muteBoolVar;

        // Transition handling - frame-synced multi-stage mute/unmute
        private Coroutine muteTransitionCoroutine;
        private const int SILENCE_FRAMES_ON_UNMUTE = 3;
        private const float MUTE_TRANSITION_DELAY = 0.1f;
        private const string SETTINGS_MICROPHONE_NAME = "MicrophoneName";

        #endregion

        #region IClaraMicrophoneProvider

        /// <summary>True while the mic pusher is capturing (available for STT).</summary>
        public bool IsAvailable => micPusher != null && micPusher.IsCapturing;

        /// <summary>True while STT is actively buffering.</summary>
        public bool IsRecording => isRecording;

        /// <summary>Seconds since recording started.</summary>
        public float RecordingDuration => isRecording ? Time.time - recordingStartTime : 0f;

        /// <summary>Current normalized mic amplitude (0..1).</summary>
        public float CurrentAmplitude => micPusher != null ? micPusher.CurrentAmplitude : 0f;

        /// <summary>
        /// Start buffering audio for STT. The mic pusher is already capturing - this just enables the buffer.
        /// </summary>
        public void StartRecording(int sampleRate, int maxDurationSeconds)
        {
            // Only one buffering session at a time; a second start while recording is ignored and
            // keeps the original start time and target rate.
            if (micPusher == null || isRecording) return;

            // Kept for StopRecording, which resamples the captured audio to this rate. The capture
            // itself keeps running at the recorder's rate.
            targetSampleRate = sampleRate;
            recordingStartTime = Time.time;
            isRecording = true;

            micPusher.StartBuffering();
            Log($"STT recording started (targetRate={sampleRate})");
        }

        /// <summary>
        /// Stop buffering, return accumulated samples resampled to target rate.
        /// </summary>
        public (float[] samples, int sampleRate) StopRecording()
        {
            if (micPusher == null || !isRecording)
            {
                return (null, 0);
            }

            // Cleared before the empty check, so an empty or null buffer still ends the session
            // and a new StartRecording is accepted.
            isRecording = false;
            float[] raw = micPusher.StopBuffering();

            if (raw == null || raw.Length == 0)
            {
                return (null, 0);
            }

            // The pusher captures at the Photon recorder's session rate, so STT audio usually
            // needs converting. A zero rate on either side skips the resample.
            int captureRate = micPusher.SamplingRate;
            float[] resampled = raw;
            if (captureRate != targetSampleRate && captureRate > 0 && targetSampleRate > 0)
            {
                resampled = Resample(raw, captureRate, targetSampleRate);
                Log($"Resampled {captureRate}Hz -> {targetSampleRate}Hz, {resampled.Length} samples");
            }

            return (resampled, targetSampleRate);
        }

        /// <summary>
        /// Cancel recording without returning data.
        /// </summary>
        public void CancelRecording()
        {
            if (micPusher == null || !isRecording) return;

            isRecording = false;
            micPusher.DiscardBuffer();
            Log("STT recording cancelled");
        }

        #endregion

        #region Unity Lifecycle

        private void Update()
        {
            // Initialization is retried every frame until every dependency exists. After success,
            // Update does nothing.
            if (initialized) return;

            TryInitialize();
        }

        private void TryInitialize()
        {
            // Find VoiceConnection
            if (voiceConnection == null)
            {
                voiceConnection = FindObjectOfType<VoiceConnection>();
                if (voiceConnection == null) return;
            }

            // Wait for it to be fully connected
            if (!voiceConnection.isActiveAndEnabled || voiceConnection.Client == null ||
                voiceConnection.Client.State != Photon.Realtime.ClientState.Joined)
            {
                // Dropping the reference makes the next frame search again, so a VoiceConnection
                // that gets replaced before it joins is still found.
                voiceConnection = null;
                return;
            }

            // VoiceConnection is ready - get its primary recorder
            if (primaryRecorder == null)
            {
                primaryRecorder = voiceConnection.PrimaryRecorder;
                if (primaryRecorder == null) return;
            }

            // Find CLARA's ClaraMicrophoneService
            if (microphoneService == null)
            {
                microphoneService = FindObjectOfType<ClaraMicrophoneService>();
                if (microphoneService == null) return;
            }

            // Everything ready - claim the Recorder now
            SetupSharedMicCapture();

            // Set even when SetupSharedMicCapture fails and returns early, so a failed setup is
            // never retried.
            initialized = true;
        }

        private void SetupSharedMicCapture()
        {
            // Save original settings for restoration
            originalSourceType = primaryRecorder.SourceType;
            originalMicType = primaryRecorder.MicrophoneType;
            // The pusher must run at the recorder's own rate and frame size. A mismatch breaks the
            // encoder pipeline when recording resumes.
            int sessionRecorderRate = (int)primaryRecorder.SamplingRate;
            int sessionFrameSize = sessionRecorderRate / 50; // 20 ms frames (960 at 48k, 320 at 16k, 882 at 44.1k)
            string microphoneDevice = GetSelectedMicrophoneDevice();

            // Disable Photon's internal capture cleanly
            // CRITICAL: must use public API to properly reset VAD/transmit state,
            // otherwise the encoder pipeline freezes on resume
            primaryRecorder.RecordingEnabled = false;

            // Connect CLARA's STT service to our provider
            microphoneService.ExternalProvider = this;

            // Create mic pusher matching the recorder's sampling rate
            // We must match to avoid encoder pipeline disconnect on resume
            micPusher = new MicrophoneAudioPusher(
                this,
                sessionRecorderRate,
                sessionFrameSize,
                primaryRecorder.Logger);
            // A failure here shows up through Error rather than an exception, so it is checked
            // right after the call.
            micPusher.StartMicCapture(microphoneDevice);

            if (micPusher.Error != null)
            {
                Debug.LogError($"[ClaraVoiceChatCoordinator] Failed to start mic pusher: {micPusher.Error}");
                micPusher.Dispose();
                micPusher = null;
                // Undoes everything done before the pusher started, leaving Photon on its own
                // capture and STT without an external provider.
                microphoneService.ExternalProvider = null;
                primaryRecorder.RecordingEnabled = true; // restore Photon
                return;
            }

            // Re-enable Photon's encoder pipeline, now reading from our shared mic pusher
            primaryRecorder.SourceType = Recorder.InputSourceType.Factory;
            // Every pipeline restart gets the same shared pusher instance, so voice and STT keep
            // reading from one capture.
            primaryRecorder.InputFactory = () => micPusher;
            primaryRecorder.RecordingEnabled = true;

            // Take over mic mute management - disable MuteRecorder, handle transitions ourselves
            TakeOverMuteManagement();

            Log("Initialized - shared mic capture active " +
                $"(device='{microphoneDevice}', encoderRate={sessionRecorderRate}, frameSize={sessionFrameSize})");
        }

        /// <summary>
        /// Reuse the Fusion sync var muteBool on MuteRecorder rather than reimplementing the
        /// same PTT + host-override logic. Coordinator gates transition with audio silence
        /// so unmute doesn't pop.
        /// </summary>
        private void TakeOverMuteManagement()
        {
            muteRecorder = primaryRecorder.GetComponent<MuteRecorder>();
            if (muteRecorder == null)
            {
                Debug.LogWarning("[ClaraVoiceChatCoordinator] MuteRecorder not found - mute transitions may pop");
                return;
            }

            muteBoolVar = muteRecorder.muteBool;

            // Disable MuteRecorder so it doesn't fight for TransmitEnabled
            muteRecorder.enabled = false;

            // Apply initial transmit state based on current muteBool and event-mute state
            bool shouldTransmit = !muteBoolVar.Value &&
                                   (LocalPlayer.IsEventHost || !SpacesVoiceSyncFusion.MuteAllActive);
            // Same rule as UpdateTransmitWithSilence: muted by the sync var, or by mute-all unless
            // this player is the event host. At startup the state is applied directly, with no
            // silence transition.
            primaryRecorder.TransmitEnabled = shouldTransmit;

            // Sync with mute changes (no sync var on our side, just event subscription)
            muteBoolVar.onValueChanged += OnMuteBoolChanged;
            SpacesVoiceSyncFusion.muteAllChanged += OnMuteAllChanged;

            Log($"Took over mute management from MuteRecorder (transmit={shouldTransmit})");
        }

        private void OnMuteBoolChanged(bool value)
        {
            // Both mute sources lead to one recomputation, so either change alone can flip
            // transmit.
            UpdateTransmitWithSilence();
        }

        private void OnMuteAllChanged()
        {
            UpdateTransmitWithSilence();
        }

        /// <summary>
        /// Frame-synced mute/unmute transition pattern:
        /// Transition synchronized with actual audio frame delivery.
        /// </summary>
        private void UpdateTransmitWithSilence()
        {
            if (primaryRecorder == null || muteBoolVar == null)
            {
                return;
            }

            bool shouldEnableTransmit = !muteBoolVar.Value &&
                                         (LocalPlayer.IsEventHost || !SpacesVoiceSyncFusion.MuteAllActive);

            // Cancel any pending transition
            if (muteTransitionCoroutine != null)
            {
                // A newer change replaces a pending delayed mute. An unmute that arrives during
                // the delay stops the coroutine before TransmitEnabled is turned off.
                StopCoroutine(muteTransitionCoroutine);
                muteTransitionCoroutine = null;
                if (shouldEnableTransmit && micPusher != null)
                {
                    micPusher.SuppressAudio = false;
                }
            }

            // Only real state changes act. When transmit already matches, nothing happens apart
            // from cancelling the coroutine above.
            if (!shouldEnableTransmit && primaryRecorder.TransmitEnabled)
            {
                // MUTING: Gate at source (suppress our own push) + delayed disable
                if (micPusher != null)
                {
                    micPusher.SuppressAudio = true;
                }
                // Suppression silences the pusher's output now. Transmit is turned off
                // MUTE_TRANSITION_DELAY seconds later, so the stream ends in silence instead of
                // being cut mid-signal.
                muteTransitionCoroutine = StartCoroutine(DelayedMute());
            }
            else if (shouldEnableTransmit && !primaryRecorder.TransmitEnabled)
            {
                // UNMUTING: Immediate enable, push silence directly
                primaryRecorder.TransmitEnabled = true;
                // Silence frames go in before suppression is lifted, so the encoder starts from
                // quiet audio and the first real frame doesn't pop.
                micPusher?.PushSilenceFrames(SILENCE_FRAMES_ON_UNMUTE);
                if (micPusher != null)
                {
                    micPusher.SuppressAudio = false;
                }
            }
        }

        private IEnumerator DelayedMute()
        {
            // 0.1 s is five 20 ms frames, which gives the suppressed silence time to reach the
            // encoder.
            yield return new WaitForSeconds(MUTE_TRANSITION_DELAY);

            if (primaryRecorder != null)
            {
                primaryRecorder.TransmitEnabled = false;
            }

            // Cleared on completion so a later UpdateTransmitWithSilence does not stop a coroutine
            // that has already finished.
            muteTransitionCoroutine = null;
        }

        private void OnDestroy()
        {
            // Cancel pending transition
            if (muteTransitionCoroutine != null)
            {
                StopCoroutine(muteTransitionCoroutine);
                muteTransitionCoroutine = null;
            }

            // Unsubscribe from mute sources first to prevent stray updates during teardown
            if (muteBoolVar != null)
            {
                muteBoolVar.onValueChanged -= OnMuteBoolChanged;
            }
            SpacesVoiceSyncFusion.muteAllChanged -= OnMuteAllChanged;

            // Re-enable MuteRecorder so Fusion-system mute handling resumes
            if (muteRecorder != null)
            {
                // Hands mute control back to MuteRecorder, which was disabled during takeover.
                muteRecorder.enabled = true;
            }

            // Disconnect STT service
            if (microphoneService != null)
            {
                microphoneService.ExternalProvider = null;
            }

            // Stop STT recording if still active
            if (isRecording && micPusher != null)
            {
                // Discarded, not returned, since no caller is left to receive the samples.
                micPusher.DiscardBuffer();
                isRecording = false;
            }

            // Restore Photon's original recorder state (only if we took it over)
            if (primaryRecorder != null && micPusher != null)
            {
                try
                {
                    // Recording is switched off around the source change, in the same order as
                    // setup, so the pipeline restarts cleanly with the original source.
                    primaryRecorder.RecordingEnabled = false;
                    primaryRecorder.SourceType = originalSourceType;
                    primaryRecorder.MicrophoneType = originalMicType;
                    primaryRecorder.RecordingEnabled = true;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[ClaraVoiceChatCoordinator] Failed to restore recorder: {ex.Message}");
                }
            }

            // Shutdown mic pusher
            if (micPusher != null)
            {
                // Shut down only after the recorder has stopped using it as its input factory.
                micPusher.Shutdown();
                micPusher = null;
            }

            Log("Destroyed");
        }

        #endregion

        #region Helpers

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraVoiceChatCoordinator] {message}");
            }
        }

        private string GetSelectedMicrophoneDevice()
        {
            if (Microphone.devices.Length == 0)
            {
                return null;
            }

            // A saved device name is used only if it still appears in the current device list.
            // Otherwise the first device is used.
            string savedDevice = PlayerPrefs.GetString(SETTINGS_MICROPHONE_NAME, string.Empty);
            if (!string.IsNullOrEmpty(savedDevice))
            {
                foreach (var device in Microphone.devices)
                {
                    if (device == savedDevice)
                    {
                        return savedDevice;
                    }
                }
            }

            return Microphone.devices[0];
        }

        /// <summary>
        /// Linear interpolation resampler. Fine for voice speech (no transients worth preserving).
        /// </summary>
        private static float[] Resample(float[] input, int fromRate, int toRate)
        {
            if (fromRate == toRate) return input;

            // Example: 48000 to 16000 gives ratio 3.0, so 4800 input samples become 1600. Output i
            // reads around input 3*i.
            double ratio = (double)fromRate / toRate;
            // Truncates, so a partial trailing output sample is dropped.
            int outputLength = (int)(input.Length / ratio);
            float[] output = new float[outputLength];

            for (int i = 0; i < outputLength; i++)
            {
                double srcIndex = i * ratio;
                int idx = (int)srcIndex;
                float frac = (float)(srcIndex - idx);
                // At the last input sample there is no right neighbour, so the value is copied as
                // is.
                if (idx + 1 < input.Length)
                {
                    output[i] = Mathf.Lerp(input[idx], input[idx + 1], frac);
                }
                else if (idx < input.Length)
                {
                    output[i] = input[idx];
                }
            }

            return output;
        }

        #endregion
    }
}
