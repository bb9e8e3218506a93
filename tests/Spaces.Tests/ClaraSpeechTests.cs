/*
 * Drives voice input and Clara's spoken replies through a built scene. It checks transcription
 * into the chat, the WAV encoding of captured samples, the tap-or-hold mic button, and how TTS
 * audio chunks become queued clips with timed function marks. Private TTS handlers are invoked
 * through reflection so tests can feed chunks and response completion directly. Speech clips are
 * checked for ordering against a running turn and for the empty, stationary and muted shortcuts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Clara.TTS;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Parts 009 and 010: voice input to the chat and Clara's spoken reply, against the gateway stand-in.</summary>
    public class ClaraSpeechTests : ClaraTest
    {
        /// <summary>
        /// Looks only among non-public instance methods, which reaches the TTS service's private
        /// chunk and completion handlers.
        /// </summary>
        static void Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>
        /// Base64 of a zeroed buffer is silent 16-bit audio. For example, Pcm(48000) gives 24000
        /// samples, one second at 24000 Hz.
        /// </summary>
        static string Pcm(int bytes) => Convert.ToBase64String(new byte[bytes]);

        [Fact]
        public void RecordedClipIsTranscribedAndSentAsTheNextMessage()
        {
            // The script holds recording for two seconds and prints the input halfway through. It
            // then reads the two newest message entries: the transcript sent as a user message and
            // the reply quoting it.
            string output = Host(Scene(GatewayServer.Shared.Url) + @"
click mic/recordButton
wait 0.5
print chat/messageInputField.TMP_InputField.text
wait 1.5
click mic/recordButton
wait 2
print chat/messagesContainer/#-2/messageInput.TMP_InputField.text
print chat/messagesContainer/#-1/messageInput.TMP_InputField.text");

            Assert.Contains("chat/messageInputField.TMP_InputField.text = Aufnahme 0:00", output);
            Assert.Contains("#-2/messageInput.TMP_InputField.text = Ich habe zwei Sekunden lang gesprochen.", output);
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Ich habe zwei Sekunden lang gesprochen.“ gesagt.", output);
        }

        [Fact]
        public void RecordingIsEncodedAsMono16BitWavOfTheCapturedSamples()
        {
            // A unique temp file feeds the microphone, and the previous source path is restored in
            // finally.
            string source = Path.Combine(Path.GetTempPath(), "clara-mic-" + Guid.NewGuid().ToString("N") + ".wav");
            // Values step by 37 and wrap within -10000 to 9999. For example, i = 300 gives 11100 %
            // 20000 - 10000 = 1100.
            var heard = Enumerable.Range(0, 16000).Select(i => (short)(i * 37 % 20000 - 10000)).ToArray();
            File.WriteAllBytes(source, Wav16k(heard));
            string before = Microphone.SourceWavPath;
            Microphone.SourceWavPath = source;
            try
            {
                BuildScene();
                byte[] wav = null;
                Find<ClaraMicrophoneService>().OnRecordingComplete += b => wav = b;
                var stt = Find<ClaraSTTService>();
                stt.StartRecording();
                Engine.Wait(0.5f);
                stt.StopRecording();

                // Each sample after the 44-byte header takes two bytes. Half a second at 16000 Hz
                // is 8000 samples, and the range allows for a late start.
                int samples = (wav.Length - 44) / 2;
                Assert.InRange(samples, 7600, 8000);
                Assert.Equal(("RIFF", wav.Length - 8, "WAVE"), (Ascii(wav, 0), BitConverter.ToInt32(wav, 4), Ascii(wav, 8)));
                // Offsets 20 to 34 hold PCM format 1, one channel, 16000 Hz, 32000 bytes per
                // second (16000 × 2), a 2-byte block align and 16 bits.
                Assert.Equal((1, 1, 16000, 32000, 2, 16), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22),
                    BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34)));
                Assert.Equal(("data", samples * 2), (Ascii(wav, 36), BitConverter.ToInt32(wav, 40)));
                // Read as x/32768 and written back as x*32767: each sample comes out within one step of what was heard.
                for (int i = 0; i < samples; i++)
                    Assert.InRange(BitConverter.ToInt16(wav, 44 + 2 * i), heard[i] - 1, heard[i] + 1);
            }
            finally
            {
                Microphone.SourceWavPath = before;
                File.Delete(source);
            }
        }

        static string Ascii(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);

        /// <summary>
        /// Builds a mono 16 kHz 16-bit WAV with the same 44-byte layout. The RIFF size, 36 plus the
        /// data length, covers everything after the first 8 bytes.
        /// </summary>
        static byte[] Wav16k(short[] samples)
        {
            var data = samples.SelectMany(BitConverter.GetBytes).ToArray();
            var head = new List<byte>();
            void Add(string s) => head.AddRange(System.Text.Encoding.ASCII.GetBytes(s));
            Add("RIFF"); head.AddRange(BitConverter.GetBytes(36 + data.Length)); Add("WAVEfmt ");
            head.AddRange(BitConverter.GetBytes(16)); head.AddRange(BitConverter.GetBytes((short)1)); head.AddRange(BitConverter.GetBytes((short)1));
            head.AddRange(BitConverter.GetBytes(16000)); head.AddRange(BitConverter.GetBytes(32000));
            head.AddRange(BitConverter.GetBytes((short)2)); head.AddRange(BitConverter.GetBytes((short)16));
            Add("data"); head.AddRange(BitConverter.GetBytes(data.Length));
            return head.Concat(data).ToArray();
        }

        [Fact]
        public void TooShortHoldsAreDroppedAndEmptyRecordingsReported()
        {
            BuildScene();
            var stt = Find<ClaraSTTService>();
            var button = Get<Button>(stt, "recordButton").gameObject;
            var pointer = new PointerEventData(EventSystem.current);
            string transcript = null;
            stt.OnTranscriptionReceived += t => transcript = t;

            // A 0.4-second press and release leaves no recording, no transcript and an empty input
            // field.
            ExecuteEvents.Execute(button, pointer, ExecuteEvents.pointerDownHandler);
            Engine.Wait(0.4f);
            ExecuteEvents.Execute(button, pointer, ExecuteEvents.pointerUpHandler);
            Engine.Wait(1f);
            Assert.False(stt.IsRecording);
            Assert.Null(transcript);
            Assert.Equal("", Get<TMP_InputField>(Find<ClaraChatUI>(), "messageInputField").text);

            // Stopping right after starting captures nothing, so an error bubble appears instead
            // of a transcript.
            stt.StartRecording();
            stt.StopRecording();
            Assert.Equal("Die Spracheingabe hat nicht geklappt: Es wurde kein Ton aufgenommen.", Bubbles().Last());
            Assert.Null(transcript);
        }

        [Fact]
        public void HybridButtonTogglesOnATapAndStopsOnTheNextPress()
        {
            // A press starts recording, and the following release leaves it on in toggle mode. The
            // next press stops it, its release does nothing, and a press with the second flag set
            // is ignored.
            var mic = new HybridMicButton(0.3f);
            Assert.Equal(HybridMicButton.MicAction.StartRecording, mic.HandlePointerDown(false, false));
            Engine.Wait(0.1f);
            Assert.Equal(HybridMicButton.MicAction.None, mic.HandlePointerUp(true, 0.1f, 0.5f));
            Assert.True(mic.IsToggleRecording);
            Assert.Equal(HybridMicButton.MicAction.StopRecording, mic.HandlePointerDown(true, false));
            Assert.Equal(HybridMicButton.MicAction.None, mic.HandlePointerUp(false, 0f, 0.5f));
            Assert.Equal(HybridMicButton.MicAction.None, mic.HandlePointerDown(false, true));
        }

        [Fact]
        public void AudioChunkBecomesAClipWhoseMarkFiresAtItsTimeIntoTheSpeech()
        {
            BuildScene();
            var tts = Find<ClaraTTSService>();
            var events = new List<string>();
            AudioClip clip = null;
            float start = 0, ready = 0;
            tts.OnSentenceQueued += s => events.Add("queued " + s);
            tts.OnSpeechSyncedCallScheduled += c => events.Add("scheduled " + c);
            tts.OnAudioClipStarted += c => { clip = c; start = Time.unscaledTime; };
            tts.OnSentencePlaybackStarted += s => events.Add("playing " + s);
            tts.OnSpeechSyncedCallReady += c => { events.Add("ready " + c); ready = Time.unscaledTime; };
            tts.OnSpeechComplete += () => events.Add("complete");

            // The one-second clip carries one mark 0.5 seconds in, which should fire within 20 ms
            // of that point.
            Call(tts, "HandleAudioChunk", Pcm(48000), "Hallo.", new[] { new ClaraFunctionMark { TimeSeconds = 0.5f, FunctionCall = "[[point:target=Lamp]]" } });
            Assert.Equal((24000, 24000, 1f), (clip.samples, clip.frequency, clip.length));
            Assert.StartsWith("TTS_", clip.name);
            Assert.True(tts.IsPlaying);
            Call(tts, "HandleAudioComplete");
            Engine.Wait(1.1f);

            // Playback is reported before queuing, and completion comes only after
            // HandleAudioComplete and the clip's end.
            Assert.Equal(new[] { "playing Hallo.", "queued Hallo.", "scheduled [[point:target=Lamp]]", "ready [[point:target=Lamp]]", "complete" }, events);
            Assert.InRange(ready - start, 0.499f, 0.52f);
            Assert.True(clip == null, "the played clip is freed");
        }

        [Fact]
        public void QueuePlaysInOrderAndSkippingKeepsOnlySpeechClips()
        {
            var go = new GameObject("voice");
            var queue = go.AddComponent<AudioPlaybackQueue>();
            queue.Initialize(go.AddComponent<AudioSource>());
            var started = new List<string>();
            int empty = 0;
            queue.OnClipStarted += c => started.Add(c.name);
            queue.OnQueueEmpty += () => empty++;
            AudioClip Clip(string name) => AudioClip.Create(name, 24000, 1, 24000, false);

            // Each clip lasts one second. At 0.5 seconds, skipping stops "first" and drops "third"
            // while the non-skippable clip plays, so the queue empties twice and has nothing left
            // to skip at the end.
            queue.Enqueue(Clip("first"));
            queue.Enqueue(Clip("speech clip"), isSkippable: false);
            queue.Enqueue(Clip("third"));
            Engine.Wait(0.5f);
            Assert.True(queue.SkipAllSkippable());
            Engine.Wait(1.2f);
            queue.Enqueue(Clip("later"));
            Engine.Wait(1.2f);

            Assert.Equal(new[] { "first", "speech clip", "later" }, started);
            Assert.Equal(2, empty);
            Assert.False(queue.SkipAllSkippable());
        }

        [Fact]
        public void SkipDropsTheRestOfTheResponseAndMutingStopsTheVoice()
        {
            BuildScene();
            var tts = Find<ClaraTTSService>();
            var ai = Find<ClaraAIService>();
            var played = new List<string>();
            tts.OnSentencePlaybackStarted += played.Add;

            Call(tts, "HandleAudioChunk", Pcm(48000), "Eins.", null);
            Call(tts, "HandleAudioChunk", Pcm(48000), "Zwei.", null);
            // Skip discards the rest of the response: "Zwei." and "Drei." never start, but "Neue
            // Antwort." after HandleAudioComplete plays.
            tts.Skip();
            Call(tts, "HandleAudioChunk", Pcm(48000), "Drei.", null);
            Call(tts, "HandleAudioComplete");
            Call(tts, "HandleAudioChunk", Pcm(48000), "Neue Antwort.", null);
            Engine.Wait(0.2f);
            Assert.Equal(new[] { "Eins.", "Neue Antwort." }, played);
            Assert.True(ai.IsTTSEnabled);

            // Muting also stops playback, turns TTS off on the AI service and makes later chunks
            // be ignored.
            tts.SetVoiceEnabled(false);
            Assert.True(Get<AudioSource>(tts, "audioSource").mute);
            Assert.False(tts.IsPlaying);
            Assert.False(ai.IsTTSEnabled);
            Call(tts, "HandleAudioChunk", Pcm(48000), "Stumm.", null);
            Assert.False(tts.IsPlaying);
        }

        [Fact]
        public void BadAudioIsReportedAndSkipped()
        {
            BuildScene();
            var tts = Find<ClaraTTSService>();
            string error = null;
            tts.OnError += e => error = e;

            // Text that is not base64 raises OnError. A single byte is less than one 16-bit
            // sample, so nothing plays.
            Call(tts, "HandleAudioChunk", "kein base64!", "Kaputt.", null);
            Assert.StartsWith("Failed to decode audio: ", error);
            Call(tts, "HandleAudioChunk", Pcm(1), "Zu kurz.", null);
            Assert.False(tts.IsPlaying);
        }

        [Fact]
        public void SpeechClipIsShownAndSpokenThroughTtsAndCompletesAfterPlaying()
        {
            BuildScene();
            var tts = Find<ClaraTTSService>();
            var chat = Find<ClaraChatManager>();
            float started = 0, done = 0;
            tts.OnAudioClipStarted += _ => started = Time.unscaledTime;

            tts.QueueSpeechClip("Willkommen", displayInChat: true, openChat: true, onComplete: () => done = Time.unscaledTime);
            Assert.True(chat.IsChatOpen);
            Assert.True(chat.GetConversationHistory().Last().IsSpeechClip);
            Assert.True(StepUntil(() => done > 0));

            // "Willkommen": 0.25 s + 10 x 50 ms of the stand-in's voice.
            Assert.InRange(done - started, 0.75f, 0.8f);
            Assert.Equal("Willkommen", Bubbles().Last());
        }

        [Fact]
        public void SpeechClipWaitsForTheConversationTurnToEnd()
        {
            BuildScene();
            var tts = Find<ClaraTTSService>();
            var chat = Find<ClaraChatManager>();
            bool done = false;

            chat.SubmitMessage("Hallo");
            // Queued while the reply to "Hallo" is pending, this bubble appears only after that
            // reply.
            tts.QueueSpeechClip("Danach", true, false, () => done = true);
            Assert.DoesNotContain("Danach", Bubbles());
            Assert.True(StepUntil(() => done));

            Assert.Equal(new[] { "Hallo", "Du hast „Hallo“ gesagt.", "Danach" }, Bubbles().Skip(1));
        }

        [Fact]
        public void SpeechClipShortcutsWhenEmptyStationaryOrMuted()
        {
            BuildScene();
            var tts = Find<ClaraTTSService>();
            string error = null, relayed = null;
            float asked = Time.unscaledTime, stationaryDone = 0, mutedDone = 0;
            tts.OnStationarySpeechClipRequested = t => relayed = t;

            // Empty text fails at once through onError. The stationary clip is handed to
            // OnStationarySpeechClipRequested and completes after its 1-second duration, and with
            // voice disabled SpeakText completes in the same frame.
            tts.QueueSpeechClip("", true, false, onError: e => error = e);
            tts.QueueSpeechClip("Am Empfang", false, false, () => stationaryDone = Time.unscaledTime, isForStationaryClara: true, playbackDurationSeconds: 1f);
            Engine.Wait(1.1f);
            tts.SetVoiceEnabled(false);
            tts.SpeakText("Stumm", () => mutedDone = Time.unscaledTime);

            Assert.Equal(("Text cannot be empty", "Am Empfang"), (error, relayed));
            Assert.InRange(stationaryDone - asked, 1f, 1.04f);
            Assert.Equal(Time.unscaledTime, mutedDone);
        }
    }
}
