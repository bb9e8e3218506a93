/*
 * Builds scenes for the assistant's avatar from script lines and checks following, attention, face
 * frames, body animations, model switching, visibility, grabbing and speech bubbles. Avatar is the
 * full base scene. AvatarWith adds extra lines before the enabled setting is saved and the room is
 * marked loaded. Alone builds a bare avatar with only a config and a body animator. After
 * building, tests either run more script through Host or call component methods directly and
 * advance time with Engine.Step, Wait or StepUntil. Positions are compared with Flat, which
 * ignores height, and body states by animator state name.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Pritatec;
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 008: the personal assistant's avatar (follow, attention, face, body, model, visibility, grab, world UI).</summary>
    public class ClaraAvatarTests : ClaraTest
    {
        /// <summary>The player's head and the personal avatar, switched on, in a loaded room, speaking through the chat's voice.</summary>
        internal const string Avatar = @"
new LocalPlayerHead
set LocalPlayerHead.Transform.localPosition 0,1.6,0
asset claraConfig ClaraAvatarConfig
asset faceMat Material
new voice/audioSource AudioSource
set voice.ClaraTTSService.audioSource voice/audioSource
new clara ClaraAvatar ClaraVisibilityController
new clara/eyes MeshRenderer
new clara/mouth MeshRenderer
new clara/body Animator
set clara/eyes.MeshRenderer.sharedMaterial faceMat
set clara/mouth.MeshRenderer.sharedMaterial faceMat
set clara.ClaraAvatar.config claraConfig
set clara.ClaraVisibilityController.config claraConfig
set clara.ClaraVisibilityController.avatarRoot clara
set clara.ClaraExpressionController.eyesRenderer clara/eyes
set clara.ClaraExpressionController.mouthRenderer clara/mouth
set clara.ClaraAnimationController.animator clara/body
set clara.ClaraSpeechDriver.voiceAudioSource voice/audioSource
call PlayerPrefs.SetInt Clara_AvatarEnabled 1
call SpacesHelper.NotifyRoomFullyLoaded";

        /// <summary>The avatar with more objects or settings loaded together with it.</summary>
        internal static string AvatarWith(string lines) => Avatar.Replace("call PlayerPrefs.SetInt", lines.Trim() + "\ncall PlayerPrefs.SetInt");

        /// <summary>An avatar alone (no chat), placed at a spot, with the player's head; the follow has started.</summary>
        static ClaraAvatar Alone(Vector3 at, Vector3 player, string extra = "")
        {
            // The extra lines run before the final 1.6 s wait, so they are in place by the time
            // she has started following.
            Host($@"
new LocalPlayerHead
set LocalPlayerHead.Transform.localPosition {V(player)}
asset claraConfig ClaraAvatarConfig
new clara ClaraAvatar
new clara/body Animator
set clara.ClaraAvatar.config claraConfig
set clara.ClaraAnimationController.animator clara/body
set clara.Transform.localPosition {V(at)}
{extra}
wait 1.6");
            return Find<ClaraAvatar>();
        }

        /// <summary>
        /// Formats with the invariant culture, so (1, 1.6, 2) always becomes "1,1.6,2" and never
        /// uses a comma as the decimal mark.
        /// </summary>
        static string V(Vector3 v) => System.FormattableString.Invariant($"{v.x},{v.y},{v.z}");
        static Transform Head => GameObject.Find("LocalPlayerHead").transform;
        /// <summary>
        /// Reads the state name of the first Animator under the animation controller.
        /// </summary>
        static string State(ClaraAvatar clara) => clara.GetComponent<ClaraAnimationController>().GetComponentInChildren<Animator>().CurrentStateName();
        /// <summary>
        /// Zeroes the heights of the two copies, so only horizontal distance counts. For example,
        /// (1,1.6,2) and (1,0,2) are 0 apart.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

        [Fact]
        public void AvatarSpawnsBesideThePlayerFollowsAndTalksWhileHerReplyPlays()
        {
            // Prints her spawn position, then moves the head 5 m along x. After 4 s of following,
            // a chat message is sent, and its spoken reply is checked after 1 s.
            string output = Host(Scene(GatewayServer.Shared.Url, Avatar) + @"
print clara.Transform.position
set LocalPlayerHead.Transform.localPosition 5,1.6,0
wait 4
type chat/messageInputField Erzähl mir etwas über diesen Raum
key Return
wait 1
print voice/audioSource.AudioSource.isPlaying
call clara/body.Animator.CurrentStateName");

            // With the head at (0,1.6,0), she appears 2 m in front of it at the same height.
            Assert.Contains("clara.Transform.position = (0, 1.6, 2)", output);
            // After the head moved to x 5, she must have followed to between 1.7 and 2.3 m of it
            // horizontally.
            Assert.InRange(Flat(Find<ClaraAvatar>().transform.position, Head.position), 1.7f, 2.3f);
            Assert.Contains("isPlaying = True", output);
            Assert.Contains("CurrentStateName -> Talk", output);
            var mouth = GameObject.Find("mouth").GetComponent<Renderer>().material;
            var shapes = new HashSet<float>();
            var voice = Find<Melritec.Spaces.Clara.TTS.ClaraTTSService>().VoiceAudioSource;
            // Each step while the reply plays records the mouth's horizontal texture offset. Three
            // or more distinct values show that the mouth changed shape during speech.
            while (voice.isPlaying) { Engine.Step(); shapes.Add(mouth.GetTextureOffset("_MainTex").x); }
            Assert.True(shapes.Count >= 3, string.Join(",", shapes));
            // Within 0.6 s of the audio ending she returns to Idle, and the mouth offset is back
            // at 0.
            Engine.Wait(0.6f);
            Assert.Equal("Idle", State(Find<ClaraAvatar>()));
            Assert.Equal(0f, mouth.GetTextureOffset("_MainTex").x);
        }

        [Fact]
        public void SheStaysWithinTheRepositionRingFollowsBeyondItAndTeleportsWhenFarBehind()
        {
            var clara = Alone(new Vector3(1, 1.6f, 2), new Vector3(0, 1.6f, 0));
            Head.position = new Vector3(0, 1.6f, -0.6f); // anchor 2.8 m away: inside 1.5 × 2 m
            Engine.Wait(1f);
            // She stays within 0.15 m of where she stood, because the head moved only within the
            // ring.
            Assert.InRange(Flat(clara.transform.position, new Vector3(1, 0, 2)), 0f, 0.15f);

            Head.position = new Vector3(0, 1.6f, -1.2f); // 3.35 m: she comes closer
            Engine.Wait(2f);
            Assert.InRange(Flat(clara.transform.position, Head.position), 1.7f, 2.3f);

            Head.position = new Vector3(20, 1.6f, 0); // beyond 4 × 2 m: teleport in front of the player
            Engine.Step();
            // Teleported to 2 m in front of the new head position along +z, within 0.15 m.
            Assert.InRange(Flat(clara.transform.position, new Vector3(20, 0, 2)), 0f, 0.15f);
            Assert.Contains(Logs, l => l.StartsWith("[ClaraStuckTeleporter] Teleported to clear position at angle 0"));
        }

        [Fact]
        public void APlayerBumpingIntoHerMakesHerStumbleAndBackOff()
        {
            var clara = Alone(new Vector3(0, 1.6f, 2), new Vector3(0, 1.6f, 0));
            Engine.Wait(1.5f); // bumps are 1.5 s apart, the first 1.5 s after she started following
            Head.position = new Vector3(0, 1.6f, 1.7f);
            Engine.Step();
            // A bump must trigger one of these three reactions.
            Assert.Contains(State(clara), new[] { "Hit", "FallFront", "FallBack" });
            Engine.Wait(1f);
            // After the reaction she has backed off to between 1.15 and 1.5 m of the head.
            Assert.InRange(Flat(clara.transform.position, Head.position), 1.15f, 1.5f);
        }

        [Fact]
        public void WithoutConfigOrPlayerSheSaysSoAndStaysPut()
        {
            // No config asset and no LocalPlayerHead, so both components report the problem.
            Host(@"
new clara ClaraAvatar
set clara.Transform.localPosition 1,0,1
wait 2");
            Assert.Contains("Error: [ClaraAvatar] No ClaraAvatarConfig assigned!", Logs);
            Assert.Contains("[ClaraFollowBehavior] LateUpdate: no player target", Logs);
            // Without a player target she does not move from where she was placed.
            Assert.Equal(new Vector3(1, 0, 1), Find<ClaraAvatar>().transform.position);
        }

        [Fact]
        public void SheTurnsToThePlayerOnceHeMovesAway()
        {
            // She stands at the origin with the player 2 m ahead. Following is switched off, so
            // only the attention controller can turn her.
            var clara = Alone(Vector3.zero, new Vector3(0, 0, 2));
            var attention = clara.GetComponent<ClaraAttentionController>();
            clara.GetComponent<ClaraFollowBehavior>().enabled = false;
            Assert.False(attention.IsAttending);
            // The head moves to z -5, behind her, which makes her start attending.
            Head.position = new Vector3(0, 0, -5);
            Engine.Step();
            Assert.True(attention.IsAttending);
            Engine.Step(30);
            // Within 30 steps she faces Vector3.back to within 10°.
            Assert.InRange(Vector3.Angle(clara.transform.forward, Vector3.back), 0f, 10f);
        }

        [Fact]
        public void AttentionGoesToThePointedTargetThenTheSpeakerThenCyclesThePlayers()
        {
            var clara = Alone(Vector3.zero, new Vector3(0, 0, 5));
            clara.GetComponent<ClaraFollowBehavior>().enabled = false;
            var attention = clara.GetComponent<ClaraAttentionController>();
            var a = new GameObject("a").transform; a.position = new Vector3(5, 0, 0);
            var b = new GameObject("b").transform; b.position = new Vector3(-5, 0, 0);
            var thing = new GameObject("thing").transform; thing.position = new Vector3(0, 0, -5);
            // Two player targets, a at +x and b at -x, plus a separate object at -z for the
            // pointed target.
            clara.SetPlayerTargets(new List<Transform> { a, b });
            attention.LookAtPlayer(10f);

            // The override wins over the players, so she turns to the object behind her.
            attention.SetAttentionOverride(thing);
            Engine.Step(30);
            Assert.InRange(Vector3.Angle(clara.transform.forward, Vector3.back), 0f, 10f);
            attention.ClearAttentionOverride();

            // The speaker b at -x takes over once the override is cleared.
            clara.SetActiveSpeaker(b);
            Engine.Step(30);
            Assert.InRange(Vector3.Angle(clara.transform.forward, Vector3.left), 0f, 10f);
            Assert.Same(b, attention.ActiveSpeaker);
            Engine.Wait(3f); // the speaker is kept for 3 s, then she looks from player to player
            Assert.Null(attention.ActiveSpeaker);
            var seen = new HashSet<bool>();
            // Over 300 steps each frame records whether she faces a (+x). Seeing both true and
            // false shows her gaze moving between the players.
            for (int i = 0; i < 300; i++) { Engine.Step(); seen.Add(Vector3.Dot(clara.transform.forward, Vector3.right) > 0.9f); }
            Assert.Equal(2, seen.Count);
        }

        [Fact]
        public void ExpressionsMapToSheetFramesInBothModelStyles()
        {
            Host(Scene(GatewayServer.Shared.Url, Avatar));
            var clara = Find<ClaraAvatar>();
            var face = clara.GetComponent<ClaraExpressionController>();
            Material eyes = GameObject.Find("eyes").GetComponent<Renderer>().material, mouth = GameObject.Find("mouth").GetComponent<Renderer>().material;

            // "happy" maps to an eye and a mouth value. In the default style the texture scale
            // stays 1,1 and only the x offset moves, to 0.2 for the eyes and 0.1 for the mouth.
            clara.ProcessCommand(new AvatarCommand { type = "Expression", value = "happy" });
            Assert.Equal((ClaraEyes.HalfCirclesBottom, ClaraMouth.BigSmileOpen), (face.CurrentEyes, face.CurrentMouth));
            Assert.Equal(new Vector4(1, 1, 0.2f, 0), eyes.GetVector("_MainTex_ST"));
            Assert.Equal(new Vector4(1, 1, 0.1f, 0), mouth.GetVector("_MainTex_ST"));

            // In humanoid mode the sheet is tiled at 0.125, one eighth of the width per frame. An
            // offset of 0.875 = 7 × 0.125 is the last of eight frames.
            face.SetHumanoidMode(true);
            Assert.Equal(new Vector4(0.125f, 1, 0.875f, 0), eyes.GetVector("_MainTex_ST")); // CircleEyes
            // Every expression is applied in enum order. The asserts check the frames of the last
            // one set, for example the eyes at offset 0.625 = 5 × 0.125.
            foreach (ClaraExpression e in System.Enum.GetValues(typeof(ClaraExpression))) clara.SetExpression(e);
            Assert.Equal(new Vector4(0.125f, 1, 0.625f, 0), eyes.GetVector("_MainTex_ST")); // Love: hearts
            Assert.Equal(new Vector4(0.125f, 1, 0.247f, 0), mouth.GetVector("_MainTex_ST")); // open smile
            Assert.DoesNotContain(Logs, l => l.StartsWith("Exception"));
        }

        [Fact]
        public void SheBlinksWithClosedEyesAndOpensThemAgain()
        {
            Host(Scene(GatewayServer.Shared.Url, Avatar));
            var eyes = GameObject.Find("eyes").GetComponent<Renderer>().material;
            // Steps up to 7 s until the eyes show the blink frame at offset 0.3. 0.2 s later they
            // must be back at 0.4.
            Assert.True(StepUntil(() => eyes.GetTextureOffset("_MainTex").x == 0.3f, 7f)); // horizontal lines
            Engine.Wait(0.2f);
            Assert.Equal(0.4f, eyes.GetTextureOffset("_MainTex").x); // circles again
        }
    
        /// <summary>Runs inline calls as a reply would, through the parser and the scene's executor.</summary>
        internal static void Run(string markup)
        {
            // Parses the markup's [[name:key=value]] calls and executes each one in order on the
            // scene's executor instance. A ClaraFunctionExecutor must therefore be in the scene,
            // which the calling tests add as "context".
            foreach (var call in new ClaraFunctionParser().ParseComplete(markup).Functions)
                Melritec.Spaces.Clara.Context.ClaraFunctionExecutor.Instance.Execute(call);
        }

        [Fact]
        public void ADanceAskedForInTheReplyLoopsForItsDurationThenSheIdles()
        {
            // Adds the function executor and the animation queue that the [[animate]] calls go
            // through.
            Host(Scene(GatewayServer.Shared.Url, Avatar + @"
new context ClaraFunctionExecutor
new clara/queue ClaraAnimationQueueController"));
            var clara = Find<ClaraAvatar>();
            var body = clara.GetComponent<ClaraAnimationController>();
            var queue = Find<Melritec.Spaces.Clara.Context.ClaraAnimationQueueController>();
            Engine.Wait(2f);

            // A hip_hop of 15 s plays as the HipHop1 state and suppresses idle animations while it
            // runs.
            Run("Schau mal! [[animate:name=hip_hop,duration=15]]");
            Assert.Equal("HipHop1", State(clara));
            Assert.True(body.SuppressIdleAnimations);
            // The queue reports the dance as playing and as the last animation, started 0 seconds
            // ago.
            Assert.StartsWith("You are currently playing: hip hop (dance, queued) Your last animation was: hip hop (0 seconds ago).", queue.GetAnimationStateContext());
            // Still dancing at 14.9 s, idle again by 15.1 s, with idle suppression lifted.
            Engine.Wait(14.9f);
            Assert.Equal("HipHop1", State(clara));
            Engine.Wait(0.2f);
            Assert.Equal("Idle", State(clara));
            Assert.False(body.SuppressIdleAnimations);
        }

        [Fact]
        public void GesturesPlayOneAfterAnotherWithPausesAndStopEmptiesTheQueue()
        {
            Host(Scene(GatewayServer.Shared.Url, Avatar + @"
new context ClaraFunctionExecutor
new clara/queue ClaraAnimationQueueController"));
            var clara = Find<ClaraAvatar>();
            Engine.Wait(2f);
            var played = new List<string>();
            // Labels each triggered animation with the time in tenths of a second. With the calls
            // run at t = 2 s, the first is Wave0@20.
            clara.GetComponent<ClaraAnimationController>().OnBodyAnimationTriggered += a => played.Add(((ClaraBodyAnimation)a) + "@" + Mathf.RoundToInt(Time.time * 10));

            Run("[[animate:name=wave]][[animation_wait:duration=3]][[animate:name=Nod]][[animate:name=samba]][[animate]][[animate:name=moonwalk]]");
            Engine.Wait(6f);
            Run("[[stop_animation]]");
            Engine.Step();
            // The stop six seconds after the calls, at t = 8 s, shows as Reset@80. The [[animate]]
            // without a name and the unknown moonwalk add nothing to the list and only log
            // warnings.
            Assert.Equal(new[] { "Wave0@20", "Nod@60", "SambaDance@70", "Reset@80" }, played);
            Assert.Equal("Idle", State(clara));
            Assert.Contains("Warning: [ClaraAnimationQueueController] animate: missing 'name' parameter", Logs);
            Assert.Contains("Warning: [ClaraAnimationQueueController] animate: unknown animation 'moonwalk'", Logs);
        }

        [Fact]
        public void LeftAloneSheSometimesPlaysAnIdleAnimationWhichTalkingEnds()
        {
            var clara = Alone(new Vector3(0, 1.6f, 2), new Vector3(0, 1.6f, 0));
            var body = clara.GetComponent<ClaraAnimationController>();
            var played = new List<ClaraBodyAnimation>();
            body.OnBodyAnimationTriggered += a => played.Add((ClaraBodyAnimation)a);
            // Over 61 s alone, exactly one idle animation plays, drawn from these four.
            Engine.Wait(61f);
            Assert.Single(played);
            Assert.Contains(played[0], new[] { ClaraBodyAnimation.LookingFor, ClaraBodyAnimation.DontKnow, ClaraBodyAnimation.Dance0, ClaraBodyAnimation.Dance1 });
            // Talking switches the body to the Talk state and clears the idle animation that was
            // playing.
            body.SetTalking(true);
            Assert.Equal("Talk", State(clara));
            Assert.Null(body.CurrentPlayingAnimation);
        }

        [Fact]
        public void SwitchingToTheHumanoidModelMovesBodyFaceAndBeamAndIsRemembered()
        {
            // Adds a legacy and a humanoid model root, each with a hand, face renderers for the
            // humanoid, and a beam. Every model-specific part is wired into the switcher, with the
            // legacy eyes and mouth being the base avatar's.
            Host(Scene(GatewayServer.Shared.Url, AvatarWith(@"
new clara/legacy Animator
new clara/legacy/hand
new clara/humanoid Animator AimIK
new clara/humanoid/hand
new clara/humanoid/eyes MeshRenderer
new clara/humanoid/mouth MeshRenderer
new clara/beam
set clara/humanoid/eyes.MeshRenderer.sharedMaterial faceMat
set clara/humanoid/mouth.MeshRenderer.sharedMaterial faceMat
new clara ClaraModelSwitcher
set clara.ClaraModelSwitcher.legacyModelRoot clara/legacy
set clara.ClaraModelSwitcher.humanoidModelRoot clara/humanoid
set clara.ClaraModelSwitcher.legacyAnimator clara/legacy
set clara.ClaraModelSwitcher.humanoidAnimator clara/humanoid
set clara.ClaraModelSwitcher.humanoidAimIK clara/humanoid
set clara.ClaraModelSwitcher.legacyBeamOrigin clara/legacy/hand
set clara.ClaraModelSwitcher.humanoidBeamOrigin clara/humanoid/hand
set clara.ClaraModelSwitcher.legacyEyesRenderer clara/eyes
set clara.ClaraModelSwitcher.legacyMouthRenderer clara/mouth
set clara.ClaraModelSwitcher.humanoidEyesRenderer clara/humanoid/eyes
set clara.ClaraModelSwitcher.humanoidMouthRenderer clara/humanoid/mouth")));
            var switcher = Find<ClaraModelSwitcher>();
            var beam = GameObject.Find("beam").transform;
            // The registered beam starts under the legacy model's hand, so its grandparent is
            // "legacy".
            switcher.RegisterBeam(beam);
            var changes = new List<ClaraModelType>();
            switcher.OnModelChanged += changes.Add;
            Assert.Equal("legacy", beam.parent.parent.name);

            // Setting the same model twice raises OnModelChanged once.
            switcher.SetModel(ClaraModelType.Humanoid);
            switcher.SetModel(ClaraModelType.Humanoid);
            Assert.Equal(new[] { ClaraModelType.Humanoid }, changes);
            // GameObject.Find skips inactive objects, so this passes when the legacy root is
            // inactive or missing.
            Assert.False(GameObject.Find("legacy") != null && GameObject.Find("legacy").activeSelf);
            // The choice is saved as 1 in player prefs, which is how it is remembered.
            Assert.Equal(1, PlayerPrefs.GetInt("Clara_ModelType"));
            // The beam is moved under the humanoid hand.
            Assert.Equal("humanoid", beam.parent.parent.name);
            Assert.Equal(ClaraModelType.Humanoid, Find<ClaraAvatar>().CurrentModel);
            var humanoidEyes = GameObject.Find("humanoid").transform.Find("eyes").GetComponent<Renderer>().material;
            // The humanoid eyes start on the last frame of the eight-frame sheet.
            Assert.Equal(new Vector4(0.125f, 1, 0.875f, 0), humanoidEyes.GetVector("_MainTex_ST"));
            clara_PlaysOnTheHumanoidAnimator(switcher);

            var aim = GameObject.Find("humanoid").GetComponent<AimIK>();
            // Pointing ramps the aim IK weight: between 0.6 and 0.75 after 0.1 s, full after 0.2
            // s. 0.3 s after pointing stops, the IK component is disabled.
            switcher.OnPointingStarted(beam);
            Engine.Wait(0.1f);
            Assert.InRange(aim.solver.IKPositionWeight, 0.6f, 0.75f);
            Engine.Wait(0.1f);
            Assert.Equal(1f, aim.solver.IKPositionWeight);
            switcher.OnPointingStopped();
            Engine.Wait(0.3f);
            Assert.False(aim.enabled);
        }

        static void clara_PlaysOnTheHumanoidAnimator(ClaraModelSwitcher switcher)
        {
            // After the switch, a greeting must play as Wave0 on the humanoid's animator.
            switcher.GetComponent<ClaraAnimationController>().PlayGreeting();
            Assert.Equal("Wave0", GameObject.Find("humanoid").GetComponent<Animator>().CurrentStateName());
        }

        [Fact]
        public void SheDisappearsAMinuteAfterTheChatClosedAndWavesWhenShowingAgain()
        {
            Host(Scene(GatewayServer.Shared.Url, Avatar));
            var chat = Find<ClaraChatUI>();
            var visibility = Find<ClaraVisibilityController>();
            // After the chat closes she is still visible at 55 s and hidden by 61 s. Her object is
            // deactivated 0.2 s later.
            chat.OpenChat();
            chat.CloseChat();
            Engine.Wait(55f);
            Assert.True(visibility.IsVisible);
            Engine.Wait(6f);
            Assert.False(visibility.IsVisible);
            Engine.Wait(0.2f);
            Assert.False(visibility.gameObject.activeSelf);

            Engine.Wait(30f);
            // Reopening the chat 30 s later reactivates her, and within 5.1 s she plays the Hello
            // state.
            chat.OpenChat();
            Assert.True(visibility.gameObject.activeSelf);
            Engine.Wait(5.1f);
            Assert.Equal("Hello", State(Find<ClaraAvatar>()));
        }

        [Fact]
        public void GuestsMenusAndAPinnedAvatarLeftBehindHideHer()
        {
            Host(Scene(GatewayServer.Shared.Url, Avatar));
            var chat = Find<ClaraChatUI>();
            var visibility = Find<ClaraVisibilityController>();
            // Menu opens are counted: two opens need two closes before she shows again.
            visibility.NotifyMenuOpened();
            visibility.NotifyMenuOpened();
            visibility.NotifyMenuClosed();
            Assert.False(visibility.IsVisible);
            visibility.NotifyMenuClosed();
            Assert.True(visibility.IsVisible);

            // Pinned with the head at z -9, she is 11 m from the player, which hides her and saves
            // the avatar as disabled. Opening the chat then does not bring her back.
            Find<ClaraFollowBehavior>().IsPinned = true;
            Head.position = new Vector3(0, 1.6f, -9); // 11 m from her
            Engine.Step();
            Assert.False(visibility.IsVisible);
            Assert.Equal(0, PlayerPrefs.GetInt("Clara_AvatarEnabled"));
            chat.OpenChat();
            Assert.False(visibility.IsVisible);

            ((Melritec.Spaces.ClaraContext.IClaraAvatarVisibility)visibility).SetAvatarEnabled(true);
            // Enabling through the visibility interface shows her again.
            Assert.True(visibility.IsVisible);
            chat.CloseChat();
            // The guest check is replaced to report a guest. After she is hidden, opening the chat
            // keeps her hidden.
            ClaraGuestGate.IsLocalUserGuest = () => true;
            visibility.Hide();
            Engine.Step(10);
            chat.OpenChat();
            Assert.False(visibility.IsVisible);
        }
    
        [Fact]
        public void GrabbedSheStopsFollowingAndStaysWhereSheWasDropped()
        {
            // A mouse player stands at (0,1.6,-3). She gets grab parts and a 1.2 m
            // CharacterController, and a drop spot sits at (1.5,1.6,2). The script ends with the
            // mouse held down on her.
            Host(Scene(GatewayServer.Shared.Url, AvatarWith(@"
" + MousePlayer("0,1.6,-3") + @"
new clara ClaraGrabHandler Grabbable BoxCollider Rigidbody CharacterController
set clara.layer 8
set clara.Rigidbody.isKinematic true
set clara.CharacterController.height 1.2
set clara.Grabbable.connectedRigidbody clara
set clara.Grabbable.rbToApplyForceOn clara
new spot BoxCollider
set spot.Transform.localPosition 1.5,1.6,2") + @"
wait 2
click clara down"));
            var clara = Find<ClaraAvatar>();
            // While she is held, her CharacterController is removed. After the release it is back
            // with the same 1.2 m height.
            Assert.Null(clara.GetComponent<CharacterController>());
            Host("click spot up");
            Vector3 dropped = clara.transform.position;
            Assert.Equal(1.2f, clara.GetComponent<CharacterController>().height);
            Head.position = new Vector3(0, 1.6f, -3f); // 4.3 m away: she would follow, but rests for 3 s after the release
            Engine.Wait(2.5f);
            Assert.Equal(dropped, clara.transform.position);
            // At 3 m away she stays within 0.15 m of the drop spot, because the spot became her
            // new anchor.
            Head.position = new Vector3(0, 1.6f, -1.5f);
            Engine.Wait(2f);
            Assert.InRange(Flat(clara.transform.position, dropped), 0f, 0.15f); // the drop spot is her new anchor

            var follow = clara.GetComponent<ClaraFollowBehavior>();
            // A release with a rest of 0 lets her follow at once, so the head moving to z -4 pulls
            // her more than 1 m from the drop spot.
            follow.PauseForGrab();
            follow.ResumeAfterGrab(0f); // released with no rest: she follows again at once
            Head.position = new Vector3(0, 1.6f, -4f);
            Engine.Wait(2f);
            Assert.True(Flat(clara.transform.position, dropped) > 1f);
        }
    
        /// <summary>The texts of the avatar's speech bubbles, oldest first.</summary>
        static List<string> WorldBubbles() => Find<ClaraWorldUI>().GetComponentsInChildren<ClaraWorldMessageBubble>()
            .Select(b => b.GetComponentInChildren<TMPro.TMP_InputField>().text.Trim()).ToList();

        /// <summary>
        /// The bubble prefab and the world UI that clones it under her for each message.
        /// </summary>
        internal const string WorldUI = @"
new prefabs/worldBubble ClaraWorldMessageBubble
new clara/ui ClaraWorldUI
set clara/ui.ClaraWorldUI.messageBubblePrefab prefabs/worldBubble";

        [Fact]
        public void TheConversationShowsInSpeechBubblesOverHerHead()
        {
            // Sends "Hallo", waits 3 s, and prints the first two bubbles: the user's message and
            // the reply that echoes it.
            string output = Host(Scene(GatewayServer.Shared.Url, AvatarWith(WorldUI)) + @"
type chat/messageInputField Hallo
key Return
wait 3
print clara/ui/messageContainer/#0/messageInput.TMP_InputField.text
print clara/ui/messageContainer/#0/backgroundImage.Image.color
print clara/ui/messageContainer/#1/messageInput.TMP_InputField.text");

            Assert.Contains("#0/messageInput.TMP_InputField.text = Hallo", output);
            // The user's bubble has this blue background.
            Assert.Contains("#0/backgroundImage.Image.color = RGBA(0.200, 0.400, 0.800, 0.900)", output);
            Assert.Contains("#1/messageInput.TMP_InputField.text = Du hast „Hallo“ gesagt.", output);
        }

        [Fact]
        public void TwoBubblesAtMostLongTextsCutAndTheSpinnerFollowsTheTurn()
        {
            Host(Scene(GatewayServer.Shared.Url, AvatarWith(WorldUI + "\nnew clara/ui/spinner ClaraThinkingIndicator")));
            var chat = Find<ClaraChatManager>();
            var spinner = Find<ClaraThinkingIndicator>();
            var states = new List<ClaraThinkingIndicator.ThinkingState>();
            // 250 characters, more than the 200 a bubble keeps.
            string text = new string('x', 250);
            chat.SubmitMessage(text);
            // Records each change of the spinner's state and stops once it is back at Idle after
            // at least one other state.
            StepUntil(() =>
            {
                if (states.LastOrDefault() != spinner.CurrentState) states.Add(spinner.CurrentState);
                return states.Count > 1 && spinner.CurrentState == ClaraThinkingIndicator.ThinkingState.Idle;
            });
            Engine.Wait(1f); // the evicted bubble fades out
            // Both bubbles keep the first 200 characters plus "...". For the reply, the cut is
            // taken from the text that starts with the "Du hast „" prefix.
            Assert.Equal(new[] { text.Substring(0, 200) + "...", ("Du hast „" + text).Substring(0, 200) + "..." }, WorldBubbles());
            // One turn moves the spinner through Thinking, Responding and back to Idle.
            Assert.Equal(new[] { ClaraThinkingIndicator.ThinkingState.Thinking, ClaraThinkingIndicator.ThinkingState.Responding, ClaraThinkingIndicator.ThinkingState.Idle }, states);
            chat.SubmitMessage("Und?");
            Assert.True(StepUntil(() => !chat.IsConversationActive));
            Engine.Wait(1f);
            // Only two bubbles remain, so the oldest is evicted as new ones come in.
            Assert.Equal(new[] { "Einen Moment, ich denke nach.", "Du hast „Und?“ gesagt." }, WorldBubbles()); // "Und?" made way
        }
    }
}
