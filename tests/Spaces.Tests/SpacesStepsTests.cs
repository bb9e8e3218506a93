/*
 * Tests tutorial steps in Unity scenes built in code: StepWith creates a Step and its checker
 * between BeginLoad and EndLoad, so reflection-set fields are in place before the components run.
 * The engine is then stepped or waited on to check when each step deactivates and hands over to
 * its next one. Further tests cover the tutorial player's clip and text and the step events, the
 * info popup, the delayed player join and leave events, local player detection, body following and
 * a material driven by a BoolVar.
 */
using System.Collections.Generic;
using Fusion;
using Melritec.Spaces;
using Spaces.Common;
using Spaces.Steps;
using Spaces.Steps.Checker;
using Spaces.Steps.Utils;
using Spaces.SyncVars;
using Spaces.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 017: tutorial steps and their checkers and reactions, the player registry, body follow, material toggle.</summary>
    public class SpacesStepsTests : SpacesTest
    {
        /// <summary>A step with a checker T on a child (fields set before they wake).</summary>
        static Step StepWith<T>(string name, (string, object)[] step, params (string, object)[] checker) where T : StepCheckerBase
        {
            Engine.BeginLoad();
            var s = new GameObject(name).AddComponent<Step>();
            foreach (var (f, v) in step) Set(s, f, v);
            var c = new GameObject(name + "/check").AddComponent<T>();
            // The checker is parented under its step.
            c.transform.SetParent(s.transform);
            foreach (var (f, v) in checker) Set(c, f, v);
            Engine.EndLoad();
            return s;
        }

        [Fact] // the first step waits for its variable, then hands over to the next, which waits its time
        public void StepCompletesWhenItsCheckerIsDoneAndActivatesTheNext()
        {
            var plugged = Asset<BoolVar>("plugged");
            var wait = StepWith<WaitChecker>("wait", new (string, object)[0], ("duration", 1f));
            // This step starts active and hands over to the wait step once its checker sees the
            // variable set to true.
            var first = StepWith<BoolVarChecker>("plug", new (string, object)[] { ("activateOnStart", true), ("nextStep", wait) }, ("variable", plugged));
            Engine.Step(3);
            Assert.True(first.IsActive);

            plugged.ChangeValue(true);
            // A single step after the change is enough for the handover.
            Engine.Step(1);
            Assert.False(first.IsActive);
            Assert.True(wait.IsActive);
            Engine.Wait(0.9f);
            Assert.True(wait.IsActive);
            Engine.Wait(0.15f);
            // 0.9 s plus 0.15 s is 1.05 s, just past the 1 s duration.
            Assert.False(wait.IsActive);
        }

        [Fact] // both bounds belong to the range, not to the outside
        public void IntCheckerBoundsCountForInsideAndOutside()
        {
            var n = Asset<IntVar>("n");
            // The condition enum is a non-public nested type, so it is found by reflection and
            // parsed by name.
            IntVarChecker Check(string type) => StepWith<IntVarChecker>(type, new (string, object)[0], ("variable", n),
                ("conditionType", System.Enum.Parse(typeof(IntVarChecker).GetNestedType("IntConditionTypes", System.Reflection.BindingFlags.NonPublic), type)))
                .GetComponentInChildren<IntVarChecker>();
            var inside = Check("InBetween");
            var outside = Check("OutsideOf");
            n.ChangeValue(1);
            // Per these checkers, 1 lies in the range and 2 lies outside it.
            Assert.True(inside.IsDone() && !outside.IsDone());
            n.ChangeValue(2);
            Assert.False(inside.IsDone());
            Assert.True(outside.IsDone());
        }

        [Fact] // a float condition must hold for longer than the delay; a false reading starts the wait again
        public void FloatCheckerWaitsForTheConditionToHold()
        {
            var level = Asset<FloatVar>("level");
            // A required value of 3 with a checkDelay of 0.5 s.
            var step = StepWith<FloatVarChecker>("fill", new (string, object)[] { ("activateOnStart", true) }, ("variable", level), ("requiredValue", 3f), ("checkDelay", 0.5f));
            Engine.Step(1);
            level.ChangeValue(3f);
            Engine.Wait(0.3f);
            // The false reading after 0.3 s restarts the delay.
            level.ChangeValue(2f);
            Engine.Step(1);
            level.ChangeValue(3f);
            Engine.Wait(0.46f);
            // After the restart, 0.46 s of holding is not yet enough; after 0.56 s the step is
            // done.
            Assert.True(step.IsActive);
            Engine.Wait(0.1f);
            Assert.False(step.IsActive);
        }

        [Fact] // waiting for the tutorial clip, or the fallback time without one
        public void AudioCheckerWaitsForTheClipOrTheFallback()
        {
            var clip = AudioClip.Create("talk", 25, 1, 10, false); // 2.5 s
            var withClip = StepWith<WaitForAudioChecker>("talk", new (string, object)[] { ("tutorialAudioClip", clip) });
            var silent = StepWith<WaitForAudioChecker>("silent", new (string, object)[0]);
            Engine.Wait(10); // time before the activation does not count
            // Both steps are activated at the same time.
            withClip.Activate();
            silent.Activate();
            Engine.Wait(2.45f);
            Assert.True(withClip.IsActive);
            Engine.Wait(0.1f);
            // The clip lasts 2.5 s, so the step is active at 2.45 s and done by 2.55 s.
            Assert.False(withClip.IsActive);
            Engine.Wait(4.4f);
            Assert.True(silent.IsActive);
            Engine.Wait(0.1f);
            // The silent step is active at 6.95 s and done by 7.05 s after activation: its
            // fallback time lies between those two points.
            Assert.False(silent.IsActive);
        }

        /// <summary>The scene's info popup.</summary>
        static InfoPopup Popup() => Make<InfoPopup>("info", ("root", new GameObject("popupRoot")), ("lable", new GameObject("label").AddComponent<TextMeshPro>()),
            ("backgroundRenderer", new GameObject("background").AddComponent<SpriteRenderer>()));

        [Fact] // on activation the clip plays on the parent's source (stopping the one before), the text is shown and shared; events fire
        public void ActivationPlaysTheTutorialShowsItsTextAndFiresTheEvents()
        {
            var popup = Popup();
            var text = Asset<StringVar>("tutorial");
            var clip = AudioClip.Create("grab", 20, 1, 10, false);
            var step = StepWith<WaitChecker>("grab", new (string, object)[] { ("tutorialAudioClip", clip), ("tutorialText", "Grab the cable"), ("tutorialTextShowDuration", 4f) });
            Engine.BeginLoad();
            var speaker = new GameObject("speaker").AddComponent<AudioSource>();
            var player = new GameObject("player").AddComponent<StepTutorialPlayer>();
            // The tutorial player is a child of the speaker, whose AudioSource plays the clip.
            player.transform.SetParent(speaker.transform);
            Set(player, "step", step);
            Set(player, "tutorialTextVar", text);
            var events = player.gameObject.AddComponent<StepUnityEvents>();
            Set(events, "step", step);
            var seen = new List<string>();
            Get<UnityEvent>(events, "onStepActivated").AddListener(() => seen.Add("on"));
            Get<UnityEvent>(events, "onStepDeactivated").AddListener(() => seen.Add("off"));
            Engine.EndLoad();
            speaker.clip = AudioClip.Create("music", 1000, 1, 10, false);
            // A long clip is already playing on the source before the step starts.
            speaker.Play();
            Engine.Step(1);

            step.Activate();
            Engine.Step(1);
            Assert.Same(clip, speaker.LastOneShot);
            Assert.True(speaker.isPlaying);
            // A stopped source reports no time position.
            Assert.False(speaker.time > 0); // the music was stopped
            Assert.Equal("Grab the cable", Get<TMP_Text>(popup, "lable").text);
            Assert.True(Get<GameObject>(popup, "root").activeSelf);
            Assert.Equal("Grab the cable", text.Value);
            // 4.1 s is past the 4 s display time.
            Engine.Wait(4.1f);
            Assert.False(Get<GameObject>(popup, "root").activeSelf);

            step.Deactivate();
            Assert.Equal(new[] { "on", "off" }, seen);
            // The log joins the step name and the event name with no space between them.
            Assert.Contains("<color=blue>Step grabOnStepDeactivated Event fired!</color>", Logs);
        }

        [Fact] // a step without text leaves the popup and the variable as they are; the standalone player plays when told
        public void StepWithoutTextLeavesPopupAndVariableAndStandalonePlaysOnCall()
        {
            var popup = Popup();
            // The variable starts as "before", so any overwrite would show.
            var text = Asset<StringVar>("tutorial", ("defaultValue", "before"));
            var silent = StepWith<WaitChecker>("silent", new (string, object)[0]);
            var standalone = Make<StepTutorialPlayerStandalone>("standalone", ("tutorialTextVar", text));
            Engine.Step(1);
            // Playing a step that has no text changes neither the variable nor the popup.
            standalone.Play(silent);
            Assert.Equal("before", text.Value);
            Assert.False(Get<GameObject>(popup, "root").activeSelf);

            // The helper shows its own text when its step is activated.
            var helper = Make<StepInfoPopupHelper>("helper", ("step", silent), ("text", "Well done"));
            silent.Activate();
            Engine.Step(1);
            Assert.Equal("Well done", Get<TMP_Text>(popup, "lable").text);
        }

        [Fact] // leave and join events reach their listeners after their delays, at once without an instance
        public void PlayerEventsAreDelayedByTheInstanceAndImmediateWithoutIt()
        {
            var player = Make<SpacesPlayer>("player");
            var seen = new List<string>();
            // The listeners are added to static events.
            GlobalEvents.OnPlayerLeft += p => seen.Add("left " + p.name);
            GlobalEvents.OnAnyPlayerLeft += () => seen.Add("any left");
            GlobalEvents.OnPlayerJoined += p => seen.Add("joined " + p.name);

            GlobalEvents.SendPlayerJoinedEvent(player);
            Assert.Equal(new[] { "joined player" }, seen);
            // With no GlobalEvents object in the scene, the join event is sent at once, with a
            // warning.
            Assert.Contains("Warning: Could not delay event propagation, missing instance!", Logs);

            seen.Clear();
            Make<GlobalEvents>("events");
            GlobalEvents.SendPlayerLeftEvent(player);
            Engine.Wait(0.09f);
            Assert.Empty(seen);
            Engine.Wait(0.03f);
            // OnPlayerLeft arrives between 0.09 s and 0.12 s after the send.
            Assert.Equal(new[] { "left player" }, seen);
            Engine.Wait(0.1f);
            // OnAnyPlayerLeft follows later, between 0.12 s and 0.22 s after the send.
            Assert.Equal(new[] { "left player", "any left" }, seen);
        }

        [Fact] // the local player is the one with input authority
        public void LocalPlayerIsTheOneWithInputAuthority()
        {
            // No player exists yet, so LocalPlayer is null.
            Assert.Null(SpacesPlayer.LocalPlayer);
            Engine.BeginLoad();
            var remote = new GameObject("remote");
            remote.AddComponent<SpacesPlayer>();
            remote.AddComponent<NetworkObject>();
            var local = new GameObject("local");
            local.AddComponent<SpacesPlayer>();
            local.AddComponent<NetworkObject>();
            Engine.EndLoad();
            Session();
            // Taking the remote player's input authority away leaves only the local player with
            // it.
            Set(remote.GetComponent<NetworkObject>(), "inputAuthority", PlayerRef.None);
            Engine.Step(1);
            Assert.Same(local.GetComponent<SpacesPlayer>(), SpacesPlayer.LocalPlayer);
        }

        [Fact] // the body hangs below the neck and turns only with the head's yaw
        public void BodyFollowsTheHeadAndKeepsUpright()
        {
            var head = new GameObject("head").transform;
            head.position = new Vector3(0, 1.7f, 0);
            var body = Make<BodyMovement>("body", ("headAnchor", head));
            Engine.Step(1);
            // The head is 1.7 m up, so the body sits 0.55 m below it and 0.1 m behind it.
            Assert.True(new Vector3(0, 1.15f, -0.1f) == body.transform.position);

            // A pitch of 30° together with a yaw of 90°.
            head.rotation = Quaternion.Euler(30, 90, 0);
            Engine.Step(1);
            Assert.Equal(90f, body.transform.eulerAngles.y, 3);
            // The pitch is dropped, so the body stays upright.
            Assert.Equal(0f, body.transform.eulerAngles.x, 3);
        }

        [Fact]
        public void MaterialFollowsTheBoolVar()
        {
            var on = new Material(Shader.Find("Standard")) { name = "on" };
            var off = new Material(Shader.Find("Standard")) { name = "off" };
            var status = Asset<BoolVar>("status", ("defaultValue", true));
            var lamp = new GameObject("lamp").AddComponent<MeshRenderer>();
            Make<MaterialToggle>("toggle", ("status", status), ("onMaterial", on), ("offMaterial", off), ("targetRenderer", lamp));
            // StartsWith, because Unity names the per-renderer material instance with an added
            // suffix; the toggle sets the on material as soon as it is made.
            Assert.StartsWith("on", lamp.material.name);
            status.ChangeValue(false);
            Assert.StartsWith("off", lamp.material.name);
        }
    }
}
