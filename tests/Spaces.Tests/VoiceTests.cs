using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melritec.Spaces.Voice;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 026: the shared microphone pusher (Photon Voice and the STT buffer) and the voice indicators.</summary>
    public class VoiceTests : EngineTest
    {
        /// <summary>
        /// Every new buffer starts filled with 9f, so any sample the pusher leaves unwritten shows
        /// up and fails the exact 0 and 0.5 checks.
        /// </summary>
        sealed class Buffers : ObjectFactory<float[], int> { public float[] New(int size) => Enumerable.Repeat(9f, size).ToArray(); }

        /// <summary>Lets the stand-in microphone hear a 16-bit mono WAV of the given samples while the action runs.</summary>
        static void Hearing(int rate, Func<int, float> sample, int count, Action run)
        {
            string path = Path.Combine(Path.GetTempPath(), $"spaces-mic-{Guid.NewGuid():N}.wav");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // This is the 44-byte PCM header. For 48000 samples the data chunk is 96000 bytes
                // and the RIFF size is 36 more, 96036. The fmt chunk declares format 1 with one
                // channel, a byte rate of rate*2 and a block align of 2.
                w.Write("RIFF".ToCharArray()); w.Write(36 + count * 2); w.Write("WAVEfmt ".ToCharArray());
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write("data".ToCharArray()); w.Write(count * 2);
                // Samples are scaled to 16-bit, so 0.5 becomes about 16384 and reads back as 0.5
                // within the three-decimal tolerances used below.
                for (int i = 0; i < count; i++) w.Write((short)Mathf.RoundToInt(sample(i) * 32767));
            }
            // The finally block clears the path and deletes the file even when an assertion
            // throws, so no later test hears this audio.
            Microphone.SourceWavPath = path;
            try { run(); }
            finally { Microphone.SourceWavPath = null; File.Delete(path); }
        }

        /// <summary>
        /// At 48000 Hz with 960-sample frames, 0.2 s is 9600 samples, or 10 frames. The range 9–10
        /// allows a frame still pending at the wait's end.
        /// </summary>
        [Fact]
        public void RecorderTakesThePusherAndGetsWholeFramesWhileCaptureOutlivesDispose()
        {
            var recorder = Make<Recorder>("recorder");
            var pusher = new MicrophoneAudioPusher(recorder, 48000, 960);
            recorder.SourceType = Recorder.InputSourceType.Factory;
            recorder.InputFactory = () => pusher;
            recorder.RecordingEnabled = true;

            // A null device is the default microphone, which the log shows as device=''.
            pusher.StartMicCapture(null);
            Engine.Wait(0.2f);

            Assert.InRange(recorder.FramesSent, 9, 10);
            Assert.Contains("[MicrophoneAudioPusher] Mic capture started: device='', rate=48000, frameSize=960", Logs);
            // Disabling recording stops the frame count, but capture goes on until Shutdown.
            recorder.RecordingEnabled = false;
            Engine.Wait(0.1f);
            Assert.InRange(recorder.FramesSent, 9, 10);
            Assert.True(pusher.IsCapturing);
            pusher.Shutdown();
            Assert.False(pusher.IsCapturing);
            Assert.False(Microphone.IsRecording(null));
        }

        /// <summary>
        /// The ramp repeats every 2000 samples from -0.5 to just under 0.5. Its 485100 samples make
        /// 11 s at 44100 Hz, enough to cover the 10.8 s wait.
        /// </summary>
        [Fact]
        public void FramesAcrossTheRingsWrapKeepTheirOrderInTheSttBuffer()
        {
            Func<int, float> ramp = k => ((k % 2000) - 1000) / 2000f;
            Hearing(44100, ramp, 485100, () =>
            {
                var pusher = new MicrophoneAudioPusher(Make<Recorder>("host"), 44100, 960);
                pusher.StartBuffering();
                pusher.StartMicCapture(null);
                Engine.Wait(10.8f); // the 10 s ring (441000 samples, not a whole number of frames) wraps

                float[] heard = pusher.StopBuffering();

                // The buffer holds whole frames only and is longer than the 441000-sample ring.
                // Comparing each heard[k] with ramp(k) proves that no sample is lost, repeated or
                // reordered across the wrap.
                Assert.True(heard.Length > 441000 && heard.Length % 960 == 0);
                for (int k = 0; k < heard.Length; k++)
                    if (Mathf.Abs(heard[k] - ramp(k)) > 1e-3f) Assert.Fail($"sample {k}: {heard[k]} instead of {ramp(k)}");
                Assert.Contains($"[MicrophoneAudioPusher] STT buffering stopped, {heard.Length} samples captured", Logs);
            });
        }

        /// <summary>
        /// One second of constant 0.5 is fed in. Frames pushed before suppression keep the full
        /// 0.5.
        /// </summary>
        [Fact]
        public void SuppressionFadesPhotonOutOverFourFramesWhileSttAndAmplitudeKeepTheVoice()
        {
            Hearing(48000, _ => 0.5f, 48000, () =>
            {
                var frames = new List<float[]>();
                var pusher = new MicrophoneAudioPusher(Make<Recorder>("host"), 48000, 960);
                pusher.SetCallback(frames.Add, new Buffers());
                pusher.StartMicCapture(null);
                Engine.Wait(0.1f);
                Assert.Equal(0.5f, pusher.CurrentAmplitude, 3);
                Assert.All(frames, f => Assert.Equal(0.5f, f[500], 3));

                pusher.SuppressAudio = true;
                pusher.StartBuffering();
                frames.Clear();
                Engine.Wait(0.2f);

                // Suppressed output starts at gains 1, 0.75, 0.5 and 0.25 on four frames and
                // reaches almost zero by the fourth frame's last sample. Every later frame is pure
                // silence.
                Assert.Equal(new[] { 0.5f, 0.375f, 0.25f, 0.125f }, frames.Take(4).Select(f => (float)Math.Round(f[0], 3)));
                Assert.True(frames[3][959] < 0.001f);
                Assert.All(frames.Skip(4), f => Assert.All(f, v => Assert.Equal(0f, v)));
                // Amplitude and the STT buffer still carry the unsuppressed 0.5.
                Assert.Equal(0.5f, pusher.CurrentAmplitude, 3);
                Assert.All(pusher.StopBuffering(), v => Assert.Equal(0.5f, v, 3));
            });
        }

        [Fact]
        public void PusherRefusesRestartsAndUnknownDevicesAndPushesSilenceOnlyWithACallback()
        {
            var host = Make<Recorder>("host");
            var unknown = new MicrophoneAudioPusher(host, 48000, 960);
            unknown.StartMicCapture("Headset");
            Assert.Equal("Failed to start microphone 'Headset'", unknown.Error);
            Assert.Contains("Error: [MicrophoneAudioPusher] Failed to start microphone 'Headset'", Logs);

            var pusher = new MicrophoneAudioPusher(host, 48000, 960);
            var frames = new List<float[]>();
            // These two frames go nowhere because no callback is set yet, so only the three pushed
            // afterwards arrive.
            pusher.PushSilenceFrames(2);
            pusher.SetCallback(frames.Add, new Buffers());
            pusher.PushSilenceFrames(3);
            Assert.Equal(3, frames.Count);
            Assert.All(frames, f => Assert.All(f, v => Assert.Equal(0f, v)));

            pusher.StartMicCapture(null);
            // A second start while capturing is only warned about. After Shutdown, a start reports
            // the disposed error.
            pusher.StartMicCapture(null);
            Assert.Contains("Warning: [MicrophoneAudioPusher] Mic capture already active", Logs);
            pusher.Shutdown();
            pusher.StartMicCapture(null);
            Assert.Equal("Pusher has been disposed", pusher.Error);
        }

        /// <summary>
        /// The visualizer's private fields are set between BeginLoad and EndLoad. Its renderer
        /// stays off until the first step.
        /// </summary>
        [Fact]
        public void VoiceIndicatorShowsTheLoudSpriteWhileTheSpeakerPlaysAndMuteButtonFollowsItsSetting()
        {
            var sprites = Enumerable.Range(0, 4).Select(_ => Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero)).ToArray();
            Engine.BeginLoad();
            var speaker = new GameObject("speaker").AddComponent<Speaker>();
            var voice = speaker.gameObject.AddComponent<AudioSource>();
            // The clip is 4800 samples at 48000 Hz, so it lasts 0.1 s and is over by the 0.2 s
            // wait.
            voice.clip = AudioClip.Create("voice", 4800, 1, 48000, false);
            voice.playOnAwake = false;
            var renderer = new GameObject("icon").AddComponent<SpriteRenderer>();
            var visualizer = new GameObject("visualizer").AddComponent<SpacesVoiceVisualizer>();
            Set(visualizer, "sprites", sprites);
            Set(visualizer, "spriteRenderer", renderer);
            Set(visualizer, "speaker", speaker);
            var root = new GameObject("muteRoot");
            var mute = new GameObject("mute").AddComponent<MuteButtonVisibilityController>();
            Set(mute, "visibleRoot", root);
            Engine.EndLoad();
            Assert.False(renderer.enabled);

            Engine.Step(1);
            Assert.True(renderer.enabled);
            Assert.Same(sprites[0], renderer.sprite);
            // The mute root stays inactive until SetVisibility(true).
            Assert.False(root.activeSelf);
            voice.Play();
            Engine.Step(1);
            Assert.Same(sprites[3], renderer.sprite);
            Engine.Wait(0.2f);
            Assert.Same(sprites[0], renderer.sprite);

            mute.SetVisibility(true);
            Assert.True(root.activeSelf);
        }
    }
}
