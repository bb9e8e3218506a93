using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Voice;
using UnityEngine;

/// <summary>
/// Standalone microphone capture for both Photon Voice and Clara models.
/// 
/// - StartBuffering / StopBuffering collect audio for STT while IsBuffering is true.
/// - Mic clip playback is the sample source. Position wraparound is handled as a 
///   circular buffer boundary.
/// - When SuppressAudio is true, sends silence to Photon for TTS playback.
/// </summary>
/// 

namespace Melritec.Spaces.Voice
{
    /// <summary>
    /// Owns one looping Unity mic clip and fans out each frame to the Photon push callback and an
    /// optional STT buffer.
    /// </summary>
    public class MicrophoneAudioPusher : IAudioPusher<float>, IAudioDesc, IDisposable
    {
        // --- Mic capture ---
        private readonly MonoBehaviour coroutineRunner;
        private readonly Photon.Voice.ILogger logger;
        private Action<float[]> callback;
        private ObjectFactory<float[], int> bufferFactory;
        private AudioClip micClip;
        private string micDevice;
        private int captureSampleRate;
        private int lastReadPosition;
        private Coroutine captureCoroutine;
        private bool isDisposed;
        private bool isBuffering;
        private List<float> claraBuffer;
        private float currentAmplitude;
        private readonly int samplesPerFrame;
        private const int MIC_CLIP_LENGTH_SECONDS = 10;

        // --- Suppression ---
        private bool wasSuppressed;
        private int suppressFadeRemaining;
        private const int SUPPRESS_FADE_FRAMES = 4;

        // --- Public accessors for VoiceConnection compatibility ---
        public int SamplingRate => captureSampleRate;
        public int Channels => 1;
        public string Error { get; private set; }
        public float CurrentAmplitude => currentAmplitude;
        public bool IsCapturing => !isDisposed && micClip != null;
        public bool IsBuffering => isBuffering;

        /// <summary>
        /// When true, the pusher sends silence frames to Photon instead of real mic audio.
        /// Used during TTS playback so STT doesn't hear the speaker output.
        /// </summary>
        public bool SuppressAudio { get; set; }

        public MicrophoneAudioPusher(MonoBehaviour coroutineRunner, int sampleRate, int frameSize, Photon.Voice.ILogger logger = null)
        {
            this.coroutineRunner = coroutineRunner;
            this.captureSampleRate = sampleRate;
            this.samplesPerFrame = frameSize;
            this.claraBuffer = new List<float>();
            this.logger = logger;
        }

        /// <summary>
        /// Called by Photon Voice LocalVoice.AddPusher(this). Sets the push callback.
        /// </summary>
        public void SetCallback(Action<float[]> callback, ObjectFactory<float[], int> bufferFactory)
        {
            this.callback = callback;
            this.bufferFactory = bufferFactory;
            Debug.Log("[MicrophoneAudioPusher] Photon Voice callback set");
        }

        /// <summary>
        /// Start local microphone clip capture and begin pushing frames to Photon/Clara.
        /// </summary>
        public void StartMicCapture(string device)
        {
            if (isDisposed)
            {
                Error = "Pusher has been disposed";
                return;
            }

            if (micClip != null)
            {
                Debug.LogWarning("[MicrophoneAudioPusher] Mic capture already active");
                return;
            }

            micDevice = device;

            // Ensure no stale recording session exists before starting
            if (Microphone.IsRecording(micDevice))
            {
                Debug.Log($"[MicrophoneAudioPusher] Stopping existing recording on '{micDevice}'");
                Microphone.End(micDevice);
            }

            micClip = Microphone.Start(micDevice, true, MIC_CLIP_LENGTH_SECONDS, captureSampleRate);
            if (micClip == null)
            {
                Error = $"Failed to start microphone '{micDevice}'";
                Debug.LogError($"[MicrophoneAudioPusher] {Error}");
                return;
            }

            lastReadPosition = 0;
            captureCoroutine = coroutineRunner.StartCoroutine(CaptureCoroutine());

            Debug.Log($"[MicrophoneAudioPusher] Mic capture started: device='{micDevice}', rate={captureSampleRate}, frameSize={samplesPerFrame}");
        }

        /// <summary>
        /// Start buffering audio for Clara STT.
        /// </summary>
        public void StartBuffering()
        {
            claraBuffer.Clear();
            isBuffering = true;
            Debug.Log("[MicrophoneAudioPusher] STT buffering started");
        }

        /// <summary>
        /// Stop buffering and return captured audio.
        /// </summary>
        public float[] StopBuffering()
        {
            isBuffering = false;
            float[] data = claraBuffer.ToArray();
            claraBuffer.Clear();
            Debug.Log($"[MicrophoneAudioPusher] STT buffering stopped, {data.Length} samples captured");
            return data;
        }

        /// <summary>
        /// Discard buffered audio without returning it.
        /// </summary>
        public void DiscardBuffer()
        {
            isBuffering = false;
            claraBuffer.Clear();
            Debug.Log("[MicrophoneAudioPusher] STT buffer discarded");
        }

        /// <summary>
        /// Coroutine that polls the local microphone clip position and pushes data to Photon/Clara.
        /// Each iteration may contain multiple frames. Cursor advancement is kept separate
        /// from frame emission.
        /// </summary>
        private IEnumerator CaptureCoroutine()
        {
            int waitFrames = 0;
            // Waits up to 200 frames for the device to report a positive position; after that
            // capture proceeds anyway and the warning below is logged.
            while (Microphone.GetPosition(micDevice) <= 0 && waitFrames < 200)
            {
                waitFrames++;
                yield return null;
            }
            if (Microphone.GetPosition(micDevice) <= 0)
            {
                Debug.LogWarning("[MicrophoneAudioPusher] Microphone did not start producing data in time");
            }

            // The clip loops every MIC_CLIP_LENGTH_SECONDS, so clipSamples is the ring size; at
            // 48000 Hz that is 480000 samples.
            int clipSamples = micClip.samples;
            float[] readBuffer = new float[samplesPerFrame];

            while (!isDisposed && micClip != null)
            {
                int micPosition = Microphone.GetPosition(micDevice);
                if (micPosition < 0)
                {
                    Debug.LogWarning("[MicrophoneAudioPusher] Microphone position returned negative, device may be disconnected");
                    yield return null;
                    continue;
                }

                int availableSamples;
                // Equal positions are read as zero available samples, so if more than one full
                // clip length goes by between polls, that audio is lost without any notice.
                if (micPosition >= lastReadPosition)
                {
                    availableSamples = micPosition - lastReadPosition;
                }
                else
                {
                    // Position wrapped around the circular buffer
                    availableSamples = clipSamples - lastReadPosition + micPosition;
                }

                // Only whole frames are emitted; any remainder stays unread and is counted again
                // on the next poll because lastReadPosition only advances per frame.
                while (availableSamples >= samplesPerFrame)
                {
                    if (readBuffer.Length != samplesPerFrame)
                    {
                        readBuffer = new float[samplesPerFrame];
                    }

                    // A frame that crosses the end of the clip is read in two parts, the tail
                    // first and then the start; e.g. 300 samples until the wrap with a 960-sample
                    // frame gives parts of 300 and 660.
                    int samplesUntilWrap = clipSamples - lastReadPosition;
                    if (samplesUntilWrap >= samplesPerFrame)
                    {
                        micClip.GetData(readBuffer, lastReadPosition);
                    }
                    else
                    {
                        // Read data spanning the wraparound boundary
                        float[] part1 = new float[samplesUntilWrap];
                        float[] part2 = new float[samplesPerFrame - samplesUntilWrap];
                        micClip.GetData(part1, lastReadPosition);
                        micClip.GetData(part2, 0);
                        Array.Copy(part1, 0, readBuffer, 0, samplesUntilWrap);
                        Array.Copy(part2, 0, readBuffer, samplesUntilWrap, part2.Length);
                    }

                    // The modulo keeps the cursor inside the ring, so a read ending exactly at
                    // clipSamples returns it to 0.
                    lastReadPosition = (lastReadPosition + samplesPerFrame) % clipSamples;
                    availableSamples -= samplesPerFrame;

                    // readBuffer is reused on every frame, so ProcessIncomingFrame must copy what
                    // it keeps instead of holding the array.
                    ProcessIncomingFrame(readBuffer, samplesPerFrame);
                }

                yield return null;
            }
        }

        /// <summary>
        /// Process one frame of audio data for both Photon Voice and Clara buffering.
        /// </summary>
        private void ProcessIncomingFrame(float[] frame, int frameLen)
        {
            if (frame == null || frameLen <= 0)
            {
                return;
            }

            // Calculate peak amplitude
            float maxAmplitude = 0f;
            // The peak is taken from the real mic samples before suppression, so CurrentAmplitude
            // still shows speech while the output is muted.
            for (int i = 0; i < frameLen; i++)
            {
                float amplitude = Mathf.Abs(frame[i]);
                if (amplitude > maxAmplitude)
                {
                    maxAmplitude = amplitude;
                }
            }
            currentAmplitude = maxAmplitude;

            // Push to Photon Voice (real audio or silence if suppressed)
            if (callback != null)
            {
                // Photon may keep the pushed array, so each frame gets its own buffer rather than
                // readBuffer.
                float[] buffer = bufferFactory != null
                    ? bufferFactory.New(frameLen)
                    : new float[frameLen];

                if (SuppressAudio)
                {
                    // The fade restarts only on the change from unsuppressed to suppressed, not on
                    // every suppressed frame.
                    if (!wasSuppressed)
                    {
                        suppressFadeRemaining = SUPPRESS_FADE_FRAMES;
                        wasSuppressed = true;
                    }

                    if (suppressFadeRemaining > 0)
                    {
                        Array.Copy(frame, buffer, frameLen);
                        // Over 4 frames the gain ramps 1→0.75, 0.75→0.5, 0.5→0.25 and 0.25→0 in
                        // turn, sample by sample within each frame, so muting produces no click.
                        float fadeFrom = (suppressFadeRemaining - 1) / (float)SUPPRESS_FADE_FRAMES;
                        float fadeTo = suppressFadeRemaining / (float)SUPPRESS_FADE_FRAMES;
                        for (int i = 0; i < frameLen; i++)
                        {
                            buffer[i] *= Mathf.Lerp(fadeTo, fadeFrom, (float)i / frameLen);
                        }
                        suppressFadeRemaining--;
                    }
                    else
                    {
                        Array.Clear(buffer, 0, frameLen);
                    }
                }
                else
                {
                    // Clearing the flag here means the next suppression fades again; unmuting has
                    // no fade-in and jumps straight to full gain.
                    wasSuppressed = false;
                    Array.Copy(frame, buffer, frameLen);
                }

                callback(buffer);
            }

            // Buffer for Clara STT (always real audio, regardless of SuppressAudio)
            if (isBuffering)
            {
                float[] claraCopy = new float[frameLen];
                Array.Copy(frame, claraCopy, frameLen);
                claraBuffer.AddRange(claraCopy);
            }
        }

        /// <summary>
        /// Push silence frames directly to Photon Voice.
        /// </summary>
        public void PushSilenceFrames(int count)
        {
            // Does nothing unless both the callback and the factory are set; a count of zero or
            // less pushes nothing.
            if (callback == null || bufferFactory == null) return;

            for (int i = 0; i < count; i++)
            {
                float[] silence = bufferFactory.New(samplesPerFrame);
                // The factory may hand back a recycled buffer with old data, so it is cleared
                // explicitly.
                Array.Clear(silence, 0, samplesPerFrame);
                callback(silence);
            }
        }

        /// <summary>
        /// This only detaches Photon; the mic, the coroutine and STT buffering keep running until
        /// Shutdown is called.
        /// </summary>
        public void Dispose()
        {
            callback = null;
            bufferFactory = null;
            Debug.Log("[MicrophoneAudioPusher] Dispose called (Photon callback cleared, mic capture continues)");
        }

        /// <summary>
        /// Fully shut down microphone capture.
        /// </summary>
        public void Shutdown()
        {
            // isDisposed also ends the capture loop and blocks StartMicCapture later, so a pusher
            // that has been shut down cannot be restarted.
            if (isDisposed) return;
            isDisposed = true;

            if (captureCoroutine != null && coroutineRunner != null)
            {
                coroutineRunner.StopCoroutine(captureCoroutine);
                captureCoroutine = null;
            }

            if (micClip != null)
            {
                Microphone.End(micDevice);
                Debug.Log($"[MicrophoneAudioPusher] Microphone.End('{micDevice}')");
            }
            micClip = null;

            callback = null;
            bufferFactory = null;
            // After this, StartBuffering or StopBuffering would dereference null, so buffering
            // must not be used after Shutdown.
            claraBuffer = null;

            currentAmplitude = 0f;

            Debug.Log("[MicrophoneAudioPusher] Shutdown complete");
        }
    }
}
