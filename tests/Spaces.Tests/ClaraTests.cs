/*
 * Exercises the Clara chat stack end to end against a local GatewayServer. Each scenario builds a
 * scene with BuildScene or a Host script, looks components up with Find, and drives them through
 * SubmitMessage, ProcessMessage or UI buttons. It advances the engine with StepUntil or
 * Engine.Step until the conversation settles. Results are read back from the chat bubbles, service
 * events and private fields reached through Get. Some state is static and outlives a scene, such
 * as ClaraGuestGate's delegates, ClaraStrings' table and ClaraDebugLog. Within one scenario,
 * Engine.Reset runs before each further BuildScene.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 007: the chat with Clara, its panel, inline function calls and the request dump, against the gateway stand-in.</summary>
    public class ClaraTests : ClaraTest
    {
        [Fact]
        public void TypedMessageStreamsBackIntoTheChatAndItsAudioIsPlayed()
        {
            // Host runs the scene script followed by these commands and returns what the print
            // commands wrote. The reply bubble is addressed as the last child of the messages
            // container (#-1) and the user's bubble as the one before it (#-2).
            string output = Host(Scene(GatewayServer.Shared.Url) + @"
type chat/messageInputField Zeig mir den Weg
key Return
wait 1
print chat/messagesContainer/#-2/messageInput.TMP_InputField.text
print chat/messagesContainer/#-1/messageInput.TMP_InputField.text
print voice/audioSource.AudioSource.isPlaying
wait 3
print voice/audioSource.AudioSource.isPlaying
print chat/messageInputField.TMP_InputField.text");

            Assert.Contains("#-2/messageInput.TMP_InputField.text = Zeig mir den Weg", output);
            // The expected reply is the gateway's echo of the typed text inside German quotation
            // marks.
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Zeig mir den Weg“ gesagt.", output);
            // Carriage returns are removed so the "\n" in the expected text matches whatever line
            // endings the output uses. Playback is True one second in and False three seconds
            // later, once the spoken reply has ended.
            Assert.Contains("isPlaying = True\n", output.Replace("\r", ""));
            Assert.Contains("isPlaying = False\n", output.Replace("\r", ""));
            // The input field is expected to be emptied after the message is sent.
            Assert.Contains("chat/messageInputField.TMP_InputField.text = \n", output.Replace("\r", ""));
        }

        [Fact]
        public void TheExchangeIsLoggedWithMarkupAndTheTurnEndsAfterSpeech()
        {
            // The extra script adds a TestConversationLogger, which collects each logged message
            // with its role and content.
            BuildScene(extra: "new memory TestConversationLogger");
            var chat = Find<ClaraChatManager>();
            var logger = Find<TestConversationLogger>();
            // Timestamps of a sentence's playback start and of the turn's end; their difference
            // shows how long the turn stays open after speech begins.
            float spoke = 0, ended = 0;
            int turns = 0;
            chat.OnConversationTurnStarted += () => turns++;
            Find<ClaraTTSService>().OnSentencePlaybackStarted += _ => spoke = Time.unscaledTime;
            chat.OnConversationTurnEnded += () => ended = Time.unscaledTime;

            chat.SubmitMessage("Hallo");
            // Right after submitting, before any step, the send button is already disabled for the
            // running turn.
            Assert.False(Find<ClaraChatUI>().SendButton.interactable);
            Assert.True(StepUntil(() => !chat.IsConversationActive));
            // The turn lasts until "Du hast „Hallo“ gesagt." (23 characters: 1.4 s) has been spoken.
            Assert.InRange(ended - spoke, 1.4f, 1.45f);
            chat.SubmitMessage("Noch einmal");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            // One turn-start event per submitted message.
            Assert.Equal(2, turns);
            // The second reply also reports two messages exchanged so far, so the expected text
            // depends on the first exchange being sent along with the second request.
            Assert.Equal(new[] { "user:Hallo", "assistant:Du hast „Hallo“ gesagt.", "user:Noch einmal",
                "assistant:Du hast „Noch einmal“ gesagt. Wir haben schon 2 Nachrichten gewechselt." },
                logger.Messages.Select(m => m.Role + ":" + m.Content));
            // The last bubble holds the whole second reply as one text.
            Assert.Equal("Du hast „Noch einmal“ gesagt. Wir haben schon 2 Nachrichten gewechselt.", Bubbles().Last());
        }

        [Fact]
        public void EveryStreamEventReachesTheServiceAsItArrives()
        {
            BuildScene();
            var ai = Find<ClaraAIService>();
            var seen = new List<string>();
            // A set of frame numbers, so its size counts the distinct frames in which tokens
            // arrived, not the tokens themselves.
            var tokenFrames = new HashSet<int>();
            ai.OnRagDecision += rag => seen.Add("rag " + rag);
            ai.OnTokenReceived += t => tokenFrames.Add(Time.frameCount);
            // Audio arrives base64 encoded; the decoded byte count reflects its duration at 2
            // bytes per sample and 24000 samples per second.
            ai.OnAudioChunkReceived += (audio, sentence, marks) => seen.Add("audio " + sentence + " " + System.Convert.FromBase64String(audio).Length);
            ai.OnMessageEnd += () => seen.Add("message end");
            ai.OnAudioComplete += () => seen.Add("audio complete");
            ai.OnResponseComplete += full => seen.Add("complete " + full);
            ai.OnError += e => seen.Add("error " + e);

            ai.ProcessMessage("Wie geht es dir heute?");
            // ProcessMessage goes to the AI service directly, without the chat manager, so
            // completion is detected through the service's own event.
            Assert.True(StepUntil(() => seen.Any(s => s.StartsWith("complete"))));
            // One character over MaxMessageLength, the smallest input rejected as too long; the
            // error text quotes the 2000 character limit.
            ai.ProcessMessage(new string('x', Servers.ClaraGateway.MaxMessageLength + 1));
            Assert.True(StepUntil(() => seen.Any(s => s.StartsWith("error"))));

            // 0.25 s + 50 ms per character of 24 kHz 16-bit samples: 29 characters -> 1.7 s -> 81600 bytes.
            Assert.Equal(new[] { "rag True", "audio Einen Moment, ich denke nach. 81600", "message end",
                "audio Du hast „Wie geht es dir heute?“ gesagt. 108000", "audio complete",
                "complete Einen Moment, ich denke nach. Du hast „Wie geht es dir heute?“ gesagt.",
                "error Die Nachricht ist zu lang (höchstens 2000 Zeichen)." }, seen);
            // The second audio chunk follows the same rule: the reply sentence has 40 characters,
            // 0.25 s + 40 × 0.05 s = 2.25 s, and 2.25 s × 48000 bytes per second = 108000.
            Assert.True(tokenFrames.Count > 3, "the chunks were handed over over several frames, not at the end");
        }

        [Fact]
        public void MessageEndClosesTheBubbleAndTheContinuationGetsItsOwn()
        {
            BuildScene();
            var chat = Find<ClaraChatManager>();
            // As in the stream traced above, the reply comes as a holding sentence, a message end
            // and then the answer.
            chat.SubmitMessage("Was ist das?");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            // Each segment gets its own bubble, while the history keeps one assistant entry that
            // joins both with a space.
            Assert.Equal(new[] { ClaraStrings.Get("Clara.Chat.Welcome"), "Was ist das?", "Einen Moment, ich denke nach.",
                "Du hast „Was ist das?“ gesagt." }, Bubbles());
            Assert.Equal("Einen Moment, ich denke nach. Du hast „Was ist das?“ gesagt.", chat.GetConversationHistory().Last().Content);
        }

        [Fact]
        public void OverTheLimitTheChatShowsOneLimitNoticeAndNoError()
        {
            // A gateway of its own allowing a single request; using disposes it when the scenario
            // ends.
            using var server = new GatewayServer("--Gateway:Limit=1");
            BuildScene(server.Url);
            var chat = Find<ClaraChatManager>();
            var ai = Find<ClaraAIService>();
            ClaraGatewayClient.GatewayLimitError limit = null;
            ai.OnLimitReached += e => limit = e;

            // The first message uses up the single allowed request, and the second is refused with
            // a limit error.
            chat.SubmitMessage("Eins");
            Assert.True(StepUntil(() => !chat.IsConversationActive));
            chat.SubmitMessage("Zwei");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            // Tuple comparison checks four fields of the limit error in one assertion.
            Assert.Equal(("user_limit", "spark_daily", 1, 1), (limit.type, limit.limit_name, limit.max, limit.current));
            // 86400 s is 24 hours, matching the "24 Std." in the notice; the lower bound allows
            // some seconds to pass between the first request and the refusal.
            Assert.InRange(limit.retry_after_seconds, 86390, 86400);
            Assert.Equal("Du hast dein Nutzungslimit erreicht. Versuche es in 24 Std. wieder.", Bubbles().Last());
            // No generic error bubble, which starts with "Entschuldigung", appears next to the
            // limit notice.
            Assert.DoesNotContain(Bubbles(), b => b.StartsWith("Entschuldigung"));
            // isSendingEnabled is private and read through Get; after a refused request the user
            // can send again.
            Assert.True(Get<bool>(Find<ClaraChatUI>(), "isSendingEnabled"));
        }

        [Fact]
        public void ALimitHitWhileTheZoneAnswersDoesNotSwallowALaterError()
        {
            using var server = new GatewayServer("--Gateway:Limit=1");
            BuildScene(server.Url);
            var chat = Find<ClaraChatManager>();
            var ai = Find<ClaraAIService>();
            // Uses up the single allowed request.
            chat.SubmitMessage("Eins");
            Assert.True(StepUntil(() => !chat.IsConversationActive));
            bool failed = false;
            ai.OnError += e => failed = true;
            chat.SuppressAIProcessing = true; // a zone's Clara answers, so the bridge asks for her
            // With processing suppressed in the chat manager, the message is sent straight through
            // the AI service, and the refusal is expected to reach OnError there.
            ai.ProcessMessage("Zwei");
            Assert.True(StepUntil(() => failed));
            chat.SuppressAIProcessing = false;

            server.Dispose(); // the gateway is gone: a real error
            // The earlier limit refusal must not stop a later real failure from showing as an
            // apology bubble.
            chat.SubmitMessage("Drei");
            Assert.True(StepUntil(() => !chat.IsConversationActive));
            Assert.StartsWith("Entschuldigung, das hat nicht geklappt", Bubbles().Last());
            Assert.True(Get<bool>(Find<ClaraChatUI>(), "isSendingEnabled"));
        }

        [Fact]
        public void GatewayFailuresAreReportedInTheChat()
        {
            // No key configured: the client refuses to send.
            BuildScene(extra: "set custom.claraGatewayApiKey \"\"");
            Find<ClaraChatManager>().SubmitMessage("Hallo");
            Assert.True(StepUntil(() => !Find<ClaraChatManager>().IsConversationActive));
            // Each failure shows as the fixed apology prefix followed by the client's or the
            // gateway's error text.
            Assert.Equal("Entschuldigung, das hat nicht geklappt: Gateway API key not configured", Bubbles().Last());

            // A wrong key: the gateway answers 401 with its error text.
            Engine.Reset();
            // A non-empty key that the gateway does not accept.
            BuildScene(extra: "set custom.claraGatewayApiKey falsch");
            Find<ClaraChatManager>().SubmitMessage("Hallo");
            Assert.True(StepUntil(() => !Find<ClaraChatManager>().IsConversationActive));
            Assert.Equal("Entschuldigung, das hat nicht geklappt: Invalid API key", Bubbles().Last());

            // Nothing listens at the address.
            Engine.Reset();
            // Port 1 on the loopback address, where nothing listens, so the connection itself
            // fails.
            BuildScene("http://127.0.0.1:1/clara");
            Find<ClaraChatManager>().SubmitMessage("Hallo");
            Assert.True(StepUntil(() => !Find<ClaraChatManager>().IsConversationActive));
            Assert.Equal("Entschuldigung, das hat nicht geklappt: Cannot connect to destination host", Bubbles().Last());
        }

        [Fact]
        public void WithoutAnAIServiceClaraSaysSoAndBlankOrGuestMessagesAreIgnored()
        {
            // A minimal chat with a bubble prefab but no AI service, built through Host; the
            // prefab holder is deactivated after the bubble template is wired in.
            Host(@"
new prefabs
new prefabs/bubble ClaraChatMessageUI
new chat ClaraChatUI ClaraChatManager
set chat.ClaraChatUI.messagePrefab prefabs/bubble
call prefabs.SetActive false
step");
            var chat = Find<ClaraChatManager>();
            // Whitespace only: expected to be dropped without a bubble.
            chat.SubmitMessage("   ");
            ClaraGuestGate.IsLocalUserGuest = () => true;
            // A guest outside a stationary zone: also dropped.
            chat.SubmitMessage("Ich bin Gast");
            ClaraGuestGate.IsLocalUserInStationaryZone = () => true;
            // A guest inside a stationary zone may send, and without an AI service the chat
            // answers with the NoAiService notice.
            chat.SubmitMessage("Hallo");

            Assert.Equal(new[] { ClaraStrings.Get("Clara.Chat.Welcome"), "Hallo", ClaraStrings.Get("Clara.Chat.NoAiService") }, Bubbles());
            // No turn is left running after that notice.
            Assert.False(chat.IsConversationActive);
        }

        [Fact]
        public void ASharedConversationOfAnotherPeerIsShownAsItStreams()
        {
            BuildScene();
            var chat = Find<ClaraChatManager>();
            var tokens = new List<string>();
            chat.OnClaraStreamingToken += tokens.Add;

            // Messages from another peer: a user message with a sender name, then a reply streamed
            // in pieces.
            chat.AddRemoteUserMessage("Ann", "Wo geht es hin?");
            chat.StartRemoteStreamingMessage();
            // While the remote reply streams, the local user cannot send.
            Assert.False(Get<bool>(Find<ClaraChatUI>(), "isSendingEnabled"));
            chat.AppendToRemoteStreamingMessage("Nach ");
            chat.AppendToRemoteStreamingMessage("links.");
            // Appended pieces are concatenated in one bubble.
            Assert.Equal("Nach links.", Bubbles().Last());
            // Finalizing replaces the streamed text with the final text. The second finalize,
            // after the stream has closed, is expected to add a bubble of its own.
            chat.FinalizeRemoteStreamingMessage("Nach links, dann geradeaus.");
            chat.FinalizeRemoteStreamingMessage("Error: Zeitüberschreitung");

            // Only appended pieces are forwarded as streaming tokens, not the finalized text.
            Assert.Equal(new[] { "Nach ", "links." }, tokens);
            Assert.Equal(new[] { "Wo geht es hin?", "Nach links, dann geradeaus.", "Error: Zeitüberschreitung" }, Bubbles().Skip(1));
            Assert.Equal("Ann", chat.GetConversationHistory()[1].SenderName);
            // Welcome, the remote user message, the final reply and the error message make four.
            Assert.Equal(4, chat.MessageCount);
            Assert.True(Get<bool>(Find<ClaraChatUI>(), "isSendingEnabled"));
        }

        [Fact]
        public void ANewLanguageRetranslatesOnlyAnUntouchedWelcome()
        {
            BuildScene();
            // Only two keys are given, enough for the welcome bubble and the mode label.
            var english = new Dictionary<string, string> { ["Clara.Chat.Welcome"] = "Hello, I am Clara.", ["Clara.Mode.Private"] = "Private" };
            try
            {
                // ClaraStrings is static; the finally block restores it so later scenarios see the
                // German defaults.
                ClaraStrings.SetStrings(english);
                // One step lets the UI react to the string change.
                Engine.Step();
                Assert.Equal(new[] { "Hello, I am Clara." }, Bubbles());
                Assert.Equal("Private", Get<TMP_Text>(Find<ClaraChatUI>(), "modeText").text);
                // Once another message follows, the welcome is no longer untouched, so switching
                // back leaves it in English.
                Find<ClaraChatManager>().AddClaraMessage("Noch etwas");
                // null restores the built-in German strings, as the microphone string checked
                // below shows.
                ClaraStrings.SetStrings(null);
                Engine.Step();
                Assert.Equal(new[] { "Hello, I am Clara.", "Noch etwas" }, Bubbles());
                Assert.Equal("Kein Mikrofon verfügbar.", ClaraStrings.Get("Clara.Mic.NoneAvailable"));
            }
            finally { ClaraStrings.SetStrings(null); }
        }

        [Fact]
        public void ChatPanelSubmitsTrimmedInputAndPlacesBubblesBySender()
        {
            BuildScene();
            var ui = Find<ClaraChatUI>();
            // Gives the container a known width of 400 so the bubble's preferred width can be
            // compared with the exact value 300.
            ui.MessagesContainer.sizeDelta = new Vector2(400, 600);
            var submitted = new List<string>();
            ui.OnMessageSubmitted += submitted.Add;
            var input = Get<TMP_InputField>(ui, "messageInputField");

            input.text = "  hi  ";
            // SubmitText raises OnMessageSubmitted with the trimmed text and clears the field.
            input.SubmitText();
            var user = ui.AddMessage(new ClaraChatMessage(ClaraChatMessage.Sender.User, "x") { SenderName = "Ann" });
            var clara = ui.AddMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, "y"));

            Assert.Equal(new[] { "hi" }, submitted);
            Assert.Equal("", input.text);
            var rect = (RectTransform)user.transform;
            // User bubbles are anchored and pivoted at the right edge (x = 1), Clara's at the left
            // (x = 0).
            Assert.Equal((1f, 1f, 300f), (rect.anchorMin.x, rect.pivot.x, Get<LayoutElement>(user, "layoutElement").preferredWidth));
            Assert.Equal("Ann", Get<TMP_Text>(user, "senderNameText").text);
            Assert.Equal(10, user.GetComponent<HorizontalLayoutGroup>().padding.top);
            Assert.Equal(0f, ((RectTransform)clara.transform).anchorMin.x);
            // Clara's bubble hides the sender name and uses the Clara colour for its background.
            Assert.False(Get<TMP_Text>(clara, "senderNameText").gameObject.activeSelf);
            Assert.Equal(Get<Color>(clara, "claraMessageColor"), Get<Image>(clara, "backgroundImage").color);
        }

        [Fact]
        public void StationaryZoneSwapsTheButtonsAndLabelsAndGuestsCannotOpenThePersonalChat()
        {
            BuildScene();
            var ui = Find<ClaraChatUI>();

            // In a stationary zone the personal toggle is disabled, the stationary toggle is shown
            // and the avatar toggles are hidden. The labels switch to the zone's role and to
            // public mode.
            ui.SetStationaryZoneActive(true, "Guide");

            Assert.False(Get<Button>(ui, "personalClaraToggleButton").interactable);
            Assert.True(Get<Button>(ui, "stationaryClaraToggleButton").gameObject.activeSelf);
            Assert.False(Get<GameObject>(ui, "avatarToggleContainer").activeSelf);
            Assert.Equal(("Guide", "Öffentlich"), (Get<TMP_Text>(ui, "roleText").text, Get<TMP_Text>(ui, "modeText").text));

            // Leaving the zone restores the personal labels.
            ui.SetStationaryZoneActive(false);
            Assert.Equal(("Deine KI-Assistentin", "Privat"), (Get<TMP_Text>(ui, "roleText").text, Get<TMP_Text>(ui, "modeText").text));
            // OpenChat refuses while the local user is a guest; setting the static delegate back
            // to null lets it open.
            ClaraGuestGate.IsLocalUserGuest = () => true;
            ui.OpenChat();
            Assert.False(ui.IsChatOpen);
            ClaraGuestGate.IsLocalUserGuest = null;
            ui.OpenChat();
            Assert.True(ui.IsChatOpen);
        }

        [Fact]
        public void RestartAsksFirstThenClearsTheChatToTheWelcome()
        {
            // The extra script adds a restart popup under the chat and wires it into the chat UI.
            BuildScene(extra: "new chat/popup ClaraRestartPopup\nset chat.ClaraChatUI.restartPopup chat/popup");
            var chat = Find<ClaraChatManager>();
            var popup = Find<ClaraRestartPopup>();
            // Hidden first, so IsVisible becomes true only through the restart button.
            popup.Hide();
            chat.SubmitMessage("Hallo");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            Get<Button>(Find<ClaraChatUI>(), "restartButton").onClick.Invoke();
            Assert.True(popup.IsVisible);
            Get<Button>(popup, "cancelButton").onClick.Invoke();
            // Cancelling keeps the welcome, the question and the reply.
            Assert.Equal(3, chat.MessageCount);
            Get<Button>(Find<ClaraChatUI>(), "restartButton").onClick.Invoke();
            Get<Button>(popup, "confirmButton").onClick.Invoke();
            // One step for the confirmed restart to clear the bubbles.
            Engine.Step();

            Assert.False(popup.IsVisible);
            Assert.Equal(new[] { ClaraStrings.Get("Clara.Chat.Welcome") }, Bubbles());
        }

        [Fact]
        public void ParserStripsCallsSplitAcrossChunksAndReadsTheirParameters()
        {
            var parser = new ClaraFunctionParser();

            // The chunk ends inside an opening call marker, so the fragment is held back and
            // flagged as pending.
            var first = parser.ParseStreamingChunk("Schau [[po");
            // The next chunk completes the call: the stored fragment is joined to it, and the call
            // is removed from the text along with the comma and space after it.
            var second = parser.ParseStreamingChunk("int:target=Lamp]], hier ist sie.");
            // ParseComplete handles a whole text at once; both calls are removed and the text
            // around them is joined with a single space.
            var complete = parser.ParseComplete("A [[animate:wait]], B [[trigger_event:target=Open_Door,value=3]]");

            Assert.Equal(("Schau ", true), (first.DisplayText, first.HasPendingPartial));
            Assert.Equal("hier ist sie.", second.DisplayText);
            Assert.Equal("[[point:target=Lamp]]", second.Functions.Single().RawText);
            Assert.Equal("A B", complete.DisplayText);
            // A parameter given without a value reads as true.
            Assert.True(complete.Functions[0].GetParameterBool("wait"));
            Assert.Equal(3, complete.Functions[1].GetParameterInt("value"));
            var unfinished = new ClaraFunctionParser();
            unfinished.ParseStreamingChunk("Preis [[po");
            // FlushBuffer hands back a fragment that never completed, so it is not lost from the
            // text.
            Assert.Equal("[[po", unfinished.FlushBuffer());
        }

        [Fact]
        public void CallsRunAtTheirSpeechMarkOrAtTheEndOfSpeechAsTheirTriggerAsks()
        {
            // Adds a function executor that records calls, a context provider named Lampe, and an
            // event trigger named Tür that is active in the context and fires at the end of
            // speech.
            BuildScene(extra: @"
new calls TestFunctionExecutor TestContextAggregator
new Lampe ClaraContextProvider
new Tür ClaraEventTrigger
set Tür.ClaraEventTrigger.activeInContext true
set Tür.ClaraEventTrigger.triggerTiming EndOfSpeech");
            var calls = Find<TestFunctionExecutor>();
            var tts = Find<ClaraTTSService>();
            var started = new Dictionary<string, float>();
            float speechDone = -1;
            tts.OnSentencePlaybackStarted += s => started[s] = Time.unscaledTime;
            tts.OnSpeechComplete += () => speechDone = Time.unscaledTime;

            Find<ClaraChatManager>().SubmitMessage("Lampe an und Tür auf");
            // One call for pointing at the lamp and one for the door trigger.
            Assert.True(StepUntil(() => calls.Executed.Count == 2));

            // The reply refers to both scene objects, and their calls are stripped from the
            // displayed text.
            Assert.Equal("Du hast „Lampe an und Tür auf“ gesagt. Schau, dort ist Lampe. Gut, ich löse Tür aus.", Bubbles().Last());
            var point = calls.Executed[0];
            // The point call runs at its speech mark, timed against the start of its own sentence.
            Assert.Equal("[[point:target=Lampe]]", point.call);
            // "Schau, " is 7 of the 22 characters of a 1.35 s sentence: the mark is 0.43 s into its audio.
            Assert.InRange(point.time - started["Schau, dort ist Lampe."], 0.42f, 0.46f);
            // The door trigger, set to EndOfSpeech, runs in the same frame in which the
            // speech-complete event fires, so the times are compared exactly.
            Assert.Equal(("[[trigger_event:target=Tür]]", speechDone), calls.Executed[1]);
        }

        [Fact]
        public void WithoutSpeechTheCallsRunWhenTheReplyIsComplete()
        {
            BuildScene(extra: "new calls TestFunctionExecutor TestContextAggregator\nnew Lampe ClaraContextProvider");
            // Voice is turned off, so there are no speech marks and no speech end to wait for.
            Find<ClaraTTSService>().SetVoiceEnabled(false);
            var chat = Find<ClaraChatManager>();
            float completed = -1;
            Find<ClaraAIService>().OnResponseComplete += _ => completed = Time.unscaledTime;

            chat.SubmitMessage("Wo ist die Lampe");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            // The call runs at the moment the response completes; the times are compared exactly.
            Assert.Equal(new[] { ("[[point:target=Lampe]]", completed) }, Find<TestFunctionExecutor>().Executed);
        }

        [Fact]
        public void DebugLogCommandDumpsTheNextRequestsToFiles()
        {
            BuildScene();
            var chat = Find<ClaraChatManager>();

            // The command is recognised despite surrounding spaces and mixed case, and switches
            // the dump on instead of being sent.
            chat.SubmitMessage(" /DebugLog ");
            Assert.True(ClaraDebugLog.Active);
            Assert.StartsWith("Debug-Log aktiviert. Anfragen ab jetzt werden gespeichert unter:\n" + ClaraDebugLog.OutputFolder, Bubbles().Last());
            Assert.Equal(1, chat.MessageCount);
            // This request is written to a file in OutputFolder.
            chat.SubmitMessage("Protokolliere mich");
            Assert.True(StepUntil(() => !chat.IsConversationActive));

            // Single also checks that exactly one dump file was written for the one request.
            string dump = File.ReadAllText(Directory.GetFiles(ClaraDebugLog.OutputFolder).Single());
            Assert.Contains("==================== NACHRICHT DES NUTZERS ====================\nProtokolliere mich", dump.Replace("\r", ""));
            Assert.StartsWith("file://", Application.lastOpenedURL);
            // The same command in lower case switches the dump off again.
            chat.SubmitMessage("/debuglog");
            Assert.False(ClaraDebugLog.Active);
        }

        [Fact]
        public void TheChatAndVoiceServicesAreFoundThroughTheirContracts()
        {
            BuildScene();
            // The locator finds components by an interface they implement; the chat manager serves
            // as both the display and the conversation state.
            var display = ClaraServiceLocator.FindByInterface<IClaraChatDisplay>();
            var state = ClaraServiceLocator.FindByInterface<IClaraConversationState>();
            var ended = 0;
            state.OnConversationTurnEnded += () => ended++;

            // A speech clip message with the flag set marks its history entry as for the
            // stationary Clara.
            display.AddSpeechClipMessage("Ansage", true);
            display.OpenChat();

            Assert.Same(Find<ClaraChatManager>(), display);
            Assert.Same(Find<ClaraTTSService>(), ClaraServiceLocator.FindByInterface<IClaraTTSService>());
            Assert.Same(Find<Melritec.Spaces.Clara.STT.ClaraSTTService>(), ClaraServiceLocator.FindByInterface<IClaraSTTEventSource>());
            Assert.True(display.IsChatOpen);
            Assert.Equal("Ansage", Bubbles().Last());
            Assert.True(Find<ClaraChatManager>().GetConversationHistory().Last().IsForStationaryClara);
            // No component in this scene implements the executor interface, so the lookup returns
            // null.
            Assert.Null(ClaraServiceLocator.FindByInterface<IClaraFunctionExecutor>());
        }
    }
}
