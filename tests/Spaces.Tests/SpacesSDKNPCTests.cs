/*
 * Runs the NPC feature against a local gateway server. Most tests build a scene from Host script
 * lines via NpcScene, which has the manager wire the one NPC to its networked state, bubble and
 * mic UI. They then drive it by submitting messages, delivering speech requests or clicking the
 * mic button, and step the engine until the NPC is idle. Static helpers read that first NPC
 * instance, its bubble texts and its busy flags from SpacesNPCManager.Instance. The other tests
 * build components directly to check context building, the gaze driver and humanoid look-at IK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK.NPC;
using Melritec.Spaces.SDK.NPC.Networking;
using Spaces.Common;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Parts 013 and 005/src/SDK: talking NPCs against the gateway stand-in, their bubbles, voice and gaze.</summary>
    public class SpacesSDKNPCTests : ClaraTest
    {
        /// <summary>
        /// An NPC scene as Host lines: gateway config, voice input, the manager with its prefabs (bubble, networked state
        /// with a voice broadcaster, mic world UI), an NPC with a face mesh, lip-sync and eyes, a runner and the local
        /// player. The room's load is what the room controller's events would start.
        /// </summary>
        static string NpcScene(string url, string extra = "") => $@"
asset custom CustomizationSetting
set custom.claraGatewayUrl {url}
set custom.claraGatewayApiKey local-key
new gateway CustomizationLoader
set gateway.CustomizationLoader.customizationSetting custom
asset micConfig ClaraSTTConfig
new mic ClaraSTTService
set mic.ClaraSTTService.config micConfig
new voice VoiceConnection
new prefabs
new prefabs/bubble ClaraWorldMessageBubble CanvasGroup
set prefabs/bubble.ClaraWorldMessageBubble.canvasGroup prefabs/bubble
new prefabs/npcState NetworkObject SpacesNPCNetworkObject SpacesNPCVoiceBroadcaster
new prefabs/micUI
new prefabs/micUI/button Image Button
new manager SpacesNPCManager
set manager.SpacesNPCManager.npcBubblePrefab prefabs/bubble
set manager.SpacesNPCManager.npcNetworkObjectPrefab prefabs/npcState
set manager.SpacesNPCManager.npcWorldUIPrefab prefabs/micUI
asset mesh Mesh
call mesh.AddBlendShapes mouthOpen
call mesh.AddBlendShapes mouthWide
call mesh.AddBlendShapes eyeBlinkLeft
call mesh.AddBlendShapes eyeBlinkRight
new npc SpacesNPC AudioSource LipSyncConfig EyesConfig
new npc/face SkinnedMeshRenderer
set npc/face.SkinnedMeshRenderer.sharedMesh mesh
set npc.SpacesNPC.npcName Professor Schmidt
set npc.SpacesNPC.audioSource npc
set npc.LipSyncConfig.visemes {{""shape"":""Medium"",""blendshapeName"":""mouthOpen"",""maxShape"":0.8}} {{""shape"":""Large"",""blendshapeName"":""mouthWide"",""maxShape"":1}}
set npc.LipSyncConfig.visemes.0.renderer npc/face
set npc.LipSyncConfig.visemes.1.renderer npc/face
set npc.EyesConfig.eyesRenderer npc/face
set npc.EyesConfig.leftUpperBlinkBlendName eyeBlinkLeft
set npc.EyesConfig.rightUpperBlinkBlendName eyeBlinkRight
new runner NetworkRunner
new localPlayer LocalPlayer
set localPlayer.LocalPlayer.localAppUser {{""username"":""Anna""}}
{extra}
call prefabs.SetActive false
step
call manager.SpacesNPCManager.OnSceneLoaded
call runner.NetworkRunner.StartGame {{""GameMode"":2}}
call manager.SpacesNPCManager.OnNewRoomLoaded
step 2
";

        /// <summary>
        /// Path of the NPC bubble's message list; Host print lines index its children from the end,
        /// so #-1 is the newest bubble and #-2 the one before it.
        /// </summary>
        const string Bubbles = "npc/bubbleAnchor/NPCBubbleCanvas/MessageContainer";

        /// <summary>
        /// The first NPC the manager wired; the helpers below only work after NpcScene has run its
        /// OnSceneLoaded and room load.
        /// </summary>
        static SpacesNPCManager.NPCInstance Npc => SpacesNPCManager.Instance.NPCInstances[0];

        /// <summary>
        /// One text per bubble child, in child order. The container is found by name, so the scene
        /// must hold exactly one container with that name.
        /// </summary>
        static List<string> BubbleTexts() => GameObject.Find("MessageContainer").transform.Cast<Transform>()
            .Select(t => t.GetComponentInChildren<TMP_InputField>().text).ToList();

        /// <summary>
        /// Submits as the local player's user name, so the NPC treats the sender as the local
        /// player.
        /// </summary>
        static void Send(string message) => Npc.NetworkBridge.SubmitMessage(message, "Anna");

        /// <summary>
        /// True only when the networked state is neither responding nor speaking and the AI service
        /// has no request in flight.
        /// </summary>
        static bool Idle() => !Npc.NetworkObject.IsResponding && !Npc.NetworkObject.IsSpeaking && !Npc.AIService.IsProcessing;

        [Fact] // from Host: a message, then a spoken one through the NPC's mic button; the reply streams into its bubble and its audio moves the mouth
        public void HostSpokenMessageGetsStreamedReplyInBubbleWhileTheMouthMoves()
        {
            // The first message gets its exchange; the mic button is then held down for two
            // seconds, and per the assertions the transcript names that duration and becomes the
            // newest user bubble.
            string output = Host(NpcScene(GatewayServer.Shared.Url) + $@"
call manager.SpacesNPCManager.NPCInstances.0.NetworkBridge.SubmitMessage Hallo Anna
wait 3
click npc/worldUIAnchor/#0/button down
wait 2
click npc/worldUIAnchor/#0/button up
wait 1
print {Bubbles}/#-2/messageInput.TMP_InputField.text
print {Bubbles}/#-1/messageInput.TMP_InputField.text
print npc.AudioSource.isPlaying");

            // #-2 is the user's transcribed line and #-1 the gateway's reply, which quotes it and
            // counts the exchanged messages.
            Assert.Contains("#-2/messageInput.TMP_InputField.text = Ich habe zwei Sekunden lang gesprochen.", output);
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Ich habe zwei Sekunden lang gesprochen.“ gesagt. Wir haben schon 2 Nachrichten gewechselt.", output);
            // The reply's TTS audio is still playing when the script ends, right after its
            // one-second wait.
            Assert.Contains("npc.AudioSource.isPlaying = True", output);
            var face = GameObject.Find("face").GetComponent<SkinnedMeshRenderer>();
            float widest = 0;
            // Tracks the largest weight of blend shape 0 (mouthOpen, the first shape added) on
            // every step until the audio ends and the NPC is idle.
            Assert.True(StepUntil(() => { widest = Mathf.Max(widest, face.GetBlendShapeWeight(0)); return !Npc.Config.AudioSource.isPlaying && Idle(); }, 8));
            // Weights run from 0 to 100, so the mouthOpen viseme's maxShape of 0.8 caps the weight
            // at 80; at least 40 shows the mouth really opened.
            Assert.InRange(widest, 40f, 80f);
            // The first exchange's two bubbles were faded out: at most two are shown.
            Engine.Wait(1);
            // The third and fourth bubbles still show after the wait; the first two have faded
            // out.
            Assert.Equal(2, BubbleTexts().Count);
        }
            [Fact] // a line said through the SpacesNPC API: the manager's handler speaks it with the gateway's TTS
        public void SaidLineIsSpokenThroughTheNpcAudioAndShownOnce()
        {
            // No extra lines: the NPC speaks a line it is given, with no user message before it.
            Host(NpcScene(GatewayServer.Shared.Url));
            var npc = Npc.Config;
            int started = 0, stopped = 0;
            npc.OnTalkingStarted.AddListener(() => started++);
            npc.OnTalkingStopped.AddListener(() => stopped++);
            bool complete = false;
            string busy = null;
            // The first request occupies the NPC, so the second one, delivered in the same frame,
            // is refused through its OnError.
            npc.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = "Willkommen im Labor.", OnComplete = () => complete = true });
            npc.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = "Noch etwas.", OnError = e => busy = e });

            // The refusal arrives synchronously, before any step runs.
            Assert.Equal("NPC is busy", busy);
            Assert.True(StepUntil(() => npc.AudioSource.isPlaying));
            // The spoken line appears as a single bubble, and no user bubble comes before it.
            Assert.Equal(new[] { "Willkommen im Labor." }, BubbleTexts());
            // OnComplete waits for the audio to finish, not just for playback to start.
            Assert.False(complete);
            Assert.True(StepUntil(() => complete));
            Assert.False(npc.AudioSource.isPlaying);
            // One spoken line raises exactly one talking-started and one talking-stopped event.
            Assert.Equal((1, 1), (started, stopped));
            // A manual line enters the history as an assistant message only.
            Assert.Equal(new[] { "assistant: Willkommen im Labor." }, npc.GetConversationHistory().Select(m => m.Role + ": " + m.Content));
        }

        [Fact]
        public void ScriptedMomentSendsItsPreambleAndOnlyTheReplyEntersTheHistory()
        {
            Host(NpcScene(GatewayServer.Shared.Url));
            var npc = Npc.Config;
            // The instruction and its dynamic data go to the gateway as a preamble instead of as a
            // user message.
            npc.DeliverScriptedSpeech(new ClaraScriptedSpeechRequest { Instruction = "Begrüße die Gruppe", DynamicData = "Gruppe: 3 Personen" });
            // HasConversation and Idle together mean the reply has arrived and been spoken.
            Assert.True(StepUntil(() => npc.HasConversation && Idle()));

            var history = npc.GetConversationHistory();
            Assert.Equal("assistant", history.Single().Role);
            // The gateway's echo shows that the instruction and a scripted-speech section reached
            // it, but the history holds only the single assistant reply.
            Assert.StartsWith("Du hast „Begrüße die Gruppe“ gesagt. Dazu weiß ich: # Scripted Speech This is a scripted, unprompted moment", history[0].Content);
            // The bubble shows the same reply text as the history, once.
            Assert.Equal(history[0].Content, BubbleTexts().Single());
        }

        [Fact]
        public void WithoutGatewayConfigNoNpcIsWiredAndItsSpeechIsRefused()
        {
            // This scene has no gateway config asset, so OnSceneLoaded finds no config and wires
            // no NPC.
            Host(@"
new manager SpacesNPCManager
new npc SpacesNPC
step
call manager.SpacesNPCManager.OnSceneLoaded");
            var npc = Object.FindObjectOfType<SpacesNPC>();
            var errors = new List<string>();
            // The first request has text but finds no handler. The second is whitespace only,
            // which counts as empty text.
            npc.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = "Halt!", OnError = errors.Add });
            npc.DeliverManualSpeech(new ClaraManualSpeechRequest { Text = "  ", OnError = errors.Add });

            Assert.Contains("Error: [SpacesNPCManager] No IClaraGatewayConfig found. NPCs will not function.", Logs);
            Assert.Empty(SpacesNPCManager.Instance.NPCInstances);
            // The two refusals arrive in request order, and neither throws.
            Assert.Equal(new[] { "No manual speech handler wired", "Text is empty" }, errors);
        }

        [Fact]
        public void NpcContextHoldsTheSectionsOfItsLayersOnly()
        {
            // Builds components without Host: one workspace context, one provider with a
            // description, and two event triggers, of which only one is active in context.
            var workspace = Asset<ClaraWorkspaceContext>("ws", ("workspaceName", "Elektrolabor"), ("workspaceDescription", "Schaltungen bauen"));
            Make<ClaraWorkspaceContextHolder>("holder", ("workspaceContext", workspace), ("lectureIndex", -1));
            Make<ClaraContextProvider>("lamp", ("description", "leuchtet bei Strom"));
            Make<ClaraEventTrigger>("Licht", ("activeInContext", true));
            Make<ClaraEventTrigger>("Klingel");
            // Selects three layers, so the context gets the workspace, function and object
            // sections and no others.
            var npc = Make<SpacesNPC>("npc", ("contextLayers", NPCContextLayers.Workspace | NPCContextLayers.Functions | NPCContextLayers.Objects));

            string context = new SpacesNPCContextBuilder(npc).BuildRuntimeContext();
            // Shows the context's exact layout: a top heading, then one level-three heading per
            // layer with blank lines between the sections.
            Assert.StartsWith("## Laufzeitkontext\n\n### Arbeitsraum\nName: Elektrolabor\nBeschreibung: Schaltungen bauen\n\n\n### Funktionen\n", context);
            // An event trigger is listed as an inline call tag, with its id and name both taken
            // from the object name here.
            Assert.Contains("<trigger-event event-id=\"Licht\" name=\"Licht\" />\n", context);
            // A trigger that is not active in context is left out.
            Assert.DoesNotContain("Klingel", context);
            Assert.EndsWith("\n\n### Objekte\n- lamp: leuchtet bei Strom", context);
            // Layers that find nothing in the scene leave only the heading: no context at all.
            Set(npc, "contextLayers", NPCContextLayers.Step | NPCContextLayers.Focus);
            Assert.Null(new SpacesNPCContextBuilder(npc).BuildRuntimeContext());
        }

        [Fact]
        public void InlineCallsFireAtTheirSpeechMarkOnArrivalOrAfterTheSpeech()
        {
            // Three triggers with their default, EndOfSpeech and Instant timings. Only the
            // Functions layer is on, so the gateway sees just the calls.
            Host(NpcScene(GatewayServer.Shared.Url, @"
new lamp ClaraEventTrigger
set lamp.ClaraEventTrigger.activeInContext true
set lamp.ClaraEventTrigger.eventName Licht
new door ClaraEventTrigger
set door.ClaraEventTrigger.activeInContext true
set door.ClaraEventTrigger.eventName Tuer
set door.ClaraEventTrigger.triggerTiming EndOfSpeech
new radio ClaraEventTrigger
set radio.ClaraEventTrigger.activeInContext true
set radio.ClaraEventTrigger.eventName Musik
set radio.ClaraEventTrigger.triggerTiming Instant
set npc.SpacesNPC.contextLayers Functions"));
            // Each map holds the time an event fired, keyed by event id, or the time a sentence
            // started playing, keyed by sentence text.
            var fired = new Dictionary<string, float>();
            var started = new Dictionary<string, float>();
            float emptied = 0;
            Action<string> onFired = id => fired[id] = Time.time;
            // OnEventTriggered is static, so the finally block below removes the listener to keep
            // other tests from writing into this dictionary.
            ClaraEventTrigger.OnEventTriggered += onFired;
            Npc.PlaybackQueue.OnSentencePlaybackStarted += s => started[s] = Time.time;
            Npc.PlaybackQueue.OnQueueEmpty += () => emptied = Time.time;
            try
            {
                Send("Licht, Tuer und Musik bitte");
                // Waits, within a limit of 20, until all three calls have fired and the NPC is
                // idle.
                Assert.True(StepUntil(() => fired.Count == 3 && Idle(), 20));
            }
            finally { ClaraEventTrigger.OnEventTriggered -= onFired; }

            // Said at once when the call streams in, before its sentence is heard.
            Assert.True(fired["Musik"] < started["Gut, ich löse Musik aus."]);
            // "Gut, " of the 24 characters of a 1.45 s sentence: the mark lies 0.3 s into it.
            Assert.InRange(fired["Licht"] - started["Gut, ich löse Licht aus."], 0.28f, 0.34f);
            // The EndOfSpeech call fires only after the playback queue has emptied, and the queue
            // empties after the last sentence started.
            Assert.True(fired["Tuer"] >= emptied && emptied > started.Values.Max());
            // In the final bubble, the Licht sentence comes right before the Tuer sentence.
            Assert.EndsWith("Gut, ich löse Licht aus.", BubbleTexts().Last().Split(" Gut, ich löse Tuer aus.")[0]);
            // The inline call markup is stripped from the displayed reply.
            Assert.DoesNotContain("[[", BubbleTexts().Last());
        }

        [Fact]
        public void BusyNpcRejectsAnotherSenderAndReleasesAuthorityOnceIdle()
        {
            Host(NpcScene(GatewayServer.Shared.Url));
            var net = Npc.NetworkObject;
            Send("Erste Frage");
            // The message marks the NPC as responding synchronously, and the sender's player takes
            // authority.
            Assert.True(net.IsResponding);
            var owner = net.AuthorityPlayer;
            // A second sender's RPC arrives while the first reply is still in progress.
            net.RPC_SubmitUserMessage("Ben", "Zweite Frage");

            // The authority stays with the first sender, player 1.
            Assert.Equal("[Player:1]", owner.ToString());
            Assert.Contains("[SpacesNPCNetworkObject] Rejecting message from Ben — NPC is busy (authority: [Player:1])", Logs);
            // Once the reply is done, the authority is released to PlayerRef.None.
            Assert.True(StepUntil(() => net.AuthorityPlayer == global::Fusion.PlayerRef.None, 10));
            Assert.True(Idle());
            // The rejected message never reaches the bubble, which shows only the first question
            // and its reply.
            Assert.Equal(new[] { "Erste Frage", "Du hast „Erste Frage“ gesagt." }, BubbleTexts());
        }

        [Fact]
        public void VoiceBroadcasterTransmitsOnTheAuthorityAndListensOnceAuthorityMovesAway()
        {
            Host(NpcScene(GatewayServer.Shared.Url));
            var caster = Npc.NetworkObject.GetComponent<SpacesNPCVoiceBroadcaster>();
            var state = caster.GetComponent<global::Fusion.NetworkObject>();
            // The recorder and speaker are private fields, read by reflection.
            var recorder = Get<Photon.Voice.Unity.Recorder>(caster, "recorder");
            var speaker = Get<Photon.Voice.Unity.Speaker>(caster, "speaker");

            Assert.True(caster.IsAuthority && caster.IsTransmitting);
            // The recorder is tagged with the Id of the networked state object.
            Assert.Equal(state.Id, recorder.UserData);
            Assert.False(speaker.IsLinked);
            // Giving up authority switches the broadcaster from transmitting to listening in the
            // same call, with no step in between.
            state.ReleaseStateAuthority();
            Assert.False(caster.IsAuthority || caster.IsTransmitting);
            Assert.True(speaker.IsLinked);
        }

        [Fact] // error popup: a usage limit refuses the NPC's reply and the voice input
        public void UsageLimitIsShownInTheNpcPopupForSixSecondsAndDropsTheReply()
        {
            // A gateway started with a limit of 0, so the very first reply is already refused; the
            // using block disposes it after the test.
            using var limited = new GatewayServer("--Gateway:Limit=0");
            Host(NpcScene(limited.Url));
            var popup = Object.FindObjectOfType<SpacesNPCMessagePopup>();
            var text = popup.GetComponentInChildren<TMP_Text>();
            var group = popup.GetComponent<CanvasGroup>();
            Send("Hallo");
            // Alpha 1 means the popup has fully faded in.
            Assert.True(StepUntil(() => group.alpha == 1f));

            Assert.StartsWith("Du hast dein Nutzungslimit erreicht. Versuche es in ", text.text);
            // The refused reply leaves the NPC idle, and only the user's own bubble remains.
            Assert.True(Idle());
            Assert.Equal(new[] { "Hallo" }, BubbleTexts());
            Engine.Wait(7);
            // Seven seconds is past the popup's six-second display, so it has faded out.
            Assert.Equal(0f, group.alpha);
            // The voice input's limit shows once, though the STT also reports an error after it.
            Host("click npc/worldUIAnchor/#0/button down\nwait 1\nclick npc/worldUIAnchor/#0/button up");
            Assert.True(StepUntil(() => group.alpha == 1f));
            Engine.Wait(1);
            // Counts the popup's Show logs: the first came from the reply and the second from the
            // voice input.
            Assert.Equal(2, Logs.Count(l => l.StartsWith("[SpacesNPCMessagePopup] Show: \"Du hast dein Nutzungslimit", StringComparison.Ordinal)));
        }
            /// <summary>
            /// 24000 samples per second in mono, so Clip(0.5f) holds 12000 samples.
            /// </summary>
            static AudioClip Clip(float seconds) => AudioClip.Create("speech", (int)(24000 * seconds), 1, 24000, false);

        [Fact] // the gaze driver the manager adds to an NPC with eyes
        public void GazeTurnsToWhoeverSpeaksStaysWhileTheNpcAnswersThenWanders()
        {
            // Clears the static player list, so players from earlier tests do not join this one's
            // speaker search.
            SpacesPlayer.allPlayers = null;
            Engine.BeginLoad();
            var manager = new GameObject("manager").AddComponent<SpacesNPCManager>();
            var npc = new GameObject("npc").AddComponent<SpacesNPC>();
            var eyes = npc.gameObject.AddComponent<EyesConfig>();
            var ben = new GameObject("ben");
            ben.AddComponent<SpacesPlayer>();
            var head = new GameObject("head").transform;
            head.SetParent(ben.transform, false);
            // The head anchor on the avatar sync is the transform the NPC should look at while
            // this player speaks.
            ben.AddComponent<Melritec.Spaces.SpacesAvatarSyncFusion>().HeadAnchor = head;
            var voice = new GameObject("voice").AddComponent<AudioSource>();
            voice.transform.SetParent(ben.transform, false);
            // The player's AudioSource, together with its Speaker, is what the gaze driver watches
            // for speech.
            voice.gameObject.AddComponent<Photon.Voice.Unity.Speaker>();
            Engine.EndLoad();
            // OnSceneLoaded is non-public, so it is called by reflection. There is no gateway
            // config, but the gaze driver is still added.
            manager.GetType().GetMethod("OnSceneLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(manager, null);
            Engine.Step(2);

            Assert.NotNull(npc.GetComponent<Melritec.Spaces.SDK.NPC.Runtime.SpeakerLookTargetDriver>());
            Assert.Null(npc.GetComponent<Melritec.Spaces.SDK.NPC.Runtime.HumanoidLookAtIK>());
            // Nobody speaks: a point 3-6 m ahead of a spot 1.5 m up, at most 8° below or 5° above it.
            var idle = eyes.LookTarget;
            Assert.Equal("_IdleLookTarget_npc", idle.name);
            // The bounds of the idle target allow a point 3 to 6 m ahead at up to 8° below or 5°
            // above eye height.
            Assert.InRange(idle.position.z, 2.5f, 6f);
            // At 6 m, 8° down is 1.5 − 6·tan 8° ≈ 0.66 and 5° up is 1.5 + 0.52 ≈ 2.02, which falls
            // inside 0.6 to 2.1.
            Assert.InRange(idle.position.y, 0.6f, 2.1f);

            voice.clip = Clip(0.5f);
            // A playing voice clip counts as speaking, and the gaze switches to the speaker's head
            // in a single step.
            voice.Play();
            Engine.Step();
            Assert.Same(head, eyes.LookTarget);
            // Ben stopped; the NPC answers: she keeps looking at him past the one-second hold.
            Engine.Wait(0.8f);
            npc.IsSpeaking = true;
            Engine.Wait(2);
            Assert.Same(head, eyes.LookTarget);
            npc.IsSpeaking = false;
            // 1.1 s after the NPC stops speaking, the hold has run out and the gaze goes back to
            // its idle target.
            Engine.Wait(1.1f);
            Assert.Same(idle, eyes.LookTarget);

            // Another script's target wins until somebody starts speaking.
            var door = new GameObject("door").transform;
            // A target set by another script is left alone while nobody is speaking.
            eyes.LookTarget = door;
            Engine.Wait(1);
            Assert.Same(door, eyes.LookTarget);
            // New speech overrides the other script's target at once.
            voice.Play();
            Engine.Step();
            Assert.Same(head, eyes.LookTarget);
        }

        [Fact]
        public void HumanoidEyesFollowTheTargetAndTheHeadTargetIsSoftClamped()
        {
            Engine.BeginLoad();
            var npc = new GameObject("npc");
            // An Animator with an avatar; this test adds the IK component itself, with its axis
            // fields set below.
            npc.AddComponent<Animator>().avatar = new Avatar();
            Transform Bone(string name, Transform parent, Vector3 at)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                t.localPosition = at;
                return t;
            }
            // Chain of positions: hips at y 1, spine +0.3, neck +0.2, head +0.1, so the head sits
            // 1.6 m up at the NPC's origin.
            var head = Bone("Head", Bone("Neck", Bone("Spine", Bone("Hips", npc.transform, new Vector3(0, 1, 0)), new Vector3(0, 0.3f, 0)), new Vector3(0, 0.2f, 0)), new Vector3(0, 0.1f, 0));
            // Each eye is 5 cm above the head and 8 cm forward of it, 3 cm to either side.
            var leftEye = Bone("LeftEye", head, new Vector3(-0.03f, 0.05f, 0.08f));
            Bone("RightEye", head, new Vector3(0.03f, 0.05f, 0.08f));
            var face = new GameObject("face").AddComponent<SkinnedMeshRenderer>();
            face.sharedMesh = new Mesh();
            face.sharedMesh.AddBlendShapes("lookUpL", "lookDownL", "lookUpR", "lookDownR");
            var eyes = npc.AddComponent<EyesConfig>();
            // The eyelid blend names per eye and direction; head and body factors of 0 for this
            // check.
            foreach (var (field, value) in new (string, object)[] { ("eyesRenderer", face), ("headFactor", 0f), ("bodyFactor", 0f), ("leftBlendUp", "lookUpL"),
                ("leftBlendDown", "lookDownL"), ("rightBlendUp", "lookUpR"), ("rightBlendDown", "lookDownR") })
                Set(eyes, field, value);
            // Eye bones that face forward (+z): pitch about x, yaw about y, no base turn; a positive x turn looks down.
            var ik = npc.AddComponent<Melritec.Spaces.SDK.NPC.Runtime.HumanoidLookAtIK>();
            foreach (var (field, value) in new (string, object)[] { ("eyePitchAxis", Vector3.right), ("eyeYawAxis", Vector3.up), ("eyeBaseRotationEuler", Vector3.zero), ("invertEyeVertical", true) })
                Set(ik, field, value);
            var target = new GameObject("target").transform;
            // 0.8 m up over 2 m ahead, about 21.8° up from the head, which is far enough for the
            // lookUp shapes to reach their full weight.
            target.position = head.position + new Vector3(0, 0.8f, 2f);
            eyes.LookTarget = target;
            Engine.EndLoad();
            // 1.5 s gives the eyes time to settle on the target.
            Engine.Wait(1.5f);

            // The eye looks at the target but for its small saccade offset (at most 3.5° by 1.5°).
            Assert.InRange(Vector3.Angle(leftEye.forward, target.position - leftEye.position), 0f, 3.9f);
            // Weights follow the shape order lookUpL, lookDownL, lookUpR, lookDownR: both eyes
            // fully up, neither down.
            Assert.Equal(new[] { 100f, 0f, 100f, 0f }, Enumerable.Range(0, 4).Select(face.GetBlendShapeWeight));

            // Far to the side (90°) the head is aimed short of its 60° limit, easing in over the outer 30%.
            target.position = head.position + new Vector3(3f, 0, 0);
            Engine.Wait(3);
            // OnAnimatorIK is non-public; calling it for layer 0 sets the Animator's look-at
            // position.
            ik.GetType().GetMethod("OnAnimatorIK", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ik, new object[] { 0 });
            var aim = npc.GetComponent<Animator>().LookAtPosition - head.position;
            // The aim's yaw from atan2(x, z) stays within 2° below the 60° limit.
            Assert.InRange(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, 58f, 60f);
        }
    }
}
