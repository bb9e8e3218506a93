/*
 * Tests parts of the local player's body and nearby helpers, mostly built by hand with Make, Asset
 * and Set rather than with a full room. Frames are advanced with Engine.Step or Engine.Wait, and
 * keys and axes are simulated through EngineInput. Covered here are deleting a grabbed object, the
 * interaction beam's curve, rig placement and hand targets, hinge limits after IK, and a canvas's
 * camera across VR switches. The file also covers flight speeds, two sample utilities, a sample
 * host spawn and the mobile menu button.
 */
using Melritec.Spaces;
using Melritec.Spaces.PlayerMovement;
using Pritatec;
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Part 005: the local body (rigs, IK helpers), flight, object tools and small utilities.</summary>
    public class MelritecSpacesBodyTests : RoomTest
    {
        /// <summary>
        /// A kinematic box two units ahead at head height is clicked and held, which grabs it.
        /// Pressing Delete should raise OnForwardDelete exactly once and release the grab.
        /// </summary>
        [Fact]
        public void AnObjectHeldWithTheMouseIsDeletedWithTheDeleteKey()
        {
            // The Grabbable points at the box's own rigidbody both as the connected body and as
            // the body that receives forces.
            Run(Room(@"
new hotkeys HotkeyManager
set hotkeys.HotkeyManager.muteBool mute
new box BoxCollider Rigidbody Grabbable Deletable
set box.layer 8
set box.Transform.localPosition 0,1.7,2
set box.Rigidbody.isKinematic true
set box.Grabbable.connectedRigidbody box
set box.Grabbable.rbToApplyForceOn box
"));
            int deleted = 0;
            Find<Deletable>().OnForwardDelete += () => deleted++;
            // "down" keeps the mouse button held, so the grab is still in progress when Delete is
            // pressed.
            Host("click box down");
            Assert.True(Find<Grabbable>().IsGrabbed);
            Host("key Delete");
            Assert.Equal(1, deleted);
            Assert.False(Find<Grabbable>().IsGrabbed);
        }

        /// <summary>
        /// The beam is drawn as a quadratic Bezier curve from the hand to the target. Its control
        /// point eases toward the midpoint instead of jumping there.
        /// </summary>
        [Fact]
        public void TheInteractionBeamBendsFromTheHandToItsTarget()
        {
            // With the beam at the origin and the target at (2,0,0), the midpoint is (1,0,0).
            var target = new GameObject("target").transform;
            target.position = new Vector3(2, 0, 0);
            var beam = Make<InteractionBeam>("beam", ("target", target));
            Engine.Step(1);
            var line = beam.GetComponent<LineRenderer>();
            // After one frame the control point has moved Time.deltaTime * lerpRate of the way
            // from the origin to the midpoint.
            var control = Vector3.Lerp(Vector3.zero, new Vector3(1, 0, 0), Time.deltaTime * beam.lerpRate); // lags behind the midpoint
            // The line has 20 points (indices 0 to 19), so point 10 lies at t = 10/19.
            float t = 10 / 19f;
            Assert.Equal(Vector3.zero, line.GetPosition(0));
            Assert.Equal(target.position, line.GetPosition(19));
            // B(t) = (1-t)²·P0 + 2(1-t)t·C + t²·P2, with P0 at the origin, and the x component is
            // compared to four decimals.
            Assert.Equal(((1 - t) * (1 - t) * Vector3.zero + 2 * (1 - t) * t * control + t * t * target.position).x, line.GetPosition(10).x, 4);
        }

        [Fact]
        public void TheLocalBodysHelpersPlaceRigsHandsAndLimitJoints()
        {
            // The desktop rig stands on its capsule's centre: half the height above the start pose.
            var custom = Asset<Melritec.Spaces.Customization.CustomizationSetting>("custom", ("playerStartPose", new Pose(new Vector3(2, 0, 3), Quaternion.identity)));
            // The loader supplies the customization setting whose start pose is (2,0,3).
            Make<Melritec.Spaces.Customization.CustomizationLoader>("customization", ("customizationSetting", custom));
            var desktop = new GameObject("desktop", typeof(CharacterController));
            // A capsule height of 2 puts the desktop rig at y = 1, half the height above the pose.
            desktop.GetComponent<CharacterController>().height = 2;
            var vr = new GameObject("vr");
            var switching = Make<XRDesktopSwitching>("switching", ("localPlayerDesktop", desktop), ("localPlayerVR", vr),
                ("localPlayerRoot", new GameObject("root").transform), ("localPlayerHead", new GameObject("head").transform),
                ("startMenuTransform", new GameObject("startMenu").transform), ("cameraDesktop", new GameObject("cam").AddComponent<Camera>()),
                ("dummyCamera", new GameObject("dummy").AddComponent<Camera>()), ("localHandsController", new GameObject("hands").AddComponent<LocalPlayerHandsController>()));
            // This places both rigs: the desktop rig at (2,1,3) and the VR rig exactly on the pose
            // at (2,0,3).
            switching.InitializeLocalPlayer();
            Assert.Equal(new Vector3(2, 1, 3), desktop.transform.position);
            Assert.Equal(new Vector3(2, 0, 3), vr.transform.position);
            // One frame later the desktop rig is active, the VR rig is off, and the hands
            // controller hides the avatar's hands.
            Engine.Step(1);
            Assert.True(desktop.activeSelf && !vr.activeSelf);
            Assert.True(LocalPlayerHandsController.Instance.hideAvatarHands);

            // The hand target sits on the projection sphere toward its target.
            var sphere = new GameObject("sphere").AddComponent<SphereCollider>();
            // A radius of 0.5 scaled by 0.6 gives a world radius of 0.3, and with the target
            // straight ahead on +z the hand lands at (0,0,0.3).
            sphere.radius = 0.5f;
            sphere.transform.localScale = Vector3.one * 0.6f;
            var target = new GameObject("target");
            target.transform.position = new Vector3(0, 0, 4);
            var hand = Make<HandTargetPositioner>("hand", ("sphereCollider", sphere), ("target", target));
            Engine.Step(1);
            Assert.Equal(new Vector3(0, 0, 0.3f), hand.transform.position);

            // After each IK solve a hinge's limit is applied by the given strength: half way from 120° to 90°.
            Engine.BeginLoad();
            var arm = new GameObject("arm").AddComponent<ArmIK>();
            var joint = new GameObject("joint");
            joint.transform.SetParent(arm.transform);
            var hinge = joint.AddComponent<RotationLimitHinge>();
            hinge.axis = Vector3.right;
            joint.AddComponent<IKLimitEnforcer>().limitStrength = 0.5f;
            Engine.EndLoad();
            // The rotation is set after loading, so the enforcer corrects it on the next frame,
            // after the arm's solve.
            joint.transform.localRotation = Quaternion.Euler(120, 0, 0);
            Engine.Step(1);
            // The remaining angle to 105° about x must be zero to two decimals.
            Assert.Equal(0f, Quaternion.Angle(Quaternion.AngleAxis(105, Vector3.right), joint.transform.localRotation), 2);
        }

        /// <summary>
        /// A world-space canvas must take the VR camera after StartXR and the desktop camera again
        /// after StopXR.
        /// </summary>
        [Fact]
        public void AWorldSpaceCanvasFollowsTheCameraIntoVrAndBackToTheDesktop()
        {
            var desktop = new GameObject("desktop", typeof(CharacterController));
            var desktopCamera = new GameObject("cam").AddComponent<Camera>();
            desktopCamera.transform.SetParent(desktop.transform);
            desktopCamera.tag = "MainCamera";
            var vr = new GameObject("vr");
            vr.SetActive(false);
            // The VR camera carries the screen-fade components, and its rig starts inactive.
            var vrCamera = new GameObject("vrCam", typeof(Camera), typeof(OVRScreenFade), typeof(SYLERIX_Oculus_ScreenFader)).GetComponent<Camera>();
            vrCamera.transform.SetParent(vr.transform);
            // Both cameras are tagged MainCamera, so whichever rig is active provides Camera.main.
            vrCamera.tag = "MainCamera";
            var canvas = new GameObject("panel").AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.worldCamera = desktopCamera;
            var switching = Make<XRDesktopSwitching>("switching", ("localPlayerDesktop", desktop), ("localPlayerVR", vr),
                ("localPlayerRoot", new GameObject("root").transform), ("localPlayerHead", new GameObject("head").transform),
                ("localPlayerHeadParentDesktop", desktopCamera.transform), ("localPlayerHeadParentVR", vrCamera.transform), ("cameraDesktop", desktopCamera),
                ("buttonVR", new GameObject("vrButton")), ("dummyCamera", new GameObject("dummy").AddComponent<Camera>()), ("localHandsController", new GameObject("hands").AddComponent<LocalPlayerHandsController>()));
            switching.StartXR();
            // Three frames are allowed for the switch into VR, and two for the switch back.
            Engine.Step(3);
            Assert.Same(vrCamera, canvas.worldCamera);
            switching.StopXR();
            Engine.Step(2);
            Assert.Same(desktopCamera, canvas.worldCamera);
        }

        /// <summary>
        /// With full forward input for one second the speed reaches 5 (half of 10 u/s). One frame
        /// with shift reaches 10, releasing the input slows it down, and turning movement off stops
        /// it.
        /// </summary>
        [Fact]
        public void TheFlightCameraAcceleratesFliesFasterWithShiftAndSlowsDown()
        {
            Engine.BeginLoad();
            var body = new GameObject("body", typeof(CharacterController));
            var pivot = new GameObject("pivot");
            pivot.transform.SetParent(body.transform);
            var flight = new GameObject("flight").AddComponent<DesktopFlightController>();
            flight.transform.SetParent(pivot.transform);
            // firstPerson is set by reflection to the body's CharacterController, which the flight
            // controller moves.
            Set(flight, "firstPerson", body.GetComponent<CharacterController>());
            Engine.EndLoad();
            var controller = body.GetComponent<CharacterController>();
            EngineInput.SetAxis("Vertical", 1);
            Engine.Wait(1f);
            Assert.Equal(5f, controller.velocity.z, 1); // acceleration 0.5 after a second, 10 u/s at full speed
            EngineInput.Press(KeyCode.LeftShift);
            Engine.Step(1);
            // Shift lifts the speed to 10 within a single frame, compared to whole units.
            Assert.Equal(10f, controller.velocity.z, 0);
            EngineInput.Release(KeyCode.LeftShift);
            EngineInput.SetAxis("Vertical", 0);
            Engine.Step(1);
            Assert.InRange(controller.velocity.z, 1f, 9f); // slowing down, not stopped
            flight.MovementEnabled = false;
            var at = body.transform.position;
            Engine.Step(1);
            // With movement off, the position does not change at all over a frame.
            Assert.Equal(at, body.transform.position);
        }

        /// <summary>
        /// The floor box is 0.2 high and centred at the origin, so its top is at y = 0.1. Feet at
        /// 0.3 count as grounded, while feet at 1 do not.
        /// </summary>
        [Fact]
        public void SampleUtilitiesCheckTheGroundAndLockTheCursor()
        {
            new GameObject("floor").AddComponent<BoxCollider>().size = new Vector3(10, 0.2f, 10);
            var feet = Make<ReadyPlayerMe.Samples.GroundCheck>("feet", ("groundMask", (LayerMask)~0));
            feet.transform.position = new Vector3(0, 0.3f, 0);
            Assert.True(feet.IsGrounded());
            feet.transform.position = new Vector3(0, 1, 0);
            Assert.False(feet.IsGrounded());

            // After one frame the Locked mode is applied and the cursor is hidden.
            Make<ReadyPlayerMe.Samples.MouseCursorLock>("cursor", ("cursorLockMode", CursorLockMode.Locked));
            Engine.Step(1);
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        }
    
        /// <summary>
        /// Started as host, the sample spawner places a player at y = 1 with an x that is a
        /// multiple of 3. Holding W and D for a second then moves it diagonally.
        /// </summary>
        [Fact]
        public void TheFusionSampleHostSpawnsAPlayerThatWalksDiagonallyWithWAndD()
        {
            Run(@"
new prefabs
set prefabs.active false
new prefabs/player NetworkObject CharacterController NetworkCharacterControllerPrototype Player
new spawner BasicSpawner
set spawner.BasicSpawner._playerPrefab.prefab prefabs/player
call spawner.BasicSpawner.StartGame Host
");
            var player = Find<Melritec.Spaces.Player>().transform;
            var start = player.position;
            Assert.Equal(1f, start.y);
            Assert.Equal(0f, start.x % 3f);
            EngineInput.Press(KeyCode.W);
            EngineInput.Press(KeyCode.D);
            Engine.Wait(1f);
            var moved = player.position - start;
            // At 5 u/s along the normalised (1,0,1), each component moves 5/√2 ≈ 3.54 in one
            // second, checked to one decimal.
            Assert.Equal(5f / Mathf.Sqrt(2), moved.x, 1); // 5 u/s along the normalised direction
            Assert.Equal(moved.x, moved.z, 3);
        }
    
        /// <summary>
        /// The mobile menu button opens the main menu on the first click and closes it on the
        /// second.
        /// </summary>
        [Fact]
        public void TheMobileMenuButtonTogglesTheMainMenuInTheStartRoom()
        {
            Run(@"
asset custom CustomizationSetting
new customization CustomizationLoader
set customization.CustomizationLoader.customizationSetting custom
new local LocalPlayer
new welcome WelcomeUI
set welcome.active false
new mainmenu MainMenuUI
new menuButton MenuUIButtonHandler
step
click menuButton/mainMenuButton
");
            // Passing true includes inactive objects, so the menu is found whether it is shown or
            // not.
            var menu = Object.FindObjectOfType<MainMenuUI>(true).gameObject;
            Assert.True(menu.activeSelf);
            Host("click menuButton/mainMenuButton");
            Assert.False(menu.activeSelf);
        }
    }
}
