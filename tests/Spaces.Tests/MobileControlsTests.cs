/*
 * Checks that the touch, mouse and button controls drive the 2D player controller, and that it
 * walks, turns, jumps, sprints and switches motion modes as expected. Each test builds a rig
 * resting on a floor with Player, wires UI controls to it through Controls or Set, and feeds input
 * as pointer events through ExecuteEvents or as key and axis input through EngineInput. It then
 * advances time with Engine.Step or Engine.Wait before asserting positions and angles. The
 * asserted distances follow from the speeds the tests show: 2 m/s walking, 4 m/s sprinting and 1
 * m/s crouching.
 */
using System.Collections.Generic;
using Melritec.Spaces.MobileControls;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 023: the touch and mouse controls, the 2D player controller they drive, and motion modes.</summary>
    public class MobileControlsTests : EngineTest
    {
        /// <summary>A desktop/mobile rig standing on a floor at y 0: controller, 2 m tall capsule, the camera 0.7 m above its centre.</summary>
        static Spaces2DPlayerController Player(Vector3 at)
        {
            // The box is 1 m thick and centred at y -0.5, so its top face is at y 0, and a rig
            // placed at y 1 rests on it.
            var floor = new GameObject("floor").AddComponent<BoxCollider>();
            floor.size = new Vector3(40, 1, 40);
            floor.transform.position = new Vector3(0, -0.5f, 0);
            Engine.BeginLoad();
            var rig = new GameObject("rig");
            rig.transform.position = at;
            // A default CharacterController is 2 m tall and centred on the rig origin, which is
            // why the tests expect y to stay at 1 while the rig walks.
            rig.AddComponent<CharacterController>();
            var head = new GameObject("head").AddComponent<SpacesPlayerCamera>();
            head.transform.SetParent(rig.transform, false);
            head.transform.localPosition = new Vector3(0, 0.7f, 0);
            var player = rig.AddComponent<Spaces2DPlayerController>();
            Engine.EndLoad();
            // One step lets the newly loaded controller run a frame before a test changes its
            // inputs.
            Engine.Step(1);
            return player;
        }

        static T Ui<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        /// <summary>
        /// The event has no EventSystem; it carries only the screen position that the controls
        /// read.
        /// </summary>
        static PointerEventData At(float x, float y) => new PointerEventData(null) { position = new Vector2(x, y) };

        /// <summary>
        /// The stick sits at (500, 300) with its knob and frame images. The MobileWalkInputHandler
        /// on the player feeds the stick into moveInput and the pad into turning. All fields are
        /// set before EndLoad.
        /// </summary>
        static (VirtualThumbstick, VirtualTouchpad, MobileWalkInputHandler) Controls(Spaces2DPlayerController player)
        {
            Engine.BeginLoad();
            var stick = Ui<VirtualThumbstick>("stick", new Vector3(500, 300, 0));
            Set(stick, "_stick", Ui<Image>("knob", Vector3.zero));
            Set(stick, "_frame", Ui<Image>("frame", Vector3.zero));
            var pad = Ui<VirtualTouchpad>("pad", Vector3.zero);
            var walk = player.gameObject.AddComponent<MobileWalkInputHandler>();
            Set(walk, "_walkVirtualStick", stick);
            Set(walk, "_viewPad", pad);
            Set(walk, "_playerController", player);
            Engine.EndLoad();
            return (stick, pad, walk);
        }

        [Fact]
        public void ThumbstickDragWalksThePlayerAndTouchpadDragTurnsIt()
        {
            var player = Player(new Vector3(0, 1, 0));
            var (stick, pad, _) = Controls(player);

            // Pressing at 520 and dragging to 570 gives a moveInput of (0.3, 0). One second at 0.3
            // of the 2 m/s walk speed then moves the rig about 0.6 m along x.
            ExecuteEvents.Execute(stick.gameObject, At(520, 300), ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(stick.gameObject, At(570, 300), ExecuteEvents.dragHandler);
            Engine.Wait(1f);

            Assert.Equal(new Vector2(0.3f, 0), player.moveInput);
            Assert.Equal(0.6f, player.transform.position.x, 1);
            Assert.Equal(1f, player.transform.position.y, 2);

            // The pad turns 0.25° per pixel: the +20 px drag in x gives a yaw of 5°, and the -10
            // px drag in y raises the camera pitch by 2.5°. The step after the press and the step
            // after the drag each give the controller a frame to apply the change.
            ExecuteEvents.Execute(pad.gameObject, At(100, 100), ExecuteEvents.pointerDownHandler);
            Engine.Step(1);
            ExecuteEvents.Execute(pad.gameObject, At(120, 90), ExecuteEvents.dragHandler);
            Engine.Step(1);

            Assert.Equal(5f, player.Rotation, 3);
            Assert.Equal(2.5f, player.CameraRotation.y, 3);
        }

        [Fact]
        public void StickClampsItsValueAndKnobControlsIgnoreUsedOrUnpressedEvents()
        {
            var player = Player(new Vector3(0, 1, 0));
            var (stick, pad, walk) = Controls(player);
            // A 200 px drag is beyond the stick's range, so its value clamps to (1, 0) and the
            // knob stops at 145 px.
            ExecuteEvents.Execute(stick.gameObject, At(520, 300), ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(stick.gameObject, At(720, 300), ExecuteEvents.dragHandler);
            Assert.Equal(new Vector2(1, 0), stick.Value);
            Assert.Equal(new Vector2(145, 0), Get<Image>(stick, "_stick").rectTransform.anchoredPosition); // drawn at most a radius from the touch

            // A pointer-down that was already used is ignored, so the pad never becomes pressed,
            // and the drag that follows is dropped too.
            var used = At(100, 100);
            used.Use();
            ExecuteEvents.Execute(pad.gameObject, used, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(pad.gameObject, At(300, 300), ExecuteEvents.dragHandler);
            Assert.False(pad.IsPressed);
            Assert.Equal(Vector2.zero, pad.Value);

            // While the right mouse button is held, one step at Mouse X = 1 turns the player by
            // 2°.
            EngineInput.SetAxis("Mouse X", 1);
            EngineInput.Press(KeyCode.Mouse1);
            Engine.Step(1);
            Assert.Equal(2f, player.Rotation, 3);

            // Disabling the walk handler clears moveInput at once, without a step. The stick still
            // holds its clamped (1, 0), which the second handler forwards on the next step.
            walk.enabled = false;
            Assert.Equal(Vector2.zero, player.moveInput);
            player.gameObject.AddComponent<SpacesPlayerMobileInputHandler>();
            Set(player.GetComponent<SpacesPlayerMobileInputHandler>(), "_playerController", player);
            Set(player.GetComponent<SpacesPlayerMobileInputHandler>(), "_moveStick", stick);
            Engine.Step(1);
            Assert.Equal(new Vector2(1, 0), player.moveInput);
        }

        [Fact]
        public void PlayerWalksAlongItsYawAtTheSpeedOfItsGaitAndStopsAtWalls()
        {
            var player = Player(new Vector3(0, 1, 0));
            // The wall is 1 m thick and centred at x -3.5, so its face is at x -3, and the 0.5 m
            // capsule radius stops the rig's centre at x -2.5.
            var wall = new GameObject("wall").AddComponent<BoxCollider>();
            wall.size = new Vector3(1, 4, 10);
            wall.transform.position = new Vector3(-3.5f, 1, 0);
            var sprintEvents = new List<bool>();
            player.SprintChanged += c => sprintEvents.Add(c.IsSprinting);

            // At a yaw of 90°, forward input (0, 1) walks along +x, and 0.5 s at 2 m/s reaches x
            // 1.
            player.Rotation = 90;
            player.moveInput = new Vector2(0, 1);
            Engine.Wait(0.5f);
            Assert.Equal(1f, player.transform.position.x, 1);
            Assert.True(player.IsMoving && player.IsOnGround);

            // Sprinting doubles the speed to 4 m/s, so the next 0.5 s adds 2 m.
            player.SprintInput = true;
            Engine.Wait(0.5f);
            Assert.Equal(3f, player.transform.position.x, 1);
            Assert.Equal(4f, player.Velocity.x, 2);

            // Crouching cancels the sprint, which fires SprintChanged with false even though
            // SprintInput stays true. Its 1 m/s adds 0.5 m in the next half second.
            player.CrouchInput = true;
            Engine.Wait(0.5f);
            Assert.Equal(3.5f, player.transform.position.x, 1);
            Assert.Equal(new[] { true, false }, sprintEvents);

            // Facing back, 8 s at 1 m/s would carry the rig past x -4.5, but the wall holds it at
            // -2.5 while it stays on the floor.
            player.Rotation = -90;
            Engine.Wait(8f);
            Assert.Equal(-2.5f, player.transform.position.x, 2);
            Assert.Equal(1f, player.transform.position.y, 2);

            player.ResetMotion();
            Engine.Step(2);
            Assert.False(player.IsMoving);
        }

        [Fact]
        public void PlayerJumpsOnlyFromTheGroundAndTheCameraPitchIsClamped()
        {
            var player = Player(new Vector3(0, 1, 0));
            var events = new List<string>();
            player.Jumped += c => events.Add("jumped");
            player.IsOnGroundChanged += c => events.Add("ground " + c.IsOnGround);

            // The second Jump comes 0.2 s after the first, while the rig is in the air, so it is
            // ignored and only one Jumped event fires.
            player.Jump();
            Engine.Wait(0.2f);
            player.Jump();
            float top = 0;
            // The peak is sampled every frame: the jump lifts the rig's centre about 1 m, to y 2,
            // before it lands back at y 1.
            for (int i = 0; i < 60; i++) { Engine.Step(1); top = Mathf.Max(top, player.transform.position.y); }

            Assert.Equal(2f, top, 1);
            Assert.Equal(1f, player.transform.position.y, 2);
            Assert.Equal(new[] { "jumped", "ground False", "ground True" }, events);

            // While the camera's clampVerticalAngle is set, pitch is clamped at 90° and the head's
            // local rotation follows as a 90° turn about x. With the clamp off, 120° is kept.
            player.CameraRotation += new Vector2(0, 120);
            Assert.Equal(90f, player.CameraRotation.y);
            var head = player.GetComponentInChildren<SpacesPlayerCamera>();
            Assert.True(Quaternion.Angle(Quaternion.Euler(90, 0, 0), head.transform.localRotation) < 0.01f);
            head.clampVerticalAngle = false;
            player.CameraRotation = new Vector2(0, 120);
            Assert.Equal(120f, player.CameraRotation.y);
        }

        [Fact]
        public void WalkModeButtonTogglesSprintWithItsIconAndJumpButtonJumps()
        {
            var player = Player(new Vector3(0, 1, 0));
            Engine.BeginLoad();
            var ui = new GameObject("ui").AddComponent<MobileControlsUI>();
            ui.transform.SetParent(player.transform, false);
            var walkButton = Ui<Button>("walkMode", Vector3.zero);
            var icon = Ui<Image>("icon", Vector3.zero);
            var jump = Ui<Button>("jump", Vector3.zero);
            var walkSprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
            var runSprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
            foreach (var (f, v) in new (string, object)[] { ("_walkModeButton", walkButton), ("_walkModeIcon", icon), ("_walkSprite", walkSprite),
                ("_runSprite", runSprite), ("_jumpButton", jump) }) Set(ui, f, v);
            Engine.EndLoad();
            int jumps = 0;
            player.Jumped += _ => jumps++;
            // Crouch is set first to show that switching to running clears it.
            player.CrouchInput = true;

            // Each click flips SprintInput and swaps the icon between the run and walk sprites. No
            // player field is set on the UI; it sits under the player's transform.
            walkButton.onClick.Invoke();
            Assert.True(player.SprintInput && player.IsSprinting);
            Assert.False(player.CrouchInput);
            Assert.Same(runSprite, icon.sprite);
            walkButton.onClick.Invoke();
            Assert.Same(walkSprite, icon.sprite);
            jump.onClick.Invoke();
            Assert.Equal(1, jumps);
        }

        [Fact] // the player's walking is the motion mode the controller switches
        public void MotionControllerActivatesThePlayersWalkingAndSwitchesItOff()
        {
            // The script gives the MotionController the player itself as its default mode, holds
            // W, and prints the position after each half second. While the mode is null the held
            // key moves nothing, and setting the mode back resumes walking.
            string output = Host(@"
new floor BoxCollider
set floor.BoxCollider.size 40,1,40
set floor.Transform.localPosition 0,-0.5,0
new stick VirtualThumbstick
new pad VirtualTouchpad
new player CharacterController Spaces2DPlayerController MobileWalkInputHandler MotionController
set player.Transform.localPosition 0,1,0
set player.MobileWalkInputHandler._walkVirtualStick stick
set player.MobileWalkInputHandler._viewPad pad
set player.MobileWalkInputHandler._playerController player
set player.MotionController._defaultMode player
step
print player.Spaces2DPlayerController.IsActive
call EngineInput.Press W
wait 0.5
print player.Transform.position
call player.MotionController.SetMotionMode null
wait 0.5
print player.Spaces2DPlayerController.IsActive
print player.Transform.position
call player.MotionController.SetMotionMode player
wait 0.5
print player.Transform.position");

            Assert.Contains("player.Spaces2DPlayerController.IsActive = True", output);
            Assert.Contains("player.Spaces2DPlayerController.IsActive = False", output);
            // Only position lines with x 0 match, and the group captures z, the axis that W walks
            // along at yaw 0.
            var z = System.Text.RegularExpressions.Regex.Matches(output, @"position = \(0(?:\.0+)?, [\d.]+, ([\d.]+)\)");
            Assert.Equal(3, z.Count);
            float first = float.Parse(z[0].Groups[1].Value), stopped = float.Parse(z[1].Groups[1].Value), again = float.Parse(z[2].Groups[1].Value);
            Assert.Equal(1f, first, 1); // 2 m/s for 0.5 s
            Assert.Equal(first, stopped); // the held W no longer moves it
            Assert.Equal(first + 1f, again, 1);
        }
    }
}
