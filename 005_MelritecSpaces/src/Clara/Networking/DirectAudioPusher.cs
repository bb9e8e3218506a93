using System;
using System.Collections;
using Photon.Voice;
using UnityEngine;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Direct audio pusher that bypasses OnAudioFilterRead completely.
    /// Pushes audio directly to PhotonVoice via coroutine timing.
    /// Suited to TTS audio, since clip playback is non-real-time.
    /// </summary>
    public class DirectAudioPusher : IAudioPusher<float>
    {
        // ===== Constants =====
        private const int SAMPLES_PER_FRAME = 960; // 20ms at 48kHz

        // ===== Fields =====
        private readonly MonoBehaviour coroutineRunner;
        private readonly int targetSamplingRate;
        private readonly int targetChannels;

        private Action<float[]> callback;
        private ObjectFactory<float[], int> bufferFactory;
        private Coroutine pushCoroutine;
        private bool isDisposed;

        // ===== Properties =====
        public int SamplingRate => targetSamplingRate;
        public int Channels => targetChannels;
        public string Error { get; private set; }

        // ===== Constructor =====
        public DirectAudioPusher(MonoBehaviour coroutineRunner, int samplingRate, int channels)
        {
            this.coroutineRunner = coroutineRunner;
            this.targetSamplingRate = samplingRate;
            this.targetChannels = channels;
        }

        // ===== IAudioPusher Implementation =====

        /// <summary>
        /// Called by PhotonVoice to set the callback and buffer factory.
        /// </summary>
        public void SetCallback(Action<float[]> callback, ObjectFactory<float[], int> bufferFactory)
        {
            this.callback = callback;
            this.bufferFactory = bufferFactory;
            Debug.Log($"[DirectAudioPusher] Callback set (rate={targetSamplingRate}, channels={targetChannels})");
        }

        /// <summary>
        /// Push an audio clip directly to PhotonVoice.
        /// Uses coroutine to deliver audio at real-time rate for smooth streaming.
        /// </summary>
        public void PushClipAudio(AudioClip clip)
        {
            // Nothing is pushed until PhotonVoice has called SetCallback, and nothing is pushed
            // after Dispose.
            if (isDisposed || callback == null || bufferFactory == null || clip == null)
            {
                return;
            }

            // Stop any existing pushing
            if (pushCoroutine != null && coroutineRunner != null)
            {
                coroutineRunner.StopCoroutine(pushCoroutine);
            }

            // Start new pushing coroutine
            pushCoroutine = coroutineRunner?.StartCoroutine(PushClipCoroutine(clip));
        }

        /// <summary>
        /// Stop any ongoing audio pushing.
        /// </summary>
        public void StopPushing()
        {
            if (pushCoroutine != null && coroutineRunner != null)
            {
                coroutineRunner.StopCoroutine(pushCoroutine);
                pushCoroutine = null;
            }
        }

        // ===== Coroutine =====

        /// <summary>
        /// Coroutine that pushes clip audio in small frames timed to match playback rate.
        /// Uses linear interpolation resampling (like Photon's LinearAudioResampler).
        /// </summary>
        private IEnumerator PushClipCoroutine(AudioClip clip)
        {
            if (clip == null) yield break;

            int clipSamples = clip.samples;
            int clipChannels = clip.channels;
            float[] clipData = new float[clipSamples * clipChannels];

            if (!clip.GetData(clipData, 0))
            {
                Debug.LogWarning($"[DirectAudioPusher] Failed to get clip data");
                yield break;
            }

            float clipDuration = clip.length;
            // Example: a 2.5 s clip at 48000 Hz gives 120000 output samples; a 24000 Hz source
            // gives resampleRatio 0.5.
            int totalOutputSamples = Mathf.CeilToInt(clipDuration * targetSamplingRate);
            float resampleRatio = (float)clip.frequency / targetSamplingRate;
            int outputPosition = 0;
            float startTime = Time.realtimeSinceStartup;

            while (outputPosition < totalOutputSamples && !isDisposed)
            {
                // Calculate how many samples should be played based on elapsed real time
                float elapsedTime = Time.realtimeSinceStartup - startTime;
                // Output is paced to wall-clock time rather than game time, so pausing or slowing
                // Time.timeScale does not stall the stream.
                int expectedSamples = Mathf.FloorToInt(elapsedTime * targetSamplingRate);

                // Push enough frames to keep output ahead of playback
                while (outputPosition < expectedSamples && outputPosition < totalOutputSamples && !isDisposed)
                {
                    int samplesToProduce = Mathf.Min(SAMPLES_PER_FRAME, totalOutputSamples - outputPosition);

                    // Get buffer from factory pool
                    float[] buffer = bufferFactory.New(samplesToProduce * targetChannels);

                    // === Resample using linear interpolation ===
                    for (int i = 0; i < samplesToProduce; i++)
                    {
                        float sourcePos = (outputPosition + i) * resampleRatio;
                        int sourceIndex = Mathf.FloorToInt(sourcePos);
                        float fraction = sourcePos - sourceIndex;

                        // Clamp to valid range
                        sourceIndex = Mathf.Clamp(sourceIndex, 0, clipSamples - 2);

                        // Get source samples (mono or stereo)
                        float sample = 0f;
                        // Clips with more than two channels leave the sample at 0, which produces
                        // silence.
                        if (clipChannels == 1)
                        {
                            // Mono - interpolate between two samples
                            float sample1 = clipData[sourceIndex];
                            float sample2 = clipData[sourceIndex + 1];
                            sample = Mathf.Lerp(sample1, sample2, fraction);
                        }
                        else if (clipChannels == 2)
                        {
                            // Stereo - average L+R for mono output
                            float left1 = clipData[sourceIndex * 2];
                            float left2 = clipData[(sourceIndex + 1) * 2];
                            float right1 = clipData[sourceIndex * 2 + 1];
                            float right2 = clipData[(sourceIndex + 1) * 2 + 1];

                            float left = Mathf.Lerp(left1, left2, fraction);
                            float right = Mathf.Lerp(right1, right2, fraction);
                            sample = (left + right) * 0.5f;
                        }

                        // Write to output buffer
                        if (targetChannels == 1)
                        {
                            // Mono output
                            buffer[i] = sample;
                        }
                        else
                        {
                            // Stereo output (duplicate mono to both channels)
                            buffer[i * 2] = sample;
                            // Any targetChannels other than 1 is written as interleaved stereo, so
                            // the buffer is sized for exactly two channels per sample.
                            buffer[i * 2 + 1] = sample;
                        }
                    }

                    // Push to PhotonVoice
                    callback(buffer);

                    outputPosition += samplesToProduce;
                }

                // Wait for next frame
                yield return null;
            }

            // The reference is cleared only when the clip runs to the end; a coroutine that is
            // stopped from outside is cleared by StopPushing.
            pushCoroutine = null;
        }

        // ===== IDisposable =====
        public void Dispose()
        {
            // Setting the flag first makes a running coroutine leave its loops even if StopPushing
            // cannot reach it because coroutineRunner is null.
            isDisposed = true;
            StopPushing();
            callback = null;
            bufferFactory = null;
            Debug.Log($"[DirectAudioPusher] Disposed");
        }
    }
}
