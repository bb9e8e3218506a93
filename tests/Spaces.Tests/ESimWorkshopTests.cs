/*
 * Most facts build their scene objects through Make, Built, Body, Button and the base helpers
 * between Engine.BeginLoad and Engine.EndLoad, then advance time with Engine.Step or Engine.Wait
 * and check private fields read through Get, the collected Logs and the events a PlayMakerFSM
 * received. The base constructor resets the static screw list, selected chapter and scene-loaded
 * flag before each fact, and the settings fact clears PlayerPrefs itself, so facts do not depend
 * on each other's order. The chapter fact also feeds line-based scripts to Host. Machine bundles
 * the workstation parts so one fact can drive switch, buttons, cover and belt in sequence.
 */
using System.Collections.Generic;
using System.Linq;
using ESim;
using Pritatec;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 006: the workshop around the circuits (scene set-up, machines, star–delta task, instruments, settings, camera, UI, chapters, expiry, hints, helpers).</summary>
    public class ESimWorkshopTests : ESimTest
    {
        [Fact]
        public void SpacesSceneIsSetUpForDesktopAndReloadsOnce()
        {
            // The terminal exists before either port helper; the assertion after the first step
            // shows which helper it ends up holding.
            var point = Terminal("X", Vector3.zero);
            var (remove, hide) = (new GameObject("standalone only"), new GameObject("prefab part"));
            // The rig Port makes stays inactive here, so the helpers that read it see desktop
            // mode.
            var port = Port(spacesScene: true);
            Engine.BeginLoad(); // what the helper removes and hides is set in the scene
            var helper = new GameObject("spaces").AddComponent<SpacesPortHelper>();
            // Each array holds a null entry beside the real object, so the helper has to pass over
            // missing entries while it removes and hides the others.
            Set(helper, "_removeGOs", new[] { remove, null });
            Set(helper, "_deactivateGOs", new[] { hide, null });
            Set(helper, "_isSpacesScene", true);
            Engine.EndLoad();
            var modes = new List<string>();
            var setup = Built<SetupDesktopOrXRMode>("mode", ("_spacesPortHelper", port));
            Engine.Step(1);
            // The terminal ends up holding the helper set up in the scene, not the one returned by
            // Port.
            Assert.Same(helper, point.SpacesPortHelper);
            Assert.True(remove == null && !hide.activeSelf);

            Get<UnityEvent>(setup, "_DesktopMode").AddListener(() => modes.Add("desktop"));
            Get<UnityEvent>(setup, "_XRMode").AddListener(() => modes.Add("xr"));
            // Awake already ran inside Built before any listener was attached, so it is sent
            // again; with the rig inactive only the desktop event fires.
            setup.SendMessage("Awake");
            Assert.Equal(new[] { "desktop" }, modes);

            // A second SceneLoadManager is made to show that after one step the copy is destroyed
            // and the static instance stays the first one.
            var loader = Make<SceneLoadManager>("loader");
            var copy = Make<SceneLoadManager>("loader copy");
            Engine.Step(1);
            Assert.True(copy == null && SceneLoadManager.instance == loader);
            var reload = Make<ReloadScene>("reload", ("_spacesPortHelper", port));
            var first = SceneManager.GetActiveScene();
            // Reloading swaps the active scene for a new instance with the same name.
            reload.reloadScene();
            reload.reloadScene(); // already reloading
            Engine.Step(5);
            Assert.NotEqual(first, SceneManager.GetActiveScene());
            Assert.Equal(first.name, SceneManager.GetActiveScene().name);
                        // Exactly one log line about the active scene proves the second
                        // reloadScene call did not start another load.
                        Assert.Single(Logs, l => l.StartsWith("Active Scene "));
            // The loaded-before flag, cleared by the base constructor, is set once the reload has
            // run.
            Assert.True(loader.SceneLoadBefore());
            // With activate false, the object stays inactive after the reload rather than being
            // switched on.
            var shown = Make<EnableOnReload>("shown after a reload", ("activate", false));
            SceneManager.CreateScene("lobby");
            // The mover is made before any object named late exists, so it only succeeds on a
            // later search.
            Make<MoveGameobjectToScene>("mover", ("_spacesPortHelper", port), ("_gameobjectName", "late"), ("_sceneName", "lobby"));
            Engine.Step(1);
            Assert.False(shown.gameObject.activeSelf);
            // Made after the mover has already searched once; the 2.1 s wait passes one more 2 s
            // search, which moves it into lobby.
            var late = new GameObject("late");
            Engine.Wait(2.1f); // looked for every 2 s
            Assert.Equal("lobby", late.scene.name);
        }

        [Fact]
        public void MachineRunsOnlyWithPowerStartAndClosedCover()
        {
            var m = new Machine();
            Engine.Step(1);
            // With the switch still Off, pressing start only logs the press: no power message, and
            // the belt stays still.
            m.start.OnButtonPressed.Invoke();
            Assert.Equal(new[] { "Start button pressed" }, Logs.Where(l => l.Contains("pressed") || l.Contains("Power")));
            Assert.False(m.belt.isAnimating);
            // Step 1 is the On step at 90 degrees; after the earlier start press this alone sets
            // the switch flag, belt and engine sound going.
            m.rotary.SetToStep(1);
            Assert.True(m.belt.isAnimating && m.power.powerSwitchIsOn && m.engine.isPlaying);
            Engine.Step(10); // 0.2 s at 60 rpm; the small pulley turns 1/0.8 as fast
            // Worked example: 60 rpm is 360 degrees per second, so 0.2 s gives 72 degrees on the
            // big pulley and 72 / 0.8 = 90 on the small one.
            Assert.Equal((72f, 90f), (m.Angle("bigPulley"), m.Angle("smallPulley")));

            // Opening the cover stops belt and sound and hides the display; closing it shows the
            // display again but does not restart the belt.
            m.power.ToggleOpenCover();
            Assert.False(m.belt.isAnimating || m.engine.isPlaying || Get<GameObject>(m.power, "displayText").activeSelf);
            m.power.ToggleOpenCover();
            Assert.True(Get<GameObject>(m.power, "displayText").activeSelf);
            Assert.False(m.belt.isAnimating); // start again to run

            m.power.gameObject.SetActive(false); // mended: the switch and buttons reached it only until it was first disabled
            m.power.gameObject.SetActive(true);
            m.start.OnButtonPressed.Invoke();
            Assert.True(m.belt.isAnimating);
            // Stop halts the belt and also clears startPressed, so a later power change does not
            // restart it on its own.
            m.stop.OnButtonPressed.Invoke();
            Assert.False(m.belt.isAnimating || m.power.startPressed);
        }

        [Fact]
        public void StarDeltaStarterEngagesAfterTheTimeRelay()
        {
            // Three switch devices supply the starter, and turning off the conductors of any one
            // of them removes its supply.
            var supply = new[] { "distribution", "f2", "f3" }.Select(n => Make<SwitchDevice>(n)).ToArray();
            var (on, off) = (Button("on"), Button("off"));
            var fsm = Make<PlayMakerFSM>("task");
            // Built binds the lamp's empty engine fields, such as its renderer, materials and
            // audio source, which the asserts then read.
            var lamp = Built<SignalLampController>("lamp", ("distribution", supply[0]), ("f2", supply[1]), ("f3", supply[2]), ("onButton", on), ("offButton", off), ("playMakerFSM", fsm));
            var lampRenderer = Get<MeshRenderer>(lamp, "onLampRndr");
            Engine.Step(1);
            on.OnButtonPressed.Invoke();
            // The relay time lies between the two waits: at 4.9 s the lamp is still not lit, and
            // at 4.9 + 0.2 = 5.1 s it shows the emissive material.
            Engine.Wait(4.9f);
            Assert.NotSame(Get<Material>(lamp, "onLampEmissive"), lampRenderer.sharedMaterial);
            Assert.True(Get<AudioSource>(lamp, "subdistributionAudioSource").loop); // the relay ticks
            Engine.Wait(0.2f);
            Assert.Same(Get<Material>(lamp, "onLampEmissive"), lampRenderer.sharedMaterial);
            on.OnButtonPressed.Invoke(); // engaged already
            off.OnButtonPressed.Invoke();
            Assert.Same(Get<Material>(lamp, "lampDefault"), lampRenderer.sharedMaterial);

            on.OnButtonPressed.Invoke();
            // Pressing off 2 s after on, before the relay engages, is the run logged as in time.
            Engine.Wait(2f);
            off.OnButtonPressed.Invoke();
            // Switching f2's conductors off cuts the supply, so the next on press leaves the lamp
            // and relay alone.
            supply[1].SwitchAllConductors(false);
            on.OnButtonPressed.Invoke(); // no supply: nothing starts
            Engine.Wait(6f);
            lamp.enabled = false; // mended: after a disable the buttons no longer reached it
            lamp.enabled = true;
            supply[1].SwitchAllConductors(true);
            on.OnButtonPressed.Invoke();
            Engine.Wait(5.1f);
            // The first entry comes from the first run's engagement, the second from pressing off
            // after it, the third from the off at 2 s, and the last from the 5.1 s run.
            Assert.Equal(new[] { "Dreieck engaged", "Pressed off too late", "Pressed off in time", "Pressed off too late", "Dreieck engaged" }, fsm.Fsm.ReceivedEvents);
        }

        [Fact]
        public void MeasuringInstrumentsShowWhatTheirPartsDo()
        {
            // Limits 0 to 360 give the dial the range that the indicator reading is taken from.
            var dial = Body<Rotatable>("dial", ("useLimits", true), ("lowerLimit", 0f), ("upperLimit", 360f));
            var indicator = Built<DigimaticIndicator>("indicator", ("rotatable", dial));
            var chain = Body<KinematicPullable>("chain", ("maxDistance", 0.3f));
            var sag = Built<KettendurchhangDisplay>("sag", ("pullable", chain));
            var (press, upper, ring) = (Body<KinematicPullable>("press"), Body<KinematicPullable>("upper"), Body<KinematicPullable>("ring"));
            var tension = Make<BeltTensionMeasurementTool>("tension", ("pressObject", press), ("upperPressable", upper), ("smallORing", ring));
            var ruler = Built<WriteDistanceToText>("ruler", ("pullable", chain));
            var bubble = Built<LibelleBubbleColor>("bubble");
            var arrows = Built<HaarlinealArrows>("arrows");
            var bearing = Make<Kettenantriebe_StehlagerDisplacement>("bearing", ("stehlagerPullable", chain));
            Engine.Step(1);
            // A 90 degree turn within the 0 to 360 range is expected to read 25.00; the chain
            // pulled to half of its 0.3 maximum reads 15.0 cm on the ruler and 6.0 mm of sag.
            dial.SetTotalturnangle(90);
            chain.distance = 0.15f;
            // Pressing 0.08 is expected to lift the upper pressable to 0.02 and record 0.02 as the
            // small ring's high point.
            press.distance = 0.08f;
            Engine.Step(2);
            Assert.Equal("25.00", indicator.textMesh.text);
            Assert.Equal("6.0 mm", Get<TextMeshProUGUI>(sag, "textMesh").text);
            Assert.Equal("15.0 cm", ruler.textMesh.text);
            Assert.Equal(0.02f, upper.distance, 4);
            Assert.Equal(0.02f, tension.smallRingHighPoint, 4);
            press.distance = 0f; // the ring stays at the highest point
            Engine.Step(1);
            Assert.Equal(0.02f, ring.distance, 4);
            // At half of its maximum the chain does not count as pulled; set to the 0.3 maximum it
            // does.
            Assert.False(bearing.CheckIfPulledAndReleased());
            chain.distance = 0.3f;
            Assert.True(bearing.CheckIfPulledAndReleased());

            // 14 lies in the green range and 16.5 does not, so the bubble falls back to its
            // default material.
            bubble.SetBubbleColor(14f);
            Assert.Same(Get<Material>(bubble, "greenBubbleMaterial"), Get<Renderer>(bubble, "meshRenderer").sharedMaterial);
            bubble.SetBubbleColor(16.5f);
            Assert.Same(Get<Material>(bubble, "defaultMaterial"), Get<Renderer>(bubble, "meshRenderer").sharedMaterial);
            // A value of 10 shows only the first arrow and 20 only the second, so exactly one
            // arrow is visible after each update.
            arrows.UpdateArrowState(10f);
            Assert.True(Get<GameObject>(arrows, "arrow1").activeSelf && !Get<GameObject>(arrows, "arrow2").activeSelf);
            arrows.UpdateArrowState(20f);
            Assert.True(!Get<GameObject>(arrows, "arrow1").activeSelf && Get<GameObject>(arrows, "arrow2").activeSelf);
        }

        [Fact]
        public void SettingsAreSavedClampedAndAppliedToMixerRendererAndFlight()
        {
            // Clearing the saved preferences makes the manager take its first-run path, which
            // writes the NewSettingsSaved key and the defaults.
            PlayerPrefs.DeleteAll();
            Engine.BeginLoad();
            var rig = new GameObject("rig");
            // The flight controller sits two levels under the rig, and Bind fills its engine
            // fields as a scene would.
            var flight = Child(Child(rig.transform, "body").transform, "camera").AddComponent<Melritec.Spaces.PlayerMovement.DesktopFlightController>();
            Bind(flight);
            Engine.EndLoad();
            var settings = Built<SettingsManager>("settings", ("flightCameraController", flight));
            // Each agent is built with the option it changes and the step that ChangeValue adds.
            SettingsAgent Agent(SettingsAgent.SettingsOption option, float change) =>
                Built<SettingsAgent>(option.ToString(), ("settingsOption", option), ("valueChange", change));
            var (master, scale, braking) = (Agent(SettingsAgent.SettingsOption.MasterVolume, 10), Agent(SettingsAgent.SettingsOption.RenderScale, 3), Agent(SettingsAgent.SettingsOption.FlightBreaking, -20));
            Engine.Step(1);
            var mixer = Get<AudioMixer>(settings, "mixer");
            Assert.True(PlayerPrefs.HasKey("NewSettingsSaved"));
            // The default master volume leaves the mixer at 0 dB, and the flight defaults are
            // moveSpeed 0.8, smoothStop -1 and smoothStart 3.
            Assert.True(mixer.GetFloat("MasterVolume", out float db) && db == 0f);
            Assert.Equal((0.8f, -1f, 3f), (flight.moveSpeed, flight.smoothStop, flight.smoothStart));

            // One step of +10 raises the master volume to 110 %, which the mixer holds as about
            // 3.31 dB.
            master.ChangeValue();
            mixer.GetFloat("MasterVolume", out db);
            Assert.Equal(3.31f, db, 2);
            Assert.Equal("110 %", master.valueText.text);
            master.valueChange = 50; // 160 or more is not taken
            master.ChangeValue();
            Assert.Equal("110 %", master.valueText.text);
            // A step of -200 cannot go below zero: it ends at 0 % and the mixer floor of -80 dB,
            // and the saved masterVolume key reads 0.
            master.valueChange = -200;
            master.ChangeValue();
            mixer.GetFloat("MasterVolume", out db);
            Assert.Equal((-80f, "0 %"), (db, master.valueText.text));
            // One step of 3 leaves the render scale at 2.0, both in the text and in the pipeline
            // asset.
            scale.ChangeValue();
            Assert.Equal(("2.0", 2f), (scale.valueText.text, Get<UniversalRenderPipelineAsset>(settings, "urpAsset").renderScale));
            // Braking is shown without its sign: smoothStop becomes -10 while the text reads
            // 10.00.
            braking.ChangeValue();
            Assert.Equal(("10.00", -10f), (braking.valueText.text, flight.smoothStop));
            Assert.Equal(0f, PlayerPrefs.GetFloat("masterVolume"));

            // With the manager destroyed, a new agent finds none after its first step and logs the
            // error.
            Object.Destroy(settings.gameObject);
            Engine.Step(1);
            Agent(SettingsAgent.SettingsOption.VoiceVolume, 1);
            Engine.Step(1);
            Assert.Contains("Error: SettingsManager not found", Logs);
        }

        [Fact]
        public void DesktopCameraFliesToItsPosesAndTheZoomPanelFollowsTheCursor()
        {
            Engine.BeginLoad();
            // The camera carries the MainCamera tag and a collider, because the flight turns that
            // collider off and on again.
            var cam = new GameObject("main") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.AddComponent<BoxCollider>();
            var pose = new GameObject("pose").transform;
            pose.position = new Vector3(0, 2, 5);
            var modes = new GameObject("player").AddComponent<MovementModeSelector>();
            Engine.EndLoad();
            var flyer = Built<CameraLocationController>("flyer", ("SpacesPortHelper", Port()), ("camera", cam), ("modeSelector", modes), ("poses", new[] { pose }));
            Engine.Step(1);
            // The selector starts in walk mode; flying switches it to NONE and disables both the
            // selector and the camera collider until the pose is reached.
            Assert.Equal(MovementModeSelector.MovementMode.WALK, modes.CurrentMode);
            flyer.MoveToPose(0);
            Engine.Step(1);
            Assert.False(modes.enabled || cam.GetComponent<BoxCollider>().enabled);
            Assert.Equal(MovementModeSelector.MovementMode.NONE, modes.CurrentMode);
            // After 1.1 s the camera sits exactly on the pose and movement control is back.
            Engine.Wait(1.1f);
            Assert.Equal(pose.position, cam.transform.position);
            Assert.True(modes.enabled && cam.GetComponent<BoxCollider>().enabled);
            cam.transform.position = Vector3.zero;
            flyer.MoveToPose(0);
            Engine.Wait(0.95f);
            flyer.MoveToPose(0); // asked again when nearly there: the move ends and control comes back
            Assert.True(modes.enabled && cam.GetComponent<BoxCollider>().enabled);

            var zoom = Built<ZoomCamera>("zoom");
            var menu = Built<MenueController>("menu", ("zoomController", zoom));
            Get<GameObject>(menu, "mainMenue").SetActive(false);
            Engine.Step(1);
            // With the zoom camera active, moving the mouse to (500, 300) places its
            // render-texture panel at x ≈ 700.06 without rolling the zoom camera.
            zoom.SetZoomCamActive(true);
            EngineInput.mousePosition = new Vector3(500, 300, 0);
            Engine.Step(1);
            Assert.Equal(700.06f, Get<GameObject>(zoom, "renderTextureObject").transform.position.x, 2);
            Assert.Equal(0f, zoom.transform.eulerAngles.z, 3);
            // Escape opens the main menu and sets the zoom camera aside; a second Escape closes
            // the menu and brings the zoom back.
            EngineInput.Tap(KeyCode.Escape);
            Engine.Step(2);
            Assert.True(Get<GameObject>(menu, "mainMenue").activeSelf);
            Assert.False(zoom.isActive); // kept aside while the menu is open
            EngineInput.Tap(KeyCode.Escape);
            Engine.Step(2);
            Assert.True(zoom.isActive && !Get<GameObject>(menu, "mainMenue").activeSelf);
        }

        [Fact]
        public void StyledButtonTintsItsChildrenByPointerState()
        {
            Engine.BeginLoad();
            var go = new GameObject("button");
            go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            var label = Child(go.transform, "label").AddComponent<TextMeshProUGUI>();
            var icon = Child(go.transform, "icon").AddComponent<Image>();
            var styled = go.AddComponent<CustomUIButton>();
            (styled.normalColor, styled.highlightedColor, styled.pressedColor, styled.disabledColor) = (Color.white, Color.yellow, Color.red, Color.gray);
            // The hover clip is set so that entering the button starts its audio source.
            styled.hoverSound = AudioClip.Create("hover", 10, 1, 1000, false);
            var audio = go.AddComponent<AudioSource>();
            var sync = go.AddComponent<SyncButton>();
            Engine.EndLoad();
            int clicks = 0;
            sync.onClick.AddListener(() => clicks++);
            var data = new PointerEventData(null);
            // Entering tints both children yellow and plays the hover sound; the root image is
            // left as it was.
            styled.OnPointerEnter(data);
            Engine.Step(1);
            Assert.Equal((Color.yellow, Color.yellow), (label.color, icon.color));
            Assert.NotEqual(Color.yellow, go.GetComponent<Image>().color); // the root image keeps its colour
            Assert.True(audio.isPlaying);
            styled.OnPointerDown(data);
            Engine.Step(1);
            Assert.Equal(Color.red, label.color);
            // Releasing and leaving the button bring the children back to the normal colour.
            styled.OnPointerUp(data);
            styled.OnPointerExit(data);
            Engine.Step(1);
            Assert.Equal(Color.white, label.color);
            // While the button is not interactable the enter is ignored, yet invoking its onClick
            // still reaches the SyncButton listener, so clicks counts exactly 1.
            button.interactable = false;
            styled.OnPointerEnter(data); // ignored
            button.onClick.Invoke();
            Engine.Step(1);
            Assert.Equal(Color.white, label.color);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void ChapterStartsInTheNextSceneAndAnExpiredBuildStops()
        {
            var chooser = Make<ChapterSelection>("menu");
            // The choice is kept in static state, so the second ChapterSelection reads it.
            chooser.SelectChapter(2);
            var fsm = Make<PlayMakerFSM>("chapters");
            // Index 2 of the loading events is sent to the FSM within 0.6 s, and the static
            // selection is then reset to 0.
            Make<ChapterSelection>("chapters", ("chapterSelectionFSM", fsm), ("chapterLoadingEvents", new[] { "", "chapter 1", "chapter 2" }));
            Engine.Wait(0.6f);
            Assert.Contains("chapter 2", fsm.Fsm.ReceivedEvents);
            Assert.Contains("STARTING CHAPTER: 2", Logs);
            Assert.Equal(0, ChapterSelection.ChapterManager.selectedChapter);

            // The expiry gate reads its date as the scene is loaded: no date, an unreadable one and a past one all count as
            // expired; a future one loads the next scene.
            Host(@"
new unset KillSwitch
new unreadable KillSwitch
set unreadable.KillSwitch.killDate._dateTime 31/12/2099
new past KillSwitch
set past.KillSwitch.killDate._dateTime ""01.01.2020 00:00:00""
step
");
            // Each of the three gates loaded without a valid future date logs the warning exactly
            // once, and none of them reports being within the usage period.
            Assert.Equal(3, Logs.Count(l => l == "Warning: KillSwitch datetime reached -- Activating KillSwitch!"));
            Assert.DoesNotContain(Logs, l => l.Contains("Whithin usage period"));
            // A future date with two steps loads the next scene, Scene1.
            Host("new future KillSwitch\nset future.KillSwitch.killDate._dateTime \"01.01.2999 00:00:00\"\nstep 2");
            Assert.Contains("Warning: Whithin usage period, loading next scene.", Logs);
            Assert.Equal("Scene1", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void ControllerHintStaysUntilTheHighlightedButtonIsUsed()
        {
            // The hand is tied to a connected right controller device whose trigger button the
            // fact presses later.
            var (hand, device) = Hand(Vector3.zero);
            Engine.BeginLoad();
            var hints = Child(hand, "hints").AddComponent<ControllerHintManagement>();
            // Each hint part gets one material slot, which the manager swaps between its highlight
            // and transparent materials, and an outline it switches on and off.
            GameObject Part(string name) { var p = Child(hints, name); p.AddComponent<MeshRenderer>().sharedMaterials = new Material[1]; p.AddComponent<Outline>(); return p; }
            foreach (var f in new[] { "triggerButtonObj", "gripButtonObj", "joystickObj" }) Set(hints, f, Part(f));
            // Bind fills the manager's other engine fields, including controllerObj and both
            // materials.
            Bind(hints);
            Engine.EndLoad();
            Engine.Step(1);
            var controller = Get<GameObject>(hints, "controllerObj");
            var trigger = Get<GameObject>(hints, "triggerButtonObj");
            Assert.False(controller.activeSelf || trigger.GetComponent<Outline>().enabled);
            // Asking for the trigger hint shows the controller, outlines the trigger and gives it
            // the highlight material.
            hints.ToggleTriggerHighlight(true);
            Assert.True(controller.activeSelf && trigger.GetComponent<Outline>().enabled);
            Assert.Same(Get<Material>(hints, "highlightMat"), trigger.GetComponent<MeshRenderer>().sharedMaterials[0]);
            // Pressing the trigger on the device ends the hint after one step: controller hidden,
            // outline off, transparent material back.
            device.Set(CommonUsages.triggerButton, true);
            Engine.Step(1);
            Assert.False(controller.activeSelf || trigger.GetComponent<Outline>().enabled);
            Assert.Same(Get<Material>(hints, "transparentMat"), trigger.GetComponent<MeshRenderer>().sharedMaterials[0]);
        }

        [Fact]
        public void ObjectHelpersResetOpenAndToggleTheirObjects()
        {
            var root = Make<ChildTransformResetter>("cabinet");
            var door = Child(root, "door");
            var snapped = Child(root, "plug");
            snapped.AddComponent<Rigidbody>();
            snapped.AddComponent<Grabbable>();
            Engine.Step(1);
            var field = Make<SnapField>("field");
            // The plug is put into a snap field, so the resetter leaves it where it is while the
            // door returns to zero.
            field.ExtSnapObject(snapped.AddComponent<Snappable>());
            door.transform.localPosition = snapped.transform.localPosition = Vector3.one;
            root.ResetChildTransforms(root.transform);
            Assert.Equal((Vector3.zero, Vector3.one), (door.transform.localPosition, snapped.transform.localPosition)); // what sits in a field stays

            var lid = Built<OpenCloseAnimationTrigger>("lid");
            var animator = Get<Animator>(lid, "mAnimator");
            // Open sets its trigger at once and the Close in the same frame sets nothing; after
            // one step the Open trigger has been consumed.
            lid.Open();
            lid.Close(); // the same frame: ignored
            Assert.True(animator.IsTriggerSet("Open") && !animator.IsTriggerSet("Close"));
            Engine.Step(1);
            Assert.False(animator.IsTriggerSet("Open"));

            var box = Make<SnapField>("box");
            // The box's animation trigger reacts to objects snapped into the box's field.
            box.gameObject.AddComponent<SnapfieldAnimationTrigger>();
            var drawer = Body<OpenCloseAnimationTrigger>("drawer");
            Bind(drawer);
            drawer.gameObject.AddComponent<Snappable>();
            Engine.Step(1);
            // Snapping the drawer into the box turns off its collider after a step; within 1.6 s
            // the drawer has its Open trigger set or is already open.
            box.ExtSnapObject(drawer.GetComponent<Snappable>());
            Engine.Step(1);
            Assert.False(drawer.GetComponent<BoxCollider>().enabled);
            Engine.Wait(1.6f);
            Assert.True(Get<Animator>(drawer, "mAnimator").IsTriggerSet("Open") || Get<bool>(drawer, "mIsOpen"));

            // With an upper limit of 90, a duration of 1 s and a linear curve, a grab turns the
            // knob all the way to 90 degrees within 1.1 s.
            var knob = Body<ClickRotatable>("knob", ("useLimits", true), ("upperLimit", 90f), ("duration", 1f), ("curve", AnimationCurve.Linear(0, 0, 1, 1)));
            var mouse = new GameObject("mouse").AddComponent<SYLERIX_Mouse_Controller>();
            // The mouse controller is disabled and only serves as the grabbing controller passed
            // to OnGrab.
            mouse.enabled = false;
            Engine.Step(1);
            knob.OnGrab(mouse);
            Engine.Wait(1.1f);
            Assert.Equal(90f, knob.TotalTurnedAngle, 1);
            var panel = Make<ChildrenInteractabilityChanger>("panel");
            knob.transform.SetParent(panel.transform);
            // Moving the knob under the panel puts it among the panel's children, so the panel's
            // call also makes it not interactable.
            panel.SetInteractableStateForAllChildren(false);
            Assert.False(knob.IsInteractable);
        }

        [Fact]
        public void EventGlueCountsAndLogs()
        {
            var counter = Make<EventCounter>("counter");
            int reached = 0;
            counter.threasholdReached.AddListener(() => reached++);
            counter.Decrement(); // never below zero
            // The count starts at zero after the ignored decrement, so the third increment fires
            // the event and the fourth fires it again.
            counter.Increment();
            counter.Increment();
            counter.Increment();
            Assert.Equal(1, reached);
            counter.Increment();
            Assert.Equal(2, reached);
            // The start event fires once, in the first step after it is made.
            var started = Make<StartEvent>("start");
            int starts = 0;
            started.start.AddListener(() => starts++);
            Make<LogSomething>("log").Log();
            Engine.Step(1);
            Assert.Equal(1, starts);
            Assert.Contains("Hello World!", Logs);
        }

        // ---------------- helpers ----------------

        /// <summary>A grabbable body (no gravity) with the component, fields set before Awake.</summary>
        static T Body<T>(string name, params (string field, object value)[] fields) where T : Component
        {
            Engine.BeginLoad();
            var go = new GameObject(name);
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<BoxCollider>();
            var c = go.AddComponent<T>();
            // Every field is set while loading, so the component's own setup already sees these
            // values.
            foreach (var (f, v) in fields) Set(c, f, v);
            Engine.EndLoad();
            return c;
        }

        static Pressable Button(string name)
        {
            Engine.BeginLoad();
            // The pressable sits on a child of a parent named after it with the suffix panel.
            var p = Child(new GameObject(name + " panel").transform, name).AddComponent<Pressable>();
            Engine.EndLoad();
            return p;
        }

        /// <summary>The workstation: a rotary power switch (Off, On), start and stop buttons, a belt drive and its engine sound.</summary>
        sealed class Machine
        {
            /// <summary>
            /// The switch has two steps, Off at 0 degrees and On at 90, each with an empty event;
            /// SetToStep(1) selects On.
            /// </summary>
            public readonly RotarySwitch rotary = Body<RotarySwitch>("power switch", ("steps", new[] { new RotarySwitch.Step("Off", 0, new UnityEvent()), new RotarySwitch.Step("On", 90, new UnityEvent()) }));
            public readonly Pressable start = Button("start"), stop = Button("stop");
            public readonly BeltAnimation belt = Built<BeltAnimation>("belt");
            public readonly AudioSource engine = Make<AudioSource>("engine");
            public readonly WorkStationPower power;

            public Machine()
            {
                // The clip holds 44100 samples at 44100 Hz on one channel, so it lasts one second,
                // and the engine source has something it can play.
                engine.clip = AudioClip.Create("engine", 44100, 1, 44100, false);
                // The power unit is built last so it can take the already made switch, buttons,
                // belt and engine; belt and engine are handed over as one-element arrays.
                power = Built<WorkStationPower>("workstation", ("beltAnimation", new[] { belt }), ("rotarySwitch", rotary), ("pressableStartButton", start),
                    ("pressableStopButton", stop), ("engineAudioSource", new[] { engine }));
            }

            /// <summary>
            /// Quaternion.Angle gives only the size of the turn away from identity, from 0 to 180
            /// degrees, rounded to whole degrees, which covers the 72 and 90 checked above.
            /// </summary>
            public float Angle(string pulley) => Mathf.Round(Quaternion.Angle(Quaternion.identity, Get<Transform>(belt, pulley).localRotation));
        }
    }
}
