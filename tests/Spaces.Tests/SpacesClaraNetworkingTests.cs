/*
 * Drives hosted scene scripts through one local peer and checks the shared assistants that other
 * players also see. ZoneScene builds a scene from the context manager, the avatar scene and the
 * Zone block, then starts the session and announces the room as loaded. Most tests then move the
 * LocalPlayerHead collider in or out of the desk's 4 m box at x = 10. They check the zone's
 * spawned network object, its message objects, the chat bubbles and the personal avatar.
 * ZoneObject and Messages read only spawned, valid network objects, so the prefab templates in the
 * scene never count. The last test builds its own scene with a ghost prefab instead of a zone.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.Context;
using Melritec.Spaces.Clara.Networking;
using Melritec.Spaces.ClaraContext;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005's shared assistants on the Fusion stand-in (one local peer): the stationary Clara of a zone and the personal Clara's ghost.</summary>
    public class SpacesClaraNetworkingTests : ClaraTest
    {
        /// <summary>
        /// Clears the static runner reference so each test starts without a runner left over from
        /// an earlier test.
        /// </summary>
        public SpacesClaraNetworkingTests() { global::Fusion.XR.Shared.FusionConnectionManager.runner = null; }

        /// <summary>
        /// A shared session with voice, the stationary Clara's network prefab (the zone object with its avatar, voice and
        /// message prefab), the manager, a reception desk zone 10 m away and the player's head that can walk into it.
        /// </summary>
        internal const string Zone = @"
new net NetworkRunner FusionConnectionManager FusionVoiceClient
asset bodyMat Material
new prefabs/message NetworkObject ClaraNetMessageObject
new prefabs/stationary NetworkObject StationaryClaraNetworkObject StationaryClaraMovementSync StationaryClaraVoiceBroadcaster
new prefabs/stationary/recorder Recorder
new prefabs/stationary/speaker Speaker AudioSource
new prefabs/stationary/mouthSound AudioSource
new prefabs/stationary/clara ClaraAvatar
new prefabs/stationary/clara/body Animator MeshRenderer
new prefabs/stationary/clara/eyes MeshRenderer
new prefabs/stationary/clara/mouth MeshRenderer
set prefabs/stationary/clara/body.MeshRenderer.sharedMaterial bodyMat
set prefabs/stationary/clara/eyes.MeshRenderer.sharedMaterial bodyMat
set prefabs/stationary/clara/mouth.MeshRenderer.sharedMaterial bodyMat
set prefabs/stationary/clara.ClaraAvatar.config claraConfig
set prefabs/stationary/clara.ClaraAvatar.playerTargetName none
set prefabs/stationary/clara.ClaraAnimationController.animator prefabs/stationary/clara/body
set prefabs/stationary/clara.ClaraExpressionController.eyesRenderer prefabs/stationary/clara/eyes
set prefabs/stationary/clara.ClaraExpressionController.mouthRenderer prefabs/stationary/clara/mouth
set prefabs/stationary.StationaryClaraNetworkObject.messageObjectPrefab prefabs/message
set prefabs/stationary.StationaryClaraNetworkObject.primaryColorRenderer prefabs/stationary/clara/body
set prefabs/stationary.StationaryClaraNetworkObject.secondaryColorRenderer1 prefabs/stationary/clara/eyes
set prefabs/stationary.StationaryClaraNetworkObject.secondaryColorRenderer2 prefabs/stationary/clara/mouth
set prefabs/stationary.StationaryClaraVoiceBroadcaster.recorder prefabs/stationary/recorder
set prefabs/stationary.StationaryClaraVoiceBroadcaster.speaker prefabs/stationary/speaker
set prefabs/stationary.StationaryClaraVoiceBroadcaster.localPlaybackAudioSource prefabs/stationary/mouthSound
new manager StationaryClaraManager
set manager.StationaryClaraManager.claraNetworkObjectPrefab prefabs/stationary
new desk StationaryClaraZone BoxCollider StationaryClaraZoneTrigger
set desk.Transform.localPosition 10,0,0
set desk.BoxCollider.size 4,4,4
set desk.StationaryClaraZone.stationaryContext Du bist die Empfangsdame des Labors.
set desk.StationaryClaraZone.role Empfang
set desk.StationaryClaraZone.primaryColor 1,0,0,1
set desk.StationaryClaraZone.secondaryColor 0,0,1,1
new desk/spot
set desk/spot.Transform.localPosition 0,1.5,1
set desk.StationaryClaraZone.avatarPlaceholder desk/spot
new LocalPlayerHead SphereCollider Rigidbody
set LocalPlayerHead.layer 12
set LocalPlayerHead.Rigidbody.isKinematic true";

        /// <summary>
        /// Starts the runner with GameMode 2, announces the room as loaded and then steps five
        /// frames so the spawned objects exist before a test looks for them.
        /// </summary>
        const string Start = @"
call net.NetworkRunner.StartGame {""GameMode"":2}
call SpacesHelper.NotifyRoomFullyLoaded
step 5";

        /// <summary>The personal assistant with the zone, the session started and the room loaded.</summary>
        static string ZoneScene() => SpacesClaraContextTests.Manager + Scene(GatewayServer.Shared.Url, ClaraAvatarTests.AvatarWith(Zone).Replace("call SpacesHelper.NotifyRoomFullyLoaded", "")) + Start;

        /// <summary>
        /// The prefab template under prefabs/stationary carries the same component but has no valid
        /// network Object, so the filter leaves only the spawned zone object. Single throws if
        /// there is none or more than one.
        /// </summary>
        static StationaryClaraNetworkObject ZoneObject => Object.FindObjectsOfType<StationaryClaraNetworkObject>().Single(o => o.Object != null && o.Object.IsValid);

        /// <summary>
        /// Sorting by MessageIndex puts messages in the order they were added, whatever order the
        /// scene search returns them in; unspawned template objects are skipped.
        /// </summary>
        static List<ClaraNetMessageObject> Messages() => Object.FindObjectsOfType<ClaraNetMessageObject>()
            .Where(m => m.Object != null && m.Object.IsValid).OrderBy(m => m.MessageIndex).ToList();

        [Fact]
        public void WalkingIntoTheReceptionTheZonesClaraTakesOverTheChatAndAnswers()
        {
            // The desk box is centred at x = 10 with size 4, so it spans x 8 to 12, and a head at
            // (10, 1.6, 0) lies inside it. The expected reply quotes the typed text, and the last
            // bubble is read through the #-1 path.
            string output = Host(ZoneScene() + @"
set LocalPlayerHead.Transform.localPosition 10,1.6,0
step 2
print manager.StationaryClaraManager.IsInStationaryZone
type chat/messageInputField Hallo Empfang
key Return
wait 3
print chat/messagesContainer/#-1/messageInput.TMP_InputField.text");
            var zone = ZoneObject;
            Assert.Contains("IsInStationaryZone = True", output);
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Hallo Empfang“ gesagt.", output);
            // The desk sits at (10, 0, 0) and its spot is at local (0, 1.5, 1), so the avatar is
            // expected within 0.2 m of (10, 1.5, 1).
            Assert.InRange(Vector3.Distance(zone.transform.position, new Vector3(10, 1.5f, 1)), 0f, 0.2f); // at the placeholder
            // The zone's primaryColor 1,0,0,1 has to reach the body renderer's _BaseColor, which
            // equals Color.red.
            Assert.Equal(Color.red, zone.PrimaryColorRenderer.material.GetColor("_BaseColor"));
            Assert.Equal(1, zone.PlayerCount);
            Assert.False(Object.FindObjectOfType<ClaraVisibilityController>(true).IsVisible); // the personal Clara steps back
            Assert.Equal(new[] { "Hallo Empfang", "Du hast „Hallo Empfang“ gesagt." }, Messages().Select(m => m.GetFullContent()));
            // The zone's stationaryContext text has to appear in the world part of the runtime
            // context, wrapped in stationary_clara tags. Carriage returns are removed so the
            // comparison does not depend on line endings.
            Assert.Equal("<stationary_clara>\nDu bist die Empfangsdame des Labors.\n</stationary_clara>",
                ClaraContextBuilder.Instance.BuildRuntimeContextParts().World.Replace("\r", ""));

            // The origin is 10 m from the desk, outside its box, so this leaves the zone.
            Host(@"
set LocalPlayerHead.Transform.localPosition 0,1.6,0
step 2");
            Assert.False(StationaryClaraManager.Instance.IsInStationaryZone);
            Assert.Equal(new[] { ClaraStrings.Get("Clara.Chat.Welcome") }, Bubbles()); // the personal chat is back
            Assert.Equal(0, zone.PlayerCount);
            // 31 s is one second past the forgetting delay, so the messages and the counter must
            // both be cleared by now.
            Engine.Wait(31f);
            Assert.Empty(Messages()); // an empty zone forgets its conversation after 30 s
            Assert.Equal(0, zone.MessageCounter);
        }
    
        [Fact]
        public void LongMessagesAreSplitOnlySixteenAreKeptAndLeavingMidAnswerWaitsForIt()
        {
            Host(ZoneScene() + @"
set LocalPlayerHead.Transform.localPosition 10,1.6,0
step 2");
            var zone = ZoneObject;
            // Adds a 1100-character message: 500 'a' followed by 600 'b'.
            zone.AddMessage(true, "Anna", new string('a', 500) + new string('b', 600));
            var first = Messages()[0];
            // One message object holds at most 512 characters. The reassembled text stops at 1024
            // characters, which is 500 'a' and 524 'b', and a warning reports the original 1100.
            Assert.Equal(512, first.Content.ToString().Length);
            Assert.Equal(new string('a', 500) + new string('b', 524), first.GetFullContent());
            Assert.Contains(Logs, l => l.StartsWith("Warning: [StationaryClaraNetworkObject] Message is 1100 chars"));
            // Adds 16 short messages with the flag alternating. After one step only these 16
            // remain, so the long message, the oldest, was dropped to keep the newest 16.
            for (int i = 1; i <= 16; i++) zone.AddMessage(i % 2 == 0, "Anna", "Nachricht " + i);
            Engine.Step();
            Assert.Equal(Enumerable.Range(1, 16).Select(i => "Nachricht " + i), Messages().Select(m => m.GetFullContent()));

            var chat = Find<ClaraChatManager>();
            chat.SubmitMessage("Erkläre das hier");
            Engine.StepUntil(() => zone.IsResponding, 2f, 5);
            // Moves the head to the origin while the answer is still being produced, to check that
            // leaving waits for the answer.
            GameObject.Find("LocalPlayerHead").transform.position = Vector3.zero;
            Engine.Step(2);
            Assert.False(StationaryClaraManager.Instance.IsInStationaryZone);
            Assert.True(StepUntil(() => !zone.IsResponding));
            Assert.Equal("Du hast „Erkläre das hier“ gesagt.", Messages().Last().GetFullContent()); // the answer still reached the zone
            Assert.True(StepUntil(() => Bubbles().Count == 1, 5f)); // then the personal chat came back
            // After the zone finishes, requests go back to the personal assistant.
            Assert.Equal(ClaraRequestOrigin.Personal, chat.RequestOrigin);
        }

        [Fact]
        public void ComingBackBeforeTheAnswerIsHandedOnShowsEveryMessageOnce()
        {
            Host(ZoneScene() + @"
set LocalPlayerHead.Transform.localPosition 10,1.6,0
step 2");
            var zone = ZoneObject;
            var head = GameObject.Find("LocalPlayerHead").transform;
            var chat = Find<ClaraChatManager>();
            chat.SubmitMessage("Eins");
            Engine.StepUntil(() => zone.IsResponding, 2f, 5);
            head.position = Vector3.zero;
            Engine.Step(2);
            // Returns to the zone before the first answer is finished.
            head.position = new Vector3(10, 1.6f, 0); // back while she still answers
            Assert.True(StepUntil(() => !zone.IsResponding));
            var welcome = ClaraStrings.Get("Clara.Chat.Welcome");
            // Each message appears exactly once after the return, next to the welcome bubble.
            Assert.Equal(new[] { welcome, "Eins", "Du hast „Eins“ gesagt." }, Bubbles());

            chat.SubmitMessage("Zwei");
            Engine.StepUntil(() => zone.IsResponding, 2f, 5);
            head.position = Vector3.zero;
            // This time the head leaves and the answer finishes while the player is away; the head
            // comes back only afterwards.
            Assert.True(StepUntil(() => !zone.IsResponding)); // answered while she still speaks it
            head.position = new Vector3(10, 1.6f, 0);
            Engine.Step(2);
            // After coming back, the zone's conversation replaces the personal welcome. The second
            // reply counts two exchanged messages, so the zone kept the first exchange.
            Assert.Equal(new[] { "Eins", "Du hast „Eins“ gesagt.", "Zwei", "Du hast „Zwei“ gesagt. Wir haben schon 2 Nachrichten gewechselt." }, Bubbles());
        }

        [Fact]
        public void ZoneIdsFitTheNetworkedStringAndAZoneTriggerNeedsItsZone()
        {
            var registry = new StationaryClaraZoneRegistry();
            var longName = Make<StationaryClaraZone>("Empfang im zweiten Stock des Ostflügels");
            var other = Make<StationaryClaraZone>("Empfang im zweiten Stock des Ostflügels");
            // The 39-character zone name is cut to 23 characters plus '_' plus 8 more, giving 32
            // characters in total. Two zones with the same name get different ids, yet a fresh
            // registry gives the same id for the same zone.
            string id = registry.GetZoneId(longName);
            Assert.Equal(32, id.Length);
            Assert.StartsWith("Empfang im zweiten Stoc_", id);
            Assert.NotEqual(id, registry.GetZoneId(other));
            Assert.Equal(id, new StationaryClaraZoneRegistry().GetZoneId(longName)); // every client computes the same

            // A trigger with no zone on itself or its parents only logs an error.
            Make<StationaryClaraZoneTrigger>("loose trigger");
            Assert.Contains("Error: [StationaryClaraZoneTrigger] No StationaryClaraZone found on loose trigger or its parents.", Logs);
        }

        [Fact]
        public void TheZoneOwnersGesturesArePlayedOnTheOtherClientsAvatar()
        {
            Host(ZoneScene() + @"
set LocalPlayerHead.Transform.localPosition 10,1.6,0
step 2");
            var zone = ZoneObject;
            var body = zone.GetComponentInChildren<ClaraAnimationController>();
            var broadcast = new List<int>();
            zone.OnBodyAnimationBroadcasted += broadcast.Add;
            // A body animation played on the zone's avatar is broadcast as its enum value as an
            // int.
            body.PlayBodyAnimation(ClaraBodyAnimation.Nod);
            Assert.Equal(new[] { (int)ClaraBodyAnimation.Nod }, broadcast);

            // This client becomes a proxy of the zone's avatar: it follows the network, not the players.
            zone.Object.ReleaseStateAuthority();
            // Once authority is released, the avatar stops following players and suppresses its
            // idle animations so that only network calls move it.
            var follow = zone.GetComponentInChildren<ClaraFollowBehavior>();
            Assert.False(follow.enabled);
            Assert.True(body.SuppressIdleAnimations);
            var announced = new List<int>();
            body.OnBodyAnimationTriggered += announced.Add;
            // The RPC plays Shrug on the proxy without raising OnBodyAnimationTriggered, so the
            // proxy does not announce the gesture again.
            zone.RPC_PlayBodyAnimation((int)ClaraBodyAnimation.Shrug);
            Assert.Equal("Shrug", body.GetComponentInChildren<Animator>().CurrentStateName());
            Assert.Empty(announced);
            // A bump RPC puts the proxy's animator into the Hit state.
            zone.RPC_BroadcastBump(0);
            Assert.Equal("Hit", body.GetComponentInChildren<Animator>().CurrentStateName());
        }

        [Fact]
        public void HerSpokenAnswerIsSentThroughTheZonesVoiceAndMarkedAsSpeaking()
        {
            Host(ZoneScene() + @"
set LocalPlayerHead.Transform.localPosition 10,1.6,0
step 2
type chat/messageInputField Hallo
key Return");
            var zone = ZoneObject;
            var recorder = zone.GetComponentInChildren<Recorder>();
            var tts = Find<Melritec.Spaces.Clara.TTS.ClaraTTSService>();
            // mouthSound is the prefab's local playback source. Text-to-speech has to play through
            // it as a fully 3D source (spatialBlend 1), and the speech driver has to use the same
            // source.
            var mouthSound = zone.transform.Find("mouthSound").GetComponent<AudioSource>();
            Assert.True(StepUntil(() => zone.IsSpeaking));
            Assert.Same(mouthSound, tts.VoiceAudioSource);
            Assert.Equal(1f, mouthSound.spatialBlend);
            Assert.Same(mouthSound, zone.GetComponentInChildren<ClaraSpeechDriver>().GetAudioSource());
            Assert.True(StepUntil(() => !zone.IsSpeaking));
            Assert.InRange(recorder.FramesSent, 60, 80); // "Du hast „Hallo“ gesagt." (1.4 s) in 20 ms frames
            Assert.True(recorder.IsCurrentlyTransmitting);

            // Leaving the zone points text-to-speech back at the avatar's own audioSource and
            // stops the recorder.
            Host("set LocalPlayerHead.Transform.localPosition 0,1.6,0\nstep 2");
            Assert.Equal("audioSource", tts.VoiceAudioSource.name); // her own voice again
            Assert.False(recorder.IsCurrentlyTransmitting);
        }

        [Fact]
        public void OthersSeeAGhostOfThePersonalClaraThatMirrorsHerGesturesAndModel()
        {
            // The personal avatar gets a model switcher, and a spawned player object carries the
            // ghost sync that creates a ghost from prefabs/ghost.
            Host(Scene(GatewayServer.Shared.Url, ClaraAvatarTests.AvatarWith(@"
new clara ClaraModelSwitcher
set clara.ClaraModelSwitcher.legacyEyesRenderer clara/eyes
set clara.ClaraModelSwitcher.legacyMouthRenderer clara/mouth
set clara.ClaraModelSwitcher.humanoidEyesRenderer clara/eyes
set clara.ClaraModelSwitcher.humanoidMouthRenderer clara/mouth
new runner NetworkRunner
new prefabs/ghost NetworkObject ClaraGhost ClaraAnimationController ClaraModelSwitcher Animator
new prefabs/ghost/renderer MeshRenderer
set prefabs/ghost.ClaraModelSwitcher.legacyAnimator prefabs/ghost
set prefabs/ghost.ClaraModelSwitcher.humanoidAnimator prefabs/ghost
new prefabs/player NetworkObject PersonalClaraGhostSync
set prefabs/player.PersonalClaraGhostSync.claraGhostPrefab prefabs/ghost")) + @"
call runner.NetworkRunner.StartGame {""GameMode"":2}
call runner.NetworkRunner.Spawn prefabs/player
step 2");
            // As with ZoneObject, only the spawned ghost counts, not the prefab template.
            var ghost = Object.FindObjectsOfType<ClaraGhost>().Single(g => g.Object != null && g.Object.IsValid);
            var clara = Find<ClaraAvatar>();
            Assert.False(ghost.GetComponentInChildren<Renderer>().enabled); // the owner does not see their own ghost
            Engine.Step(3);
            // After three steps the ghost stands within 5 cm of the personal avatar.
            Assert.InRange(Vector3.Distance(ghost.transform.position, clara.transform.position), 0f, 0.05f);

            clara.GetComponent<ClaraAnimationController>().PlayBodyAnimation(ClaraBodyAnimation.Nod);
            Engine.Step(2);
            // A Nod played on the personal avatar shows up on the ghost's animator two steps
            // later.
            Assert.Equal("Nod", ghost.GetComponent<Animator>().CurrentStateName());
            clara.GetComponent<ClaraModelSwitcher>().SetModel(ClaraModelType.Humanoid);
            Engine.Step(2);
            // Switching the personal avatar's model switches the ghost's model as well.
            Assert.Equal(ClaraModelType.Humanoid, ghost.GetComponent<ClaraModelSwitcher>().CurrentModel);

            // Hiding the personal avatar despawns the ghost, so its network Object is no longer
            // valid.
            Find<ClaraVisibilityController>().Hide();
            Engine.Step(2);
            Assert.False(ghost.Object != null && ghost.Object.IsValid);
        }
    }
}
