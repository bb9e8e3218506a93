/*
 * Wraps Unity's Microphone API as a microphone provider with two modes that take turns on the
 * selected device: a looping one-second monitoring clip that keeps a live peak amplitude while
 * idle, and a non-looping recording clip sized to the requested maximum duration. StartRecording
 * ends monitoring, opens the recording clip and runs a warmup coroutine on the supplied
 * MonoBehaviour, and IsRecording only turns true once the device's write position moves past zero.
 * Stopping, cancelling and a warmup timeout each end the recording device and resume monitoring.
 * Tick has to be called every frame to refresh CurrentAmplitude, and after Dispose the public
 * entry points return early.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    internal class ClaraNativeMicSource : IClaraMicrophoneProvider, IDisposable
    {
        private const string SettingsMicrophoneNameKey = "MicrophoneName";
        private const int MonitoringSampleRate = 16000;
        private const int MonitoringClipSeconds = 1;
        private const float MicWarmupTimeoutSeconds = 1f;

        private readonly MonoBehaviour coroutineRunner;
        private readonly int defaultSampleRate;
        private readonly int amplitudeBufferSize;
        private readonly Action<string> log;

        private AudioClip recordingClip;
        private string recordingDevice;
        private bool isRecording;
        private float recordingStartTime;
        private int recordingSampleRate;
        private Coroutine warmupCoroutine;

        private AudioClip monitoringClip;
        private string monitoringDevice;
        private bool isMonitoring;
        private float[] amplitudeBuffer;
        private int lastMonitorPosition;
        private float currentAmplitude;
        private bool disposed;

        public ClaraNativeMicSource(MonoBehaviour coroutineRunner, int defaultSampleRate, int amplitudeBufferSize, Action<string> log)
        {
            this.coroutineRunner = coroutineRunner;
            this.defaultSampleRate = defaultSampleRate;
            // A non-positive size falls back to 256 samples, so the amplitude buffer is never
            // empty.
            this.amplitudeBufferSize = amplitudeBufferSize > 0 ? amplitudeBufferSize : 256;
            // A null logger becomes a no-op delegate, so the rest of the class calls log without
            // null checks.
            this.log = log ?? delegate { };
            amplitudeBuffer = new float[this.amplitudeBufferSize];
        }

        public bool IsAvailable => !disposed && Microphone.devices.Length > 0;
        public bool IsRecording => isRecording;

        /// <summary>
        /// True during the brief warmup window between Microphone.Start() and the
        /// first confirmed audio sample. isRecording is false during this window,
        /// but the device is already open.
        /// </summary>
        public bool IsWarmingUp => warmupCoroutine != null;

        /// <summary>Fires when the mic fails to produce audio within the warmup timeout.</summary>
        public event Action OnWarmupTimeout;

        /// <summary>
        /// Uses scaled Time.time and reads zero during warmup, because isRecording is still false
        /// then.
        /// </summary>
        public float RecordingDuration => isRecording ? Time.time - recordingStartTime : 0f;
        public float CurrentAmplitude => currentAmplitude;

        public void StartRecording(int sampleRate, int maxDurationSeconds)
        {
            // A start is also rejected while warming up, so a second Microphone.Start cannot
            // replace the pending recording clip.
            if (disposed || isRecording || warmupCoroutine != null) return;
            if (!IsAvailable) { log("StartRecording aborted — no microphone available"); return; }

            // Monitoring must end first: both modes use the same selected device, and
            // StartMonitoring refuses a device that is already recording.
            StopMonitoring();

            recordingDevice = GetSelectedMicrophoneDevice();
            recordingSampleRate = sampleRate > 0 ? sampleRate : defaultSampleRate;

            log($"Starting recording with device: {recordingDevice}");
            // With loop set to false the clip holds maxDurationSeconds of audio; for example, 20
            // seconds at 16000 Hz gives 320000 samples.
            recordingClip = Microphone.Start(recordingDevice, false, maxDurationSeconds, recordingSampleRate);
            if (recordingClip == null)
            {
                log("Failed to start microphone");
                // On failure, monitoring is resumed so the amplitude reading keeps working.
                StartMonitoring();
                return;
            }
            // The stored coroutine handle is what IsWarmingUp reports, and it is what Stop, Cancel
            // and Dispose check to abort the warmup.
            warmupCoroutine = coroutineRunner.StartCoroutine(WaitForMicReadyCoroutine());
        }

        public (float[] samples, int sampleRate) StopRecording()
        {
            if (disposed) return (null, 0);

            // A stop during warmup closes the device and returns (null, 0), because no samples
            // were confirmed yet.
            if (warmupCoroutine != null)
            {
                coroutineRunner.StopCoroutine(warmupCoroutine);
                warmupCoroutine = null;
                Microphone.End(recordingDevice);
                recordingClip = null;
                StartMonitoring();
                log("Recording stopped during warmup — no audio captured");
                return (null, 0);
            }

            if (!isRecording) return (null, 0);

            // The write position equals the number of samples captured so far, and it becomes the
            // length of the copy.
            int position = Microphone.GetPosition(recordingDevice);
            // A full non-looping clip stops the device by itself and reports 0, so the whole clip
            // counts as captured.
            if (position <= 0 && recordingClip != null && !Microphone.IsRecording(recordingDevice))
                position = recordingClip.samples;
            Microphone.End(recordingDevice);
            isRecording = false;

            // Monitoring restarts before the empty checks, so the device resumes even when nothing
            // is returned.
            StartMonitoring();

            if (position <= 0 || recordingClip == null)
                return (null, 0);

            // Only the written prefix is copied. For example, 2.5 seconds at 16000 Hz gives
            // position 40000, so 40000 samples are returned rather than the whole clip.
            var samples = new float[position];
            recordingClip.GetData(samples, 0);
            // The sample rate returned is the one chosen at start, not the monitoring rate.
            recordingClip = null;

            log($"Recording stopped. Samples: {position}");
            return (samples, recordingSampleRate);
        }

        public void CancelRecording()
        {
            if (disposed) return;

            // This mirrors the warmup branch of StopRecording but returns no data.
            if (warmupCoroutine != null)
            {
                coroutineRunner.StopCoroutine(warmupCoroutine);
                warmupCoroutine = null;
                Microphone.End(recordingDevice);
                recordingClip = null;
                StartMonitoring();
                log("Recording cancelled during warmup");
                return;
            }

            if (!isRecording) return;
            Microphone.End(recordingDevice);
            recordingClip = null;
            isRecording = false;
            log("Recording cancelled");
            StartMonitoring();
        }

        public void StartMonitoring()
        {
            if (disposed || isMonitoring || !IsAvailable) return;

            string device = GetSelectedMicrophoneDevice();
            if (string.IsNullOrEmpty(device))
            {
                log("Cannot start monitoring — no device selected");
                return;
            }

            // Skips the start when the device is already in use, for example while a recording is
            // still open.
            if (Microphone.IsRecording(device))
            {
                log($"Device '{device}' is already recording — skipping monitoring start");
                return;
            }

            monitoringDevice = device;
            // A looping one-second clip at 16000 Hz holds 16000 samples, and its write position
            // wraps back to the start every second.
            monitoringClip = Microphone.Start(device, true, ClaraNativeMicSource.MonitoringClipSeconds, ClaraNativeMicSource.MonitoringSampleRate);
            if (monitoringClip == null)
            {
                log("Microphone.Start returned null — monitoring not started");
                monitoringDevice = null;
                return;
            }
            isMonitoring = true;
            // The position tracker is reset so the first Tick after a restart is not skipped as
            // unchanged.
            lastMonitorPosition = 0;
            log("Monitoring started");
        }

        public void StopMonitoring()
        {
            if (!isMonitoring) return;
            if (!string.IsNullOrEmpty(monitoringDevice))
                Microphone.End(monitoringDevice);
            isMonitoring = false;
            monitoringClip = null;
            monitoringDevice = null;
            currentAmplitude = 0f;
        }

        public void RestartMonitoring()
        {
            StopMonitoring();
            StartMonitoring();
        }

        public void Tick()
        {
            if (disposed) return;
            UpdateAmplitude();
        }

        private void UpdateAmplitude()
        {
            AudioClip clip = null;
            string dev = null;
            // The recording clip wins over the monitoring clip. With neither active, the amplitude
            // drops to zero.
            if (isRecording && recordingClip != null) { clip = recordingClip; dev = recordingDevice; }
            else if (isMonitoring && monitoringClip != null) { clip = monitoringClip; dev = monitoringDevice; }
            if (clip == null || string.IsNullOrEmpty(dev)) { currentAmplitude = 0f; return; }

            int position = Microphone.GetPosition(dev);
            // When the position is zero or unchanged since the last read, the previous amplitude
            // is kept. Both clips share lastMonitorPosition.
            if (position <= 0 || position == lastMonitorPosition) return;

            if (amplitudeBuffer == null || amplitudeBuffer.Length != amplitudeBufferSize)
                amplitudeBuffer = new float[amplitudeBufferSize];

            int clipSamples = clip.samples;
            // The window ends at the write position and is capped by the buffer, the position and
            // the clip length. With a 256-sample buffer, position 100 reads 100 samples from 0,
            // while position 8000 reads 256 samples from 7744.
            int safeSamplesToRead = Mathf.Min(new[] { amplitudeBufferSize, position, clipSamples });
            if (safeSamplesToRead <= 0) return;

            int startPosition = position - safeSamplesToRead;
            if (startPosition < 0) startPosition = 0;

            if (startPosition + safeSamplesToRead > clipSamples)
            {
                safeSamplesToRead = clipSamples - startPosition;
                if (safeSamplesToRead <= 0) return;
            }

            lastMonitorPosition = position;

            try
            {
                // GetData fills the whole buffer from startPosition, but only the first
                // safeSamplesToRead entries are scanned.
                clip.GetData(amplitudeBuffer, startPosition);
                float maxAmplitude = 0f;
                for (int i = 0; i < safeSamplesToRead; i++)
                {
                    float absAmplitude = Mathf.Abs(amplitudeBuffer[i]);
                    if (absAmplitude > maxAmplitude) maxAmplitude = absAmplitude;
                }
                // The amplitude is the largest absolute sample value in the window.
                currentAmplitude = maxAmplitude;
            }
            catch (Exception)
            {
                // Any exception from the read resets the amplitude to zero instead of escaping
                // from Tick.
                currentAmplitude = 0f;
            }
        }

        private string GetSelectedMicrophoneDevice()
        {
            if (!IsAvailable) return null;
            // The saved name from PlayerPrefs is used only if it matches a currently listed
            // device. Otherwise the first listed device is used.
            string savedDevice = PlayerPrefs.GetString(ClaraNativeMicSource.SettingsMicrophoneNameKey, string.Empty);
            if (!string.IsNullOrEmpty(savedDevice))
            {
                foreach (var device in Microphone.devices)
                    if (device == savedDevice) return savedDevice;
                log($"Saved microphone '{savedDevice}' not found, falling back to default");
            }
            return Microphone.devices[0];
        }

        private IEnumerator WaitForMicReadyCoroutine()
        {
            float elapsed = 0f;

            // Polls once per frame until the device reports a position above zero, meaning samples
            // are arriving.
            while (Microphone.GetPosition(recordingDevice) <= 0)
            {
                // Unscaled delta time keeps the timeout counting real seconds whatever
                // Time.timeScale is set to.
                elapsed += Time.unscaledDeltaTime;
                // After one second with no samples, the device is ended, warmup state is cleared,
                // monitoring resumes and OnWarmupTimeout is raised.
                if (elapsed >= MicWarmupTimeoutSeconds)
                {
                    log($"Microphone warmup timed out — device failed to start delivering audio");
                    Microphone.End(recordingDevice);
                    recordingClip = null;
                    warmupCoroutine = null;
                    StartMonitoring();
                    OnWarmupTimeout?.Invoke();
                    yield break;
                }
                yield return null;
            }
            log($"Microphone ready after {elapsed:F3}s warmup");
            warmupCoroutine = null;
            isRecording = true;
            // The start time is set only here, so RecordingDuration excludes the warmup wait.
            recordingStartTime = Time.time;
            lastMonitorPosition = 0;
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag is set first, so every guarded method returns early from here on.
            disposed = true;
            if (warmupCoroutine != null && coroutineRunner != null)
            {
                coroutineRunner.StopCoroutine(warmupCoroutine);
                warmupCoroutine = null;
            }
            // The recording device is ended only if it is still open; StopMonitoring then releases
            // the monitoring clip.
            if (!string.IsNullOrEmpty(recordingDevice) && Microphone.IsRecording(recordingDevice))
                Microphone.End(recordingDevice);
            StopMonitoring();
            recordingClip = null;
            isRecording = false;
        }
    }
}
