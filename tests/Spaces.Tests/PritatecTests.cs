/*
 * Drives the Pritatec interaction components through the EngineTest harness: grabbing, throwing,
 * snapping, switches, buttons, pressables, knobs, drawers, far pointing, highlighting,
 * teleporting, gestures and small scene helpers. Tests work in one of two ways. Some send a text
 * scene script to Host and search its printed "name = value" lines. Others build objects with the
 * static helpers at the end, advance time with Engine.Step or Engine.Wait, and check component
 * state, event listeners and the Logs list. Most construction sits between Engine.BeginLoad and
 * Engine.EndLoad, with every field assigned before EndLoad. Hand reuses or creates one
 * PlayerOrigin-tagged object, and Device connects the XR controller whose values the hands read.
 */
using System.Collections.Generic;
using Pritatec;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 015: grabbing, snapping, buttons, switches, pulls through the controllers and the physics stand-in.</summary>
    public partial class PritatecTests : EngineTest
    {
        // The Host scene of the README: a mouse hand under the camera, a plug and a socket that accepts plugs.
        static readonly string SnapScene = @"
" + MousePlayer("0,1,-3") + @"
asset plugTag IdentificationTag
new plug BoxCollider Rigidbody Grabbable Snappable
set plug.layer 8
set plug.Transform.localPosition -1,1,0
set plug.Rigidbody.isKinematic true
set plug.Grabbable.connectedRigidbody plug
set plug.Grabbable.rbToApplyForceOn plug
set plug.Snappable.identificationTags plugTag
new socket SnapField BoxCollider
set socket.Transform.localPosition 1,1,0
set socket.BoxCollider.isTrigger true
set socket.SnapField.idsThatFit plugTag
";

        [Fact] // through Host: the mouse takes the plug and drops it into the socket
        public void MouseGrabsThePlugAndTheSocketHoldsItFromHost()
        {
            // In the script, "click plug down" presses the mouse on the plug and "click socket up"
            // lets go over the socket. The half-second wait gives the snap time to carry the plug
            // onto the socket's position, which the last print checks.
            string output = Host(SnapScene + @"
click plug down
print plug.Grabbable.IsGrabbed
click socket up
wait 0.5
print socket.SnapField.IsItemInPlace
print socket.SnapField.snappedObject
print plug.Transform.position");
            // Each assertion looks for a whole printed line, so the value's exact text format
            // matters, not just its number.
            Assert.Contains("plug.Grabbable.IsGrabbed = True", output);
            Assert.Contains("socket.SnapField.IsItemInPlace = True", output);
            // The "plug (Snappable)" text is Unity's default object formatting: the object name,
            // then the component type in parentheses.
            Assert.Contains("socket.SnapField.snappedObject = plug (Snappable)", output);
            Assert.Contains("plug.Transform.position = (1, 1, 0)", output);
        }

        [Fact]
        public void XrHandGrabsWithTheTriggerCarriesAndReleases()
        {
            var cube = Body<Grabbable>("cube", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.KINEMATIC));
            var seen = new List<string>();
            cube.OnGrabbedEvent.AddListener(() => seen.Add("grabbed"));
            cube.OnReleasedEvent.AddListener(() => seen.Add("released"));
            // The right controller must be connected before the hand is made, so that trigger
            // presses set on it reach this hand.
            var trigger = Device(true);
            // The hand is placed on the cube, so its 5 cm trigger sphere lies inside the cube's
            // 0.2 m box from the first step.
            var hand = Hand(new Vector3(0, 1, 0));
            // The test expects the touch to be chosen within two physics steps of the overlap
            // starting.
            Engine.Step(2);
            Assert.Same(cube, hand.touchedInteractable);

            // Pressing the trigger button is what grabs here, because no direct Grab call is made
            // in this test.
            trigger.Set(CommonUsages.triggerButton, true);
            Engine.Step(1);
            Assert.Same(hand, cube.interactor);
            Assert.True(cube.GetComponent<Rigidbody>().isKinematic && cube.GetComponent<BoxCollider>().isTrigger);
            // The hand moves 0.5 m along x, and two steps later the cube's x must match it to
            // three decimals, so a kinematic grab follows the hand rather than lagging.
            hand.transform.position = new Vector3(0.5f, 1, 0);
            Engine.Step(2);
            Assert.Equal(0.5f, cube.transform.position.x, 3);

            // Letting go of the trigger button releases. One step later the cube has no interactor
            // and its collider is solid again.
            trigger.Set(CommonUsages.triggerButton, false);
            Engine.Step(1);
            Assert.False(cube.IsGrabbed);
            Assert.Null(cube.interactor);
            Assert.False(cube.GetComponent<BoxCollider>().isTrigger);
            Assert.True(cube.GetComponent<Rigidbody>().isKinematic); // StayKinematicAfterGrab
            // Each listener fires exactly once and grabbed comes before released. A duplicate or
            // missing event would change this list.
            Assert.Equal(new[] { "grabbed", "released" }, seen);
        }

        [Fact]
        public void HigherPriorityWinsTheTouchAndATouchEndsSixStepsAfterContact()
        {
            // Both bodies overlap the hand's sphere: "low" at its centre and "high" 5 cm off. Only
            // interactionPriority can decide between them.
            var low = Body<Grabbable>("low", new Vector3(0, 1, 0));
            var high = Body<Grabbable>("high", new Vector3(0.05f, 1, 0), ("interactionPriority", 5));
            int hoverEnds = 0;
            high.OnHoverEndEvent.AddListener(() => hoverEnds++);
            Device(true);
            var hand = Hand(new Vector3(0, 1, 0));
            Engine.Step(2);
            // Priority 5 beats the default even though "low" is closer, and only the winner
            // reports IsHovered.
            Assert.Same(high, hand.touchedInteractable);
            Assert.True(high.IsHovered && !low.IsHovered);

            // Moving the hand 5 m up ends the contact. The touch is still held for five steps and
            // only drops on the sixth, giving a short grace period.
            hand.transform.position = new Vector3(0, 5, 0);
            Engine.Step(5);
            Assert.Same(high, hand.touchedInteractable);
            Engine.Step(1);
            Assert.Null(hand.touchedInteractable);
            // The hover-end listener runs once, when the touch finally drops, not on every step
            // without contact.
            Assert.Equal(1, hoverEnds);
        }

        [Fact]
        public void ForceGrabHoldsByAJointToAGrabPointAndNewtonSteersTheVelocity()
        {
            // The hand is made before the body here, and one step runs so the contact exists
            // before Grab is called directly.
            var hand = Hand(new Vector3(0, 1, 0));
            var force = Body<Grabbable>("force", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.FORCE));
            Engine.Step(1);
            hand.Grab(force);
            var joint = force.GetComponent<FixedJoint>();
            // A FORCE grab holds the body through a FixedJoint with breakForce 5000. The joint's
            // connected body is a generated grab point, not the hand itself.
            Assert.Equal(5000f, joint.breakForce);
            Assert.Equal("GrabPoint: Force Grab", joint.connectedBody.name);
            // Unlike a KINEMATIC grab, a FORCE grab leaves the body dynamic so the joint can pull
            // it.
            Assert.False(force.GetComponent<Rigidbody>().isKinematic);
            hand.Release();
            // The test steps once before checking that the joint and the grab point object are
            // gone.
            Engine.Step(1);
            Assert.Null(force.GetComponent<FixedJoint>());
            Assert.Null(GameObject.Find("GrabPoint: Force Grab"));

            // With useDynamicAttachPoint false the attach point is preset, and this part checks
            // that release still cleans up the grab point.
            var preset = Body<Grabbable>("preset", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.FORCE), ("useDynamicAttachPoint", false));
            Engine.Step(1);
            hand.Grab(preset);
            hand.Release();
            Engine.Step(1);
            Assert.Null(preset.GetComponent<FixedJoint>()); // a preset attach point lets go of its grab point as well
            Assert.Null(GameObject.Find("GrabPoint: Force Grab"));

            // NEWTON grabs steer the body through its velocity, so the check below reads
            // Rigidbody.velocity after one step.
            var newton = Body<Grabbable>("newton", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.NEWTON));
            Engine.Step(1);
            hand.Grab(newton);
            // A 1 cm offset is small enough to keep the expected velocity a simple product, worked
            // out in the comment below.
            hand.transform.position += new Vector3(0.01f, 0, 0);
            Engine.Step(1);
            // 0.01 m behind the hand: 0.01 * 6000 * 0.02 s = 1.2 m/s towards it.
            Assert.Equal(1.2f, newton.GetComponent<Rigidbody>().velocity.x, 3);
        }

        [Fact]
        public void ReleaseThrowsWithTheSmoothedHandSpeedUnlessItStaysKinematic()
        {
            // stayKinematicAfterGrab is false so the release can hand a velocity to the body. The
            // default keeps it kinematic, as the XR grab test shows.
            var ball = Body<Grabbable>("ball", new Vector3(0, 1, 0), ("grabType", Grabbable.GRAB_TYPE.KINEMATIC), ("stayKinematicAfterGrab", false));
            var hand = Hand(new Vector3(0, 1, 0));
            Engine.Step(1);
            hand.Grab(ball);
            // Ten steps of 0.02 m each. At the 0.02 s step used in the NEWTON example, that is a
            // steady 1 m/s the smoothed hand speed settles on.
            for (int i = 0; i < 10; i++) { hand.transform.position += new Vector3(0.02f, 0, 0); Engine.Step(1); }
            hand.Release();
            Assert.Equal(1.5f, ball.GetComponent<Rigidbody>().velocity.x, 3); // 1 m/s times throwVelocityScale 1.5

            // "bare" has a collider and a Grabbable but no Rigidbody, so Grabbable's own checks
            // are exercised.
            Engine.BeginLoad();
            var bare = new GameObject("bare");
            bare.AddComponent<BoxCollider>();
            var g = bare.AddComponent<Grabbable>();
            Engine.EndLoad();
            Engine.Step(1);
            // The missing Rigidbody is reported by name after one step, and the Grabbable then
            // refuses to be interactable.
            Assert.Contains("Error: There is no Rigidbody on this Grabbable (bare)!", Logs);
            Assert.False(g.IsInteractable);
            // OnGrab with a real hand still logs "Interactor not set!", so a Grabbable without a
            // body does not take an interactor.
            g.OnGrab(hand);
            Assert.Contains("Error: Interactor not set!", Logs);
        }

        [Fact] // the throw key, an input action of the mouse hand, throws what it holds along the mouse ray
        public void ThrowKeyThrowsTheHeldObjectAlongTheMouseRayFromHost()
        {
            // The four set lines give the mouse controller's input actions their bindings as JSON:
            // T throws at once, the right mouse button runs the precise throw, and Escape stops
            // it.
            string output = Host(SnapScene + @"
set cam/hand.SYLERIX_Mouse_Controller.defautThrowAction {""m_Action"":{""m_Binding"":""<Keyboard>/t""}}
set cam/hand.SYLERIX_Mouse_Controller.preciseThrowAction {""m_Action"":{""m_Binding"":""<Mouse>/rightButton""}}
set cam/hand.SYLERIX_Mouse_Controller.preciseThrowLaunchAction {""m_Action"":{""m_Binding"":""<Mouse>/rightButton""}}
set cam/hand.SYLERIX_Mouse_Controller.preciseThrowStopAction {""m_Action"":{""m_Binding"":""<Keyboard>/escape""}}
set plug.Rigidbody.useGravity false
click plug down
key T
print plug.Grabbable.IsGrabbed
set plug.Grabbable.stayKinematicAfterGrab false
key T
print plug.Grabbable.IsGrabbed
print plug.Rigidbody.velocity");
            // The first T press, with the default stayKinematicAfterGrab, leaves the plug held.
            Assert.Contains("plug.Grabbable.IsGrabbed = True", output); // StayKinematicAfterGrab (the default) keeps it
            // The second T, after stayKinematicAfterGrab is turned off, throws the plug. The ray
            // direction (-1, 0, 3) divided by its length √10 ≈ 3.1623 and scaled to 5 gives
            // -1.5811 and 4.7434.
            Assert.Contains("plug.Grabbable.IsGrabbed = False", output);
            // 5 m/s along the ray from the camera (0, 1, -3) through the plug (-1, 1, 0).
            Assert.Contains("plug.Rigidbody.velocity = (-1.5811, 0, 4.7434)", output);
        }

        [Fact]
        public void PreciseThrowChargesAsATriangleWaveShownByTheIndicator()
        {
            // minThrowForce 0 lets the ramp start from nothing. The hud object gets a
            // ThrowPowerIndicator, whose child "powerText" is read below.
            Host(SnapScene + @"
set plug.Grabbable.stayKinematicAfterGrab false
set cam/hand.SYLERIX_Mouse_Controller.minThrowForce 0
new hud ThrowPowerIndicator
click plug down");
            var mouse = Object.FindObjectOfType<SYLERIX_Mouse_Controller>();
            // A flat curve at 1 makes the force depend only on how far the charge has gone, so the
            // ramp stays linear: 10 over 2 s, 5 per second.
            mouse.throwForceCurve = AnimationCurve.Linear(0, 1, 1, 1);
            // PreciseThrowObject starts charging. The plug is already held from the script's
            // "click plug down".
            mouse.PreciseThrowObject();
            Engine.Wait(1.48f); // the charge took its first step at once
            Assert.Equal(7.5f, mouse.ThrowForce, 3); // 1.5 s up the 2 s ramp to 10
            // The HUD's Update runs before the charge of the frame: it shows 1.48 s, 74 %.
            Assert.Equal("74%", GameObject.Find("hud/powerText").GetComponent<TMPro.TextMeshProUGUI>().text);
            // The charge is now 2.5 s old: 0.5 s past the top at 10, so 10 − 0.5 × 5 = 7.5. The
            // range allows for where the frame falls.
            Engine.Wait(1f);
            Assert.InRange(mouse.ThrowForce, 7.3f, 7.7f); // over the top at 2 s and back down
        }

        [Fact] // through Host: a click flips the switch down, the button's click flips it back up
        public void ClickFlipsTheSwitchAndPressesTheButtonFromHost()
        {
            // A bare camera tagged MainCamera is enough for mouse clicks. The switch gets an
            // AudioSource so it can play its flip sound, and the button's OnClick is wired to the
            // switch's FlipUp.
            string output = Host(@"
new cam Camera
set cam.tag MainCamera
set cam.Transform.localPosition 0,1,-3
new lamp FlipSwitch BoxCollider AudioSource
set lamp.Transform.localPosition 0,1,0
new bell VRButton SpriteRenderer
set bell.Transform.localPosition 1,1,0
set bell.VRButton.OnClick lamp.FlipSwitch.FlipUp
click lamp
print lamp.FlipSwitch.IsUp
print lamp/switchAxis.Transform.localEulerAngles
print lamp.AudioSource.pitch
click bell
print bell.VRButton.IsClicked
print lamp.FlipSwitch.IsUp
wait 0.2
print bell.VRButton.IsClicked");
            // The lamp starts up, and one click flips it down.
            Assert.Contains("lamp.FlipSwitch.IsUp = False", output);
            // Down shows as a 30° tilt of the generated child "switchAxis" about x.
            Assert.Contains("lamp/switchAxis.Transform.localEulerAngles = (30, 0, 0)", output);
            // The test expects the flip sound to play at pitch 0.6 for the downward flip.
            Assert.Contains("lamp.AudioSource.pitch = 0.6", output);
            // The harness logs "OnMouseDown bell" when it sends the mouse press to the button.
            Assert.Contains("OnMouseDown bell", output);
            Assert.Contains("bell.VRButton.IsClicked = True", output);
            // FlipUp must happen after the button press, so the last "IsUp = True" line has to
            // come after the bell's mouse-down line.
            Assert.True(output.LastIndexOf("lamp.FlipSwitch.IsUp = True") > output.IndexOf("OnMouseDown bell"));
            // After 0.2 s the button is no longer clicked. This is the script's last print, so the
            // trimmed output must end with it.
            Assert.EndsWith("bell.VRButton.IsClicked = False", output.Trim());
        }

        [Fact]
        public void SwitchWithoutAudioWarnsAndAButtonWithOneSpriteOnlySwapsColours()
        {
            // No AudioSource is added. isUp false and an explicit axis transform are set through
            // reflection by Make.
            var sw = Make<FlipSwitch>("sw", ("isUp", false), ("switchAxis", new GameObject("axis").transform));
            Assert.Contains("Warning: No AudioSource on switch, won't play flip sounds!", Logs);
            // Angle is 30°, the same tilt the Host test printed for a flipped switch.
            Assert.Equal(30f, sw.Angle, 3);
            // A switch that is not interactable ignores the mouse, so it stays down after
            // OnMouseDown.
            sw.IsInteractable = false;
            Messages(sw, "OnMouseDown");
            Assert.False(sw.IsUp);

            // Sprite swap is asked for with only a default sprite. The test expects the button to
            // turn useSpriteSwap off on its own.
            var button = Bell(Vector3.zero, ("useSpriteSwap", true), ("defaultSprite", Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero)));
            Assert.False(Get<bool>(button, "useSpriteSwap"));

            // A button with no touch sprite renderer must survive being disabled and enabled again
            // without logging an exception.
            var plain = Bell(Vector3.zero, ("touchSpriteRenderer", null));
            plain.enabled = false;
            plain.enabled = true;
            Assert.DoesNotContain(Logs, l => l.StartsWith("Exception"));
        }

        [Fact]
        public void PressableGoesInOnMouseDownAndSpringsBackOnMouseUp()
        {
            // The pushable part is 2 cm deep. The helper puts it under a "panel" parent, so its
            // travel is in local coordinates.
            var p = Pressable(0.02f);
            var seen = new List<string>();
            p.OnButtonPressed.AddListener(() => seen.Add("pressed"));
            p.OnButtonReleased.AddListener(() => seen.Add("released"));
            // A mouse press drives it to full depth at once, 0.02 on local z, without waiting.
            Messages(p, "OnMouseDown");
            Assert.Equal(new Vector3(0, 0, 0.02f), p.transform.localPosition);
            // After the mouse is released, half a second is enough for it to spring back to zero.
            Messages(p, "OnMouseUp");
            Engine.Wait(0.5f);
            Assert.Equal(Vector3.zero, p.transform.localPosition);
            Assert.Equal(new[] { "pressed", "released" }, seen);
            // Logs must hold exactly these two lines, so any extra warning from Pressable would
            // fail the test.
            Assert.Equal(new[] { "Button Pressed", "Button Released" }, Logs);
        }

        [Fact]
        public void FarPressPressesAtFullSqueezeAndALockHoldsUntilReleased()
        {
            // The hand only identifies the presser here. It takes no part in the physics.
            var hand = Hand(Vector3.zero);
            var p = Pressable(0.02f, ("lockAtPressedState", true));
            p.OnFarAnalogPress(0.5f, hand);
            // 0.6 of the 0.02 m depth is 0.012 m.
            Assert.Equal(0.012f, p.transform.localPosition.z, 4); // Lerp(0.2, 1, 0.5) = 0.6 of the depth
            // Half a squeeze moves the part but does not count as pressed.
            Assert.False(p.IsButtonPressed);
            p.OnFarAnalogPress(1f, hand);
            // A full squeeze presses it, and lockAtPressedState locks it down.
            Assert.True(p.IsButtonPressed && p.ButtonIsLockedOnPressedState);
            p.OnFarRelease(hand);
            p.OnFarAnalogPress(0f, hand);
            // The lock holds through the far release and a zero squeeze.
            Assert.True(p.IsButtonPressed);
            // Only ReleaseFromLockedState frees it, after which it springs back and reports not
            // pressed.
            p.ReleaseFromLockedState();
            Engine.Wait(0.5f);
            Assert.False(p.IsButtonPressed);

            // With zero depth there is nowhere to travel, so the far press is expected not to
            // register.
            var flat = Pressable(0f);
            flat.OnFarAnalogPress(1f, hand);
            Messages(flat, "OnMouseDown");
            Assert.True(flat.IsButtonPressed); // the mouse press still counts; the far press never moves it
            Assert.Equal(Vector3.zero, flat.transform.localPosition);
        }

        [Fact]
        public void TurningAGrabbedKnobStopsAtItsLimits()
        {
            // dontHideOnGrabOverride is set on the knob so the hand's hideOnGrab can be shown to
            // yield to it.
            var knob = Body<Rotatable>("knob", Vector3.zero, ("useLimits", true), ("lowerLimit", -30f), ("upperLimit", 90f), ("dontHideOnGrabOverride", true));
            int upper = 0;
            knob.OnUpperLimitReached.AddListener(() => upper++);
            // The hand starts 0.1 m straight above the knob's centre. This grip direction is what
            // the turn angle is measured from.
            var hand = Hand(new Vector3(0, 0.1f, 0));
            hand.hideOnGrab = true;
            hand.renderModel = new GameObject("model");
            var model = hand.renderModel.AddComponent<MeshRenderer>();
            Engine.Step(1);
            hand.Grab(knob);
            Assert.True(model.enabled); // the knob keeps the hand visible
            // Moving to (-0.1, 0.1) turns the direction from the knob 45° counter-clockwise about
            // z, from straight up to up-left.
            hand.transform.position = new Vector3(-0.1f, 0.1f, 0);
            Engine.Step(1);
            Assert.Equal(45f, knob.TotalTurnedAngle, 2);
            Assert.Equal(45f, knob.transform.localEulerAngles.z, 2);
            // At (-0.1, -0.1) the direction would be 135° from the start, but the upper limit
            // stops it at 90.
            hand.transform.position = new Vector3(-0.1f, -0.1f, 0);
            Engine.Step(1);
            Assert.Equal(90f, knob.TotalTurnedAngle, 2);
            Assert.True(knob.IsUpperLimitReached);
            // The upper-limit event fires once when the limit is hit.
            Assert.Equal(1, upper);

            hand.Release();
            // SetTotalturnangle is clamped as well: −100 becomes the lower limit −30, which also
            // sets the lower-limit flag.
            knob.SetTotalturnangle(-100f);
            Assert.Equal(-30f, knob.TotalTurnedAngle, 2);
            Assert.True(knob.IsLowerLimitReached);
        }

        [Fact] // a knob locked at its upper limit and unlocked with a reset turns back to its start, where its limits are measured from
        public void UnlockingALockedKnobWithAResetTurnsItBackToItsStart()
        {
            var knob = Body<Rotatable>("knob", Vector3.zero, ("useLimits", true), ("lowerLimit", -30f), ("upperLimit", 90f), ("lockOnUpperLimit", true));
            var hand = Hand(new Vector3(0, 0.1f, 0));
            Engine.Step(1);
            hand.Grab(knob);
            // One sweep past 90° hits the upper limit, and lockOnUpperLimit locks the knob there.
            hand.transform.position = new Vector3(-0.1f, -0.1f, 0);
            Engine.Step(1);
            Assert.True(knob.IsUpperLimitReached);
            hand.Release();

            // Unlock(true) puts the total angle and the z rotation back to zero and clears the
            // limit flag.
            knob.Unlock(true);
            Assert.Equal(0f, knob.TotalTurnedAngle);
            Assert.Equal(0f, knob.transform.localEulerAngles.z, 2);
            Assert.False(knob.IsUpperLimitReached);
        }

        [Fact]
        public void RotarySwitchStepsWithSoundAndIgnoresBadOrGrabbedSteps()
        {
            // The step sound is a 441-sample clip at 44100 Hz, 0.01 s long, so isPlaying is
            // checked in the same frame as the switch.
            var knob = Body<RotarySwitch>("rotary", Vector3.zero, ("stepSwitchSound", AudioClip.Create("click", 441, 1, 44100, false)));
            // The AudioSource is added and assigned after construction, so the test sets the
            // public audioSource field by hand.
            knob.gameObject.AddComponent<AudioSource>();
            knob.audioSource = knob.GetComponent<AudioSource>();
            int offFlips = 0;
            // The listener goes on step 1's own onFlip event, so it counts only flips onto that
            // step.
            knob.Steps[1].onFlip.AddListener(() => offFlips++);
            Engine.Step(1);
            knob.SetToStep(1);
            Assert.Equal(1, knob.CurrentStepId);
            Assert.Equal(1, offFlips);
            // Step 1 sits at 30° about z. Along with the single onFlip count, this shows the
            // switch both turned and notified.
            Assert.Equal(30f, knob.transform.localEulerAngles.z, 2);
            Assert.True(knob.audioSource.isPlaying);
            // Step 5 is rejected and the current step stays 1.
            knob.SetToStep(5);
            Assert.Equal(1, knob.CurrentStepId);
            // Once the knob is grabbed, even a valid SetToStep(0) is ignored, so scripted steps
            // cannot fight the hand.
            knob.OnGrab(Hand(Vector3.zero));
            knob.SetToStep(0);
            Assert.Equal(1, knob.CurrentStepId);
        }

        [Fact]
        public void DrawerFollowsThePullWithinItsTravelAndSpringsShut()
        {
            // The cabinet is made in its own load bracket. The drawer is parented to it
            // afterwards, and only then is Setup called, so the drawer's rest pose is in the
            // cabinet's space.
            Engine.BeginLoad();
            var cabinet = new GameObject("cabinet");
            Engine.EndLoad();
            var drawer = Body<KinematicPullable>("drawer", Vector3.zero);
            drawer.transform.SetParent(cabinet.transform, false);
            drawer.Setup();
            int maxReached = 0;
            drawer.OnMaxDistanceReached.AddListener(() => maxReached++);
            var hand = Hand(Vector3.zero);
            Engine.Step(1);
            hand.Grab(drawer);
            // The pull is along −z. A hand 0.5 m out gives a distance of 0.5.
            hand.transform.position = new Vector3(0, 0, -0.5f);
            Engine.Step(1);
            Assert.Equal(0.5f, drawer.distance, 3);
            // At 1.5 m the distance is clamped to the 1 m travel, and the local position stops at
            // z = −1.
            hand.transform.position = new Vector3(0, 0, -1.5f);
            Engine.Step(1);
            Assert.Equal(1f, drawer.distance, 3);
            Assert.Equal(new Vector3(0, 0, -1), drawer.transform.localPosition);
            // The max-distance event is checked one step later, and it fires once.
            Engine.Step(1);
            Assert.Equal(1, maxReached);

            // The hand goes back to 0.1 m, a tenth of the travel, before letting go.
            hand.transform.position = new Vector3(0, 0, -0.1f);
            Engine.Step(1);
            hand.Release();
            Engine.Wait(3f);
            Assert.Equal(0f, drawer.distance); // released below 0.2 of the travel: pulled shut

            // A drawer with no parent must also follow the pull. The hand is moved onto it, then
            // 0.5 m out.
            var loose = Body<KinematicPullable>("loose", new Vector3(2, 0, 0)); // at the scene root
            hand.transform.position = new Vector3(2, 0, 0);
            hand.Grab(loose);
            hand.transform.position = new Vector3(2, 0, -0.5f);
            Engine.Step(1);
            Assert.Equal(0.5f, loose.distance, 3);
        }

        [Fact]
        public void SnapFieldTakesOnlyItemsWithAFittingTagAndLocksOnSnap()
        {
            // Asset creates a named IdentificationTag, and only tags in idsThatFit let an item
            // snap.
            var plugTag = Asset<IdentificationTag>("plug");
            var field = Field(Vector3.zero, ("idsThatFit", new List<IdentificationTag> { plugTag }), ("lockOnSnap", true));
            int placed = 0;
            field.OnItemPlaced.AddListener(() => placed++);
            // The stranger sits right in the field with a different tag. After two steps the field
            // is still empty.
            var stranger = Body<Snappable>("stranger", Vector3.zero, ("identificationTags", new List<IdentificationTag> { Asset<IdentificationTag>("other") }));
            Engine.Step(2);
            Assert.Null(field.snappedObject);

            // The plug's own tag list is empty. It fits only through the Identification on the
            // child "label" attached below.
            var plug = Body<Snappable>("plug", new Vector3(0.1f, 0, 0), ("identificationTags", new List<IdentificationTag>()));
            Engine.BeginLoad();
            new GameObject("label").AddComponent<Identification>().ID = plugTag; // a tag on a child counts when the list is empty
            Engine.EndLoad();
            GameObject.Find("label").transform.SetParent(plug.transform, false);
            Engine.Step(2);
            Assert.Same(plug, field.snappedObject);
            Assert.True(field.IsItemInPlace);
            Assert.Same(field, plug.CurrentSnapField);
            Assert.Equal(1, placed);
            // lockOnSnap turns off the field's collider, the plug's Grabbable and the plug's
            // collider, so the plug can neither be grabbed out nor snap again.
            Assert.False(field.GetComponent<Collider>().enabled || plug.Grabbable.enabled || plug.GetComponent<Collider>().enabled);
            // The plug started 0.1 m off the field. Half a second is enough for it to be drawn
            // onto the field's origin.
            Engine.Wait(0.5f);
            Assert.Equal(Vector3.zero, plug.transform.position);
        }

        [Fact]
        public void ReleaseModeSnapsOnReleaseAndGrabbingAgainTakesTheItemOut()
        {
            var plugTag = Asset<IdentificationTag>("plug");
            // snapOnContact false means touching the field only marks the plug as the touching
            // snappable. The snap waits for the hand to let go.
            var field = Field(Vector3.zero, ("idsThatFit", new List<IdentificationTag> { plugTag }), ("snapOnContact", false));
            int removed = 0;
            field.OnItemRemoved.AddListener(() => removed++);
            var plug = Body<Snappable>("plug", new Vector3(0, 0, 2), ("identificationTags", new List<IdentificationTag> { plugTag }));
            var hand = Hand(new Vector3(0, 0, 2));
            Engine.Step(1);
            // The hand grabs the plug's Grabbable, reached through the Snappable, and carries it
            // from z = 2 to the field.
            hand.Grab(plug.Grabbable);
            hand.transform.position = Vector3.zero;
            Engine.Step(2);
            Assert.Same(plug, field.touchingSnappable);
            Assert.False(field.IsItemInPlace);
            hand.Release();
            // Releasing inside the field places the item at once, without a step.
            Assert.True(field.IsItemInPlace);

            // Grabbing the placed item again takes it out: the field is emptied, OnItemRemoved
            // fires once and the plug's CurrentSnapField is cleared.
            hand.Grab(plug.Grabbable);
            Assert.False(field.IsItemInPlace);
            Assert.Equal(1, removed);
            Assert.Null(plug.CurrentSnapField);
        }

        [Fact]
        public void ExternalSnapsReleasesAndYeet()
        {
            var field = Field(Vector3.zero);
            // Snapping null is refused with an error. Releasing an empty field is expected to log
            // nothing from ReleaseObject.
            field.ExtSnapObject(null);
            Assert.Contains("Error: Cannot snap a null object to SnapField!", Logs);
            field.ExtReleaseObject();
            Assert.DoesNotContain(Logs, l => l.StartsWith("Snapfield.ReleaseObject"));

            // The ball starts 3 m away, so ExtSnapObject places it without any contact.
            var ball = Body<Snappable>("ball", new Vector3(3, 0, 0));
            field.ExtSnapObject(ball);
            Assert.Same(field, ball.CurrentSnapField);
            var other = Field(new Vector3(0, 2, 0));
            // SnapObjectRemote on a second field takes the ball over, clearing the first field's
            // snappedObject.
            other.SnapObjectRemote(ball); // taken over from the first field
            Assert.Null(field.snappedObject);
            Assert.Same(other, ball.CurrentSnapField);
            var body = ball.GetComponent<Rigidbody>();
            // The body is made kinematic first so the test can show that YEET makes it dynamic
            // again before pushing it.
            body.isKinematic = true;
            other.YEET();
            Assert.False(other.IsItemInPlace);
            Assert.False(body.isKinematic);
            Assert.Equal(-1f, body.velocity.y, 3); // an impulse of mass x 1 downwards
        }

        [Fact]
        public void FarBeamHoversAGrabbableAtADistanceAndPressesAButtonWithTheTrigger()
        {
            // Scaled by 5, the 0.2 m box becomes 1 m, with its near face at z = 4.5.
            var box = Body<Grabbable>("box", new Vector3(0, 0, 5));
            box.transform.localScale = Vector3.one * 5; // a 1 m box, its face at 4.5 m
            var dev = Device(true);
            var hand = Hand(Vector3.zero);
            // The far interactor is added after the hand's load bracket and needs one step before
            // it reports a hit.
            var far = hand.gameObject.AddComponent<SYLERIX_FarInteractor>();
            Engine.Step(1);
            Assert.Same(box, far.FarHoveredInteractable);
            Assert.Same(box, hand.touchedInteractable);
            // A far hover also shows up as the hand's touched interactable, with isFarHover set
            // and the beam's LineRenderer on.
            Assert.True(hand.isFarHover);
            Assert.Equal(4.48f, far.LastHit.Value.distance, 2); // the 2 cm sphere touches the face
            Assert.True(hand.GetComponent<LineRenderer>().enabled);

            // A button at z = 2 now sits in front of the box and takes the beam, so the box is no
            // longer far-hovered.
            var bell = Bell(new Vector3(0, 0, 2));
            int clicks = 0;
            bell.OnClick.AddListener(() => clicks++);
            Engine.Step(1);
            Assert.Null(far.FarHoveredInteractable);
            Assert.Same(bell, far.FarHoveredButton);
            // The analog trigger drives the button face down. Half a squeeze does not click.
            dev.Set(CommonUsages.trigger, 0.5f);
            Engine.Step(1);
            Assert.Equal(0, clicks); // the face at Lerp(0.8, 0, 0.5) of its height
            dev.Set(CommonUsages.trigger, 1f);
            // A full squeeze clicks once.
            Engine.Step(1);
            Assert.Equal(1, clicks);
            Engine.Wait(0.2f);
            // The last haptic impulse on the device is read after the click's feedback has had
            // time to run.
            Assert.Equal(0.1f, dev.impulses[dev.impulses.Count - 1].duration, 4); // a pulse of 1000
        }

        [Fact]
        public void FarPointerModuleClicksAWorldCanvasButtonUnderTheBeam()
        {
            Engine.BeginLoad();
            // The UI path needs a standard EventSystem with SYLERIX_FarPointerInputModule as its
            // input module.
            var events = new GameObject("events");
            events.AddComponent<UnityEngine.EventSystems.EventSystem>();
            events.AddComponent<SYLERIX_FarPointerInputModule>();
            var canvas = new GameObject("canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            // At z = 3 with scale 0.01, the default 100-unit button rect spans 1 m in front of the
            // hand.
            canvas.transform.position = new Vector3(0, 0, 3);
            canvas.transform.localScale = Vector3.one * 0.01f;
            var ok = new GameObject("ok", typeof(RectTransform));
            ok.transform.SetParent(canvas.transform, false);
            ok.AddComponent<UnityEngine.UI.Image>();
            var button = ok.AddComponent<UnityEngine.UI.Button>();
            Engine.EndLoad();
            var seen = new List<string>();
            button.onClick.AddListener(() => seen.Add("click"));
            var dev = Device(true);
            var hand = Hand(Vector3.zero);
            // The far interactor raises its own UI events, recorded in the same list as the
            // button's onClick so their order can be checked.
            var far = hand.gameObject.AddComponent<SYLERIX_FarInteractor>();
            far.OnUIHoverEnter.AddListener(() => seen.Add("hover"));
            far.OnUIClick.AddListener(() => seen.Add("ui click"));
            Engine.Step(1);
            // The beam hits the canvas 3 m out and reports that it is aiming at UI.
            Assert.True(far.IsAimingUI && far.IsBeamOnCanvas);
            Assert.Equal(3f, far.LastHit.Value.distance, 3);

            // Trigger down and then up, one step each, makes the full click.
            dev.Set(CommonUsages.trigger, 1f);
            Engine.Step(1);
            dev.Set(CommonUsages.trigger, 0f);
            Engine.Step(1);
            // Order: the hover starts, the interactor reports the UI click, then the button's own
            // onClick runs.
            Assert.Equal(new[] { "hover", "ui click", "click" }, seen);
            // A UI click must not grab anything.
            Assert.Null(hand.grabbedBaseGrabbable);
        }

        [Fact]
        public void MarkingOutlinesTheMeshAndHoverTintsItByPriority()
        {
            // Asset fills the configuration: marking draws a 3-wide white outline, and hovering
            // swaps in a cyan highlight.
            var cfg = Asset<HighlightingEffectConfiguration>("cfg",
                ("markedSettings", new HighlightingEffectConfiguration.EffectCase
                {
                    effectType = HighlightingEffectConfiguration.EffectType.Outline,
                    outlineConfig = new HighlightingEffectConfiguration.OutlineConfig { outlineWidth = 3, defaultColor = Color.white },
                }),
                ("hoveredInteractableSettings", new HighlightingEffectConfiguration.EffectCase
                {
                    effectType = HighlightingEffectConfiguration.EffectType.Highlight,
                    highlightConfig = new HighlightingEffectConfiguration.HighlightConfig { highlightColor = Color.cyan },
                }));
            Engine.BeginLoad();
            var crate = new GameObject("crate");
            var mesh = crate.AddComponent<MeshRenderer>();
            // The mesh starts with one material on the URP Lit shader, so the swap and restore
            // below can be checked by shader name.
            mesh.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            var item = crate.AddComponent<Interactable>();
            crate.AddComponent<HighlightController>().config = cfg;
            Engine.EndLoad();
            var hc = crate.GetComponent<HighlightController>();

            // The colour passed to MarkObject replaces the configured white.
            hc.MarkObject(Color.red);
            var outline = crate.GetComponent<Outline>();
            Assert.True(outline.enabled);
            Assert.Equal(Color.red, outline.OutlineColor);
            Assert.Equal(3f, outline.OutlineWidth);
            // The outline adds two materials to the mesh's one.
            Assert.Equal(3, mesh.sharedMaterials.Length); // mask and fill drawn over the mesh

            var hand = Hand(Vector3.zero);
            // TouchStart is called directly, with no physics contact. Hover tint takes priority
            // over the mark, so the outline is switched off while hovered.
            hand.TouchStart(item);
            Assert.False(outline.enabled);
            Assert.Equal("Shader Graphs/SimpleHighlightShaderGraph", mesh.sharedMaterial.shader.name);
            Assert.Equal(Color.cyan, mesh.sharedMaterial.GetColor("HighlightColor"));
            // Ending the touch brings back the original shader and turns the outline on again,
            // because the mark is still set.
            hand.TouchEnd();
            Assert.True(outline.enabled);
            Assert.Equal("Universal Render Pipeline/Lit", mesh.sharedMaterial.shader.name);

            hc.UnmarkObject();
            Assert.False(outline.enabled);
            // Unmarking removes the two outline materials, leaving the mesh's own.
            Assert.Single(mesh.sharedMaterials);
            hc.enabled = false;
            // A disabled controller ignores MarkObject.
            hc.MarkObject(Color.red);
            Assert.False(outline.enabled); // no effect while the controller is disabled
        }

        [Fact]
        public void StickForwardAimsTheArcReleaseTeleportsAndSidewaysTurnsAroundTheHead()
        {
            // The floor's top face is at y = 0 and tagged Teleport.
            Floor(0f);
            var (porter, head, dev) = Porter();
            var seen = new List<string>();
            porter.OnTeleportStart.AddListener(() => seen.Add("start"));
            porter.OnTeleportEnd.AddListener((p, q) => seen.Add("end"));
            // Teleporter.OnMove is a static event, so the listener is removed in the finally
            // block. Otherwise it would outlive this test.
            UnityEngine.Events.UnityAction<bool> onMove = m => seen.Add("move " + m);
            Pritatec.Teleporter.Teleporter.OnMove += onMove;
            try
            {
                var origin = GameObject.FindWithTag("PlayerOrigin").transform;
                // Pushing the stick forward starts aiming the arc. Two steps give the arc time to
                // find a landing point.
                dev.Set(CommonUsages.primary2DAxis, new Vector2(0, 1));
                Engine.Step(2);
                // Centring the stick releases the aim and teleports.
                dev.Set(CommonUsages.primary2DAxis, Vector2.zero);
                Engine.Step(1);
                // Thrown at 10 m/s from 1 m under a gravity of 9, in steps of 0.01 s: lands 4.66 m ahead,
                // and the play area goes where the head stands there (offset -0.3, -0.2), 5 cm up.
                Assert.Equal(new Vector3(-0.3f, 0.05f, 4.46f), origin.position, new VectorNear(0.01f));
                Assert.Equal(new[] { "start", "move True", "end" }, seen);
                Engine.Wait(0.32f);
                Assert.Equal("move False", seen[seen.Count - 1]); // 0.3 s later

                // The head's world position is saved so the snap turn can be shown to pivot around
                // it.
                Vector3 headAt = head.position;
                // Pushing the stick sideways snap-turns the origin by 30° about y.
                dev.Set(CommonUsages.primary2DAxis, new Vector2(1, 0));
                Engine.Step(1);
                Assert.Equal(30f, origin.eulerAngles.y, 2);
                // The origin turns around the head, so the head stays where it was to within 1 mm.
                Assert.Equal(headAt, head.position, new VectorNear(0.001f));
            }
            finally { Pritatec.Teleporter.Teleporter.OnMove -= onMove; }
        }

        [Fact]
        public void TeleportRefusesExcludedZonesAndSlopesAndWaitsForAPlayerOrigin()
        {
            var floor = Floor(0f);
            var (porter, _, dev) = Porter();
            var origin = GameObject.FindWithTag("PlayerOrigin");
            Engine.BeginLoad();
            // TeleporterBoundaries marks its child colliders as no-go. The child box is a trigger
            // on layer 2.
            var zone = new GameObject("no-go").AddComponent<Pritatec.Teleporter.TeleporterBoundaries>();
            var box = new GameObject("box") { layer = 2 };
            box.transform.SetParent(zone.transform, false);
            // The box spans z 4.2 to 5.2, which covers the 4.66 m landing point of a forward aim.
            box.transform.position = new Vector3(0, 0, 4.7f);
            box.AddComponent<BoxCollider>().isTrigger = true;
            Engine.EndLoad();
            // Aim repeats the forward-push and centre sequence from the previous test.
            void Aim() { dev.Set(CommonUsages.primary2DAxis, new Vector2(0, 1)); Engine.Step(2); dev.Set(CommonUsages.primary2DAxis, Vector2.zero); Engine.Step(1); }
            Aim();
            // The landing is in the excluded zone, so the origin does not move.
            Assert.Equal(Vector3.zero, origin.transform.position);

            zone.gameObject.SetActive(false);
            // With the zone off, a 10° tilt of the floor is refused as a slope.
            floor.transform.rotation = Quaternion.Euler(10, 0, 0);
            Aim();
            Assert.Equal(Vector3.zero, origin.transform.position);

            // Untagging the origin and making a new Teleporter leaves it nothing tagged
            // PlayerOrigin to find, which it reports as a warning.
            origin.tag = "Untagged";
            Object.Destroy(porter);
            Engine.Step(1);
            // A static local function finds the controller under the untagged origin, so the new
            // Teleporter goes on the same hand.
            hand(origin).gameObject.AddComponent<Pritatec.Teleporter.Teleporter>();
            Engine.Step(1);
            Assert.Contains("Warning: Cannot find Tracking Origin Transform (Object tagged PlayerOrigin)", Logs);
            static SYLERIX_Controller hand(GameObject o) => o.GetComponentInChildren<SYLERIX_Controller>();
        }

        [Fact]
        public void AHandInAPointZoneBlendsToPointAndFallsBackToIdleAfterLeaving()
        {
            Engine.BeginLoad();
            var zone = new GameObject("zone");
            zone.AddComponent<BoxCollider>().isTrigger = true;
            zone.AddComponent<GestureZone>().gesture = GestureController.GESTURE.POINT;
            Engine.EndLoad();
            // The zone moves itself to layer 2, Ignore Raycast, and warns that it did so.
            Assert.Equal(2, zone.layer);
            Assert.Contains(Logs, l => l.StartsWith("Warning: Setting GestureZone zone to layer Ignore Raycast"));
            Device(true);
            var hand = Hand(Vector3.zero);
            Engine.BeginLoad();
            var gestures = hand.gameObject.AddComponent<GestureController>();
            gestures.animator = hand.gameObject.AddComponent<Animator>();
            gestures.pointCursor = new GameObject("cursor");
            Engine.EndLoad();
            // Within 0.6 s the blend reaches full Point with zero Idle, and the point cursor is
            // shown.
            Engine.Wait(0.6f);
            Assert.Equal(GestureController.GESTURE.POINT, gestures.GetGesture());
            Assert.Equal(1f, gestures.animator.GetFloat("Point"), 3);
            Assert.Equal(0f, gestures.animator.GetFloat("Idle"), 3);
            Assert.True(gestures.pointCursor.activeSelf);

            // The hand leaves the zone. The gesture is still Point at 0.06 s and Idle by 0.16 s,
            // so the fall-back has a delay.
            hand.transform.position = new Vector3(0, 3, 0);
            Engine.Wait(0.06f);
            Assert.Equal(GestureController.GESTURE.POINT, gestures.GetGesture());
            Engine.Wait(0.1f);
            Assert.Equal(GestureController.GESTURE.IDLE, gestures.GetGesture());
            Assert.False(gestures.pointCursor.activeSelf);
        }

        [Fact]
        public void HeldObjectClosesTheHandByItsOwnGrabButton()
        {
            var dev = Device(true);
            var hand = Hand(Vector3.zero);
            var gestures = hand.gameObject.AddComponent<GestureController>();
            // The grabbed box names grip as its grab button. The grip and trigger values differ so
            // the reading shows which one is used.
            var box = Body<Grabbable>("box", Vector3.zero, ("grabButton", BaseGrabbable.INTERACTIONBUTTON.Grip));
            Engine.Step(1);
            hand.Grab(box);
            dev.Set(CommonUsages.grip, 0.8f);
            dev.Set(CommonUsages.trigger, 0.3f);
            Engine.Step(1);
            Assert.Equal(0.8f, gestures.grabValue);
            // Changing the held object's grabButton switches the hand value to the trigger on the
            // next step.
            box.grabButton = BaseGrabbable.INTERACTIONBUTTON.Trigger;
            Engine.Step(1);
            Assert.Equal(0.3f, gestures.grabValue);
        }

        [Fact]
        public void HeadNearAWallFadesToBlackByDistance()
        {
            Engine.BeginLoad();
            var head = new GameObject("head");
            // The head is a kinematic body with a trigger sphere at Unity's default 0.5 radius.
            // The wall is on layer 10, the only layer in layerMask.
            head.AddComponent<Rigidbody>().isKinematic = true;
            head.AddComponent<SphereCollider>().isTrigger = true;
            var blackout = head.AddComponent<BlackoutTrigger>();
            blackout.fadeMaterial = new Material(Shader.Find("Unlit/Transparent"));
            blackout.fadeRenderer = new GameObject("fade").AddComponent<MeshRenderer>();
            blackout.layerMask = 1 << 10;
            Engine.EndLoad();
            var wall = new GameObject("wall") { layer = 10 };
            wall.AddComponent<BoxCollider>();
            // The wall's 1 m box spans x 0.1 to 1.1.
            wall.transform.position = new Vector3(0.6f, 0, 0); // its face 0.10 m from the head
            // At that distance the fade material is expected at half alpha with the renderer on.
            Engine.Step(2); // entered, then staying
            Assert.Equal(0.5f, blackout.fadeMaterial.color.a, 4);
            Assert.True(blackout.fadeRenderer.enabled);
            // Moving the wall away clears the fade and hides the renderer.
            wall.transform.position = new Vector3(5, 0, 0);
            Engine.Step(1);
            Assert.Equal(0f, blackout.fadeMaterial.color.a);
            Assert.False(blackout.fadeRenderer.enabled);
        }

        [Fact]
        public void FixedStepFollowsTheHeadsetRateAndControllerOffsetTheVendor()
        {
            // With a headset reported active, SetFixedTimeStep is expected to set the physics step
            // to the headset rate.
            EngineXR.headsetActive = true;
            Make<SetFixedTimeStep>("timing");
            Engine.Wait(1.1f);
            // 1/90 is 0.0111… s, matching the start of the logged message.
            Assert.Equal(1f / 90, Time.fixedDeltaTime, 6);
            Assert.Contains(Logs, l => l.StartsWith("Setting fixedDeltaTime to 0.01111111"));

            Engine.BeginLoad();
            var anchor = new GameObject("anchor").transform;
            var oculus = new GameObject("oculus").transform;
            oculus.localPosition = new Vector3(0, -0.02f, 0.05f);
            oculus.localRotation = Quaternion.Euler(40, 0, 0);
            var offset = new GameObject("offset").AddComponent<ControllerOffset>();
            offset.hand = ControllerOffset.Hand.Left;
            offset.handAnchor = anchor;
            offset.oculusHandOffset = oculus;
            Engine.EndLoad();
            Engine.Step(1);
            // A right-hand controller is ignored by a left-hand ControllerOffset with a log line,
            // and the anchor stays at zero.
            EngineXR.Connect("Oculus Touch Controller", InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Right);
            Assert.Contains("ControllerOffset: Device ignored, Wrong characterisctics", Logs);
            Assert.Equal(Vector3.zero, anchor.localPosition);
            // The matching left controller copies the oculusHandOffset transform's local position
            // and 40° tilt onto the anchor.
            EngineXR.Connect("Oculus Touch Controller", InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Left);
            Assert.Equal(oculus.localPosition, anchor.localPosition);
            Assert.Equal(40f, anchor.localEulerAngles.x, 3);
        }

        [Fact]
        public void WithoutAHeadsetTheSwitcherStartsTheDesktopRigAtStandingHeight()
        {
            Engine.BeginLoad();
            var vr = new GameObject("vr");
            vr.transform.position = new Vector3(2, 0, 3);
            var vrHead = new GameObject("vrHead");
            vrHead.transform.SetParent(vr.transform, false);
            // The VR head starts with the AudioListener, which has to move to the desktop head
            // when the desktop rig is chosen.
            vrHead.AddComponent<AudioListener>();
            var desk = new GameObject("desk");
            desk.AddComponent<MovementModeSelector>();
            var deskHead = new GameObject("deskHead");
            deskHead.transform.SetParent(desk.transform, false);
            var switcher = new GameObject("switcher").AddComponent<XRDesktopSwitcher>();
            switcher.localPlayerVR = vr; switcher.localPlayerHeadVR = vrHead;
            switcher.localPlayerDesktop = desk; switcher.localPlayerHeadDesktop = deskHead;
            // A second switcher is created to show that only one instance survives.
            var second = new GameObject("second").AddComponent<XRDesktopSwitcher>();
            Engine.EndLoad();
            int toDesktop = 0;
            switcher.OnSwitchToDesktop.AddListener(() => toDesktop++);
            Engine.Step(3);
            // The extra switcher removes itself, and Instance points at the first.
            Assert.Null(second.GetComponent<XRDesktopSwitcher>());
            Assert.Same(switcher, XRDesktopSwitcher.Instance);
            Assert.False(vr.activeSelf);
            Assert.True(desk.activeSelf);
            // The desktop rig is placed at the VR rig's x and z.
            Assert.Equal(new Vector3(2, 0.9f, 3), desk.transform.position); // raised by half the 1.8 m StartHeight
            Assert.NotNull(deskHead.GetComponent<AudioListener>());
            Assert.Null(vrHead.GetComponent<AudioListener>());
            Assert.Equal(1, toDesktop);
            // The isFirstRun preference is written as 0 once the first run has been handled.
            Assert.Equal(0, PlayerPrefs.GetInt("isFirstRun", 1));
            Assert.False(switcher.IsVRActive);

            int toVR = 0;
            switcher.OnSwitchToVR.AddListener(() => toVR++);
            // StartXR without a headset fails and logs the error.
            switcher.StartXR();
            Engine.Step(2);
            Assert.Contains("Error: Initializing XR Failed. Check Editor or Player log for details.", Logs);
            Assert.Equal(1, toVR); // no headset: the switch still ends
        }

        [Fact]
        public void TouchGivesHapticAndSoundFeedbackUnlessSomethingIsHeld()
        {
            var dev = Device(true);
            var hand = Hand(new Vector3(0, 5, 0));
            Engine.BeginLoad();
            var feedback = hand.gameObject.AddComponent<SYLERIX_InteractionFeedback>();
            Set(feedback, "hoverSound", AudioClip.Create("tick", 4410, 1, 44100, false));
            Engine.EndLoad();
            // The test uses the second AudioSource on the hand as the feedback speaker.
            var speaker = hand.GetComponents<AudioSource>()[1];
            var held = Body<Grabbable>("held", new Vector3(0, 10, 0));
            Body<Grabbable>("crate", Vector3.zero);
            Engine.Step(1);
            hand.Grab(held);
            hand.transform.position = Vector3.zero;
            // The hand carries "held" onto the crate. While something is held, touching gives no
            // sound.
            Engine.Step(2);
            Assert.Same(held, hand.grabbedBaseGrabbable);
            Assert.False(speaker.isPlaying); // quiet while carrying something

            hand.Release();
            // After release, the crate touch plays the hover sound and sends a haptic pulse.
            Engine.Step(2);
            Assert.True(speaker.isPlaying);
            Assert.Equal(0.01f, dev.impulses[dev.impulses.Count - 1].duration, 4); // hover pulse 100

            // A One Euro filter with min cutoff 1 and beta 0 is a plain low-pass. At dt = 1/90:
            // tau = 1/(2π) ≈ 0.159, alpha = 1/(1 + tau/dt) ≈ 0.0653.
            var filter = new OneEuroFilterVector3(Vector3.zero, 1, 0);
            Assert.Equal(0.0653f, filter.Filter(new Vector3(1, 0, 0), 1 / 90f).x, 4);
            // A zero time step resets the filter to the input instead of dividing by zero.
            Assert.Equal(new Vector3(5, 0, 0), filter.Filter(new Vector3(5, 0, 0), 0f)); // no time: starts over
        }

        [Fact]
        public void SceneHelpersMoveToggleHideAndReturn()
        {
            Engine.BeginLoad();
            var a = new GameObject("a").transform;
            var b = new GameObject("b").transform;
            b.position = new Vector3(0, 0, 2);
            var ping = new GameObject("ping").AddComponent<PingPong>();
            ping.mesh = new GameObject("mesh");
            // The mesh moves between a (z 0) and b (z 2) at speed 0.5. After 1 s the test expects
            // it halfway, at z 1.
            ping.a = a; ping.b = b; ping.speed = 0.5f;
            Engine.EndLoad();
            Engine.Wait(1f);
            Assert.Equal(1f, ping.mesh.transform.position.z, 3);

            var toggle = Make<Pritatec.Toggle>("toggle");
            var fired = new List<string>();
            toggle.stateA.AddListener(() => fired.Add("A"));
            toggle.stateB.AddListener(() => fired.Add("B"));
            // DoToggle alternates A, B. SetStateA fires A and resets the state, so the next
            // DoToggle fires B.
            toggle.DoToggle();
            toggle.DoToggle();
            toggle.SetStateA();
            toggle.DoToggle();
            Assert.Equal(new[] { "A", "B", "A", "B" }, fired);

            var cam = new GameObject("cam") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            // The camera is 1.41 m from the sign horizontally: √(1² + 1²).
            cam.transform.position = new Vector3(1, 1.7f, 1);
            Engine.BeginLoad();
            var marker = new GameObject("marker");
            var sign = new GameObject("sign").AddComponent<MeshRenderer>();
            sign.transform.SetParent(marker.transform, false);
            var hider = sign.gameObject.AddComponent<GazeAttractorHider>();
            Set(hider, "Renderers", new[] { sign });
            Engine.EndLoad();
            Engine.Step(1);
            // Closer than 1.5 m, the renderers listed in the hider's Renderers array are switched
            // off.
            Assert.False(sign.enabled); // 1.41 m away on the ground, closer than 1.5
            // At (2, 1.7, 0) the distance is 2 m, so the sign shows again.
            cam.transform.position = new Vector3(2, 1.7f, 0);
            Engine.Step(1);
            Assert.True(sign.enabled);
        }

        [Fact]
        public void DroppedObjectReturnsTwoSecondsAfterTouchingAResetAreaUnlessGrabbed()
        {
            // The floor's top is at y = 0 and tagged Reset. A 0.2 m ball at rest there has its
            // centre at 0.1.
            var floor = new GameObject("floor") { tag = "Reset" };
            floor.AddComponent<BoxCollider>().size = new Vector3(10, 1, 10);
            floor.transform.position = new Vector3(0, -0.5f, 0);
            var ball = Body<Grabbable>("ball", new Vector3(0, 1, 0));
            ball.gameObject.AddComponent<ReturnToStartPosition>();
            var body = ball.GetComponent<Rigidbody>();
            body.useGravity = true;
            Engine.Wait(1f);
            // It falls 0.9 m under gravity, taking about √(2 × 0.9 / 9.81) ≈ 0.43 s.
            Assert.Equal(0.1f, ball.transform.position.y, 2); // fell and rests on the floor since 0.42 s
            Engine.Wait(1.4f);
            Assert.Equal(0.1f, ball.transform.position.y, 2);
            // By now about 2.46 s have passed, just over two seconds after landing, so the return
            // has happened.
            Engine.Step(3);
            Assert.True(ball.transform.position.y > 0.95f); // back at the start, falling again

            Engine.Wait(1f);
            var hand = Hand(ball.transform.position);
            // The ball is grabbed where it lies. The return is cancelled, so it stays down 2.5 s
            // later.
            hand.Grab(ball);
            Engine.Wait(2.5f);
            Assert.Equal(0.1f, ball.transform.position.y, 2); // grabbing called the return off
        }

        // ---------------- helpers ----------------

        /// <summary>An interactable body on the Interactable layer: a 0.2 m box with a Rigidbody (no gravity) and the component.</summary>
        static T Body<T>(string name, Vector3 at, params (string field, object value)[] fields) where T : Component
        {
            // The load bracket wraps creation and every reflected field set, so the fields are in
            // place before EndLoad.
            Engine.BeginLoad();
            // Layer 8 is the layer the SnapScene script also gives to grabbables.
            var go = new GameObject(name) { layer = 8 };
            go.transform.position = at;
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<BoxCollider>().size = Vector3.one * 0.2f;
            var c = go.AddComponent<T>();
            // Each (field, value) pair is written by name through Set, so a misspelt name shows up
            // in the harness, not at compile time.
            foreach (var (f, v) in fields) Set(c, f, v);
            Engine.EndLoad();
            return c;
        }

        /// <summary>An XR hand: kinematic body, 5 cm trigger sphere, the tracking origin tagged PlayerOrigin.</summary>
        static SYLERIX_XR_Controller Hand(Vector3 at, bool right = true)
        {
            // One PlayerOrigin is shared by all hands in a test, so the teleport tests and Hand
            // agree on the tracking origin.
            var origin = GameObject.FindWithTag("PlayerOrigin") ?? new GameObject("origin") { tag = "PlayerOrigin" };
            Engine.BeginLoad();
            var go = new GameObject(right ? "right" : "left");
            // The world position is set after parenting, so the hand lands at the given point
            // whatever the origin's pose.
            go.transform.SetParent(origin.transform, false);
            go.transform.position = at;
            var c = go.AddComponent<SYLERIX_XR_Controller>();
            c.isRightHand = right;
            // No Rigidbody is added here, so the one read back comes with the controller
            // component.
            go.GetComponent<Rigidbody>().isKinematic = true;
            var s = go.AddComponent<SphereCollider>();
            s.isTrigger = true;
            s.radius = 0.05f;
            Engine.EndLoad();
            return c;
        }

        /// <summary>A sprite VR button: background sprite on the object, the touch sprite on a child.</summary>
        static VRButton Bell(Vector3 at, params (string field, object value)[] fields)
        {
            Engine.BeginLoad();
            var go = new GameObject("bell");
            go.transform.position = at;
            go.AddComponent<SpriteRenderer>();
            var touch = new GameObject("touch").AddComponent<SpriteRenderer>();
            touch.transform.SetParent(go.transform, false);
            var b = go.AddComponent<VRButton>();
            // The touch renderer is set first, so a later pair in fields can replace it, even with
            // null.
            Set(b, "touchSpriteRenderer", touch);
            foreach (var (f, v) in fields) Set(b, f, v);
            Engine.EndLoad();
            return b;
        }

        static GameObject Floor(float y)
        {
            // The box's 1 m height is split around y − 0.5, putting its top face at y.
            var floor = new GameObject("floor") { tag = "Teleport" };
            floor.AddComponent<BoxCollider>().size = new Vector3(40, 1, 40);
            floor.transform.position = new Vector3(0, y - 0.5f, 0);
            return floor;
        }

        /// <summary>A teleporter on the right XR hand at 1 m, the head camera at (0.3, 1.7, 0.2) under the player origin.</summary>
        static (Pritatec.Teleporter.Teleporter, Transform head, EngineXR.Device) Porter()
        {
            var dev = Device(true);
            var hand = Hand(new Vector3(0, 1, 0));
            // The head is a MainCamera parented to the same origin as the hand, so teleporting and
            // turning the origin carry it.
            var head = new GameObject("head") { tag = "MainCamera" };
            head.AddComponent<Camera>();
            head.transform.SetParent(hand.transform.parent, false);
            head.transform.position = new Vector3(0.3f, 1.7f, 0.2f);
            // Each material gets a 1×1 texture named after its use, so a test could tell good from
            // bad by texture name.
            Material Mat(string texture) => new Material(Shader.Find("Unlit")) { mainTexture = new Texture2D(1, 1) { name = texture } };
            var dot = new GameObject("dot");
            dot.AddComponent<MeshRenderer>();
            Engine.BeginLoad();
            var porter = hand.gameObject.AddComponent<Pritatec.Teleporter.Teleporter>();
            porter.playerCamera = head.transform;
            porter.teleporterGood = Mat("good");
            porter.teleporterBad = Mat("bad");
            porter.teleporterDot = dot;
            porter.teleporterRoom = new GameObject("room");
            // Mask 1 is layer 0 only, so the arc hits the Default-layer floor and passes through
            // the layer-8 bodies.
            porter.RaycastLayerMask = 1;
            Engine.EndLoad();
            return (porter, head.transform, dev);
        }

        /// <summary>
        /// Lets Assert.Equal compare vectors within a distance instead of exactly.
        /// </summary>
        sealed class VectorNear : IEqualityComparer<Vector3>
        {
            readonly float tolerance;
            public VectorNear(float tolerance) { this.tolerance = tolerance; }
            /// <summary>
            /// Equal when the difference is no longer than the tolerance, so the bound is
            /// inclusive.
            /// </summary>
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= tolerance;
            /// <summary>
            /// A constant hash means any hash-based lookup falls back to Equals.
            /// </summary>
            public int GetHashCode(Vector3 v) => 0;
        }

        static SnapField Field(Vector3 at, params (string field, object value)[] fields)
        {
            Engine.BeginLoad();
            var go = new GameObject("field");
            go.transform.position = at;
            go.AddComponent<BoxCollider>().isTrigger = true;
            var f = go.AddComponent<SnapField>();
            // The loop variable is called name here because f already holds the SnapField.
            foreach (var (name, v) in fields) Set(f, name, v);
            Engine.EndLoad();
            return f;
        }

        static Pressable Pressable(float depth, params (string field, object value)[] fields)
        {
            // The panel is created outside the bracket. Only the pushable child is built inside
            // it.
            var panel = new GameObject("panel");
            Engine.BeginLoad();
            var go = new GameObject("push");
            go.transform.SetParent(panel.transform, false);
            var p = go.AddComponent<Pressable>();
            // pressDepth is always set before the extra fields, so a later pair in fields could
            // override it.
            Set(p, "pressDepth", depth);
            foreach (var (f, v) in fields) Set(p, f, v);
            Engine.EndLoad();
            return p;
        }

        /// <summary>Sends a Unity message (OnMouseDown…) as the engine does.</summary>
        static void Messages(Component c, string message) =>
            c.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(c, null);

        /// <summary>
        /// Connects a controller named by side, held in hand, with matching characteristics.
        /// </summary>
        static EngineXR.Device Device(bool right) => EngineXR.Connect(right ? "Right Controller" : "Left Controller",
            InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller | (right ? InputDeviceCharacteristics.Right : InputDeviceCharacteristics.Left));
    }
}
