/*
 * Tests whiteboard drawing, focusing a board, spawning networked pens and boards from room
 * placeholders, and screen sharing. Each test builds a scene from a script string passed through
 * Workspace to Host. It then drives the components directly or through Host script lines and
 * checks found objects, logged messages, and private fields read by reflection. BoardScene and
 * ScreenScene are the shared scenes. Mouse moves the engine's simulated mouse and steps one frame.
 * RaiseNewRoomLoaded fires the room event by hand, because the scenes switch the RoomController
 * component off. Vector3Comparer gives equality within a tolerance for vectors that made a round
 * trip through screen coordinates.
 */
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.DesktopFocus;
using Melritec.Spaces.Drawing;
using Pritatec;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Part 005: whiteboards, pens and strokes, the desktop focus on a board, screen sharing.</summary>
    public class SpacesWhiteboardTests : PlatformTest
    {
        /// <summary>
        /// A board 3 m ahead (its stroke prefab also in Resources as the saved 2D stroke), a red pen that is its screen
        /// drawer, the desktop focus with its camera and the focus view 1 m before the board, hotkeys and the board's focus.
        /// </summary>
        const string BoardScene = @"
new prefabs
call prefabs.SetActive false
new prefabs/stroke NetworkObject WorkspaceObject Draw Grabbable
set prefabs/stroke.WorkspaceObject._workspaceObjectType DrawLine2D
new prefabs/stroke/tip SetupDraw SphereCollider Rigidbody
set prefabs/stroke/tip.SphereCollider.radius 0.05
set prefabs/stroke/tip.Rigidbody.isKinematic true
call Resources.Add ""Drawing/2D Draw"" prefabs/stroke
asset dark Material
set dark.color 0.1,0.1,0.1,1
new rooms RoomController
set rooms.RoomController.enabled false
new hotkeys HotkeyManager
new cam Camera
set cam.tag MainCamera
new focus DesktopFocusManager
set focus.DesktopFocusManager.desktopCamera cam
new dialog ConfirmDialog
new dialog/canvas Canvas
new board Interactable WhiteboardController Board BoxCollider
set board.Transform.localPosition 0,1.5,3
set board.BoxCollider.size 2,1,0.02
set board.BoxCollider.isTrigger true
set board.WhiteboardController.board board
set board.WhiteboardController.confirmDialog dialog
set board.WhiteboardController.darkBackground dark
new board/pen NetworkObject Drawer Grabbable Rigidbody
set board/pen.Drawer.drawPrefab prefabs/stroke
set board/pen.Drawer.color 1,0,0,1
set board.WhiteboardController.drawerList board/pen
new board/screen ScreenDrawing
set board/screen.ScreenDrawing.drawer board/pen
set board/screen.ScreenDrawing.board board
new board/screen/view
set board/screen/view.Transform.localPosition 0,0,-1
set board/screen.ScreenDrawing.focusView board/screen/view
set board.WhiteboardController.screenDrawing board/screen
new board/focus WhiteboardFocusManager
set board/focus.WhiteboardFocusManager.whiteboardController board
set board/focus.WhiteboardFocusManager.screenDrawing board/screen
new board/handle Grabbable
set board/focus.WhiteboardFocusManager.grabHandle board/handle
new mouse SYLERIX_Mouse_Controller
";

        /// <summary>
        /// Projects a world point through the given camera to a screen position and holds or
        /// releases the left button there. It then advances one frame so components read the new
        /// input. A run of calls with down set therefore reads as one held drag.
        /// </summary>
        static void Mouse(Camera cam, Vector3 world, bool down)
        {
            EngineInput.mousePosition = cam.WorldToScreenPoint(world);
            if (down) EngineInput.Press(KeyCode.Mouse0); else EngineInput.Release(KeyCode.Mouse0);
            Engine.Step();
        }

        [Fact] // with the board in focus the mouse draws a stroke in the pen's colour; it is saved and restored
        public void MouseDrawsAStrokeOnTheFocusedBoardThatIsSavedAndRestored()
        {
            Host(Workspace(BoardScene));
            var screen = Find<ScreenDrawing>();
            // ScreenTouch switches the screen drawing into focus, so the focus camera should then
            // be the enabled one and the scene's main camera "cam" should be off.
            screen.ScreenTouch();
            var cam = screen.FocusCamera;
            Assert.Equal((true, false), (cam.enabled, Find<Camera>("cam").enabled));
            // The focus view sits at local 0,0,-1 under the board at 0,1.5,3, so the camera is
            // expected at 0,1.5,2, one metre in front of the board.
            Assert.Equal(new Vector3(0, 1.5f, 2), cam.transform.position);

            // Every point uses z 2.99, the front face of the board's collider (centre z 3, depth
            // 0.02, so it spans 2.99 to 3.01). The drag opens with a press at x -0.5, y 1.5.
            Mouse(cam, new Vector3(-0.5f, 1.5f, 2.99f), true);
            // Four held moves step x by 0.2 and y by 0.05: (-0.3,1.55), (-0.1,1.6), (0.1,1.65),
            // (0.3,1.7).
            for (int i = 1; i <= 4; i++) Mouse(cam, new Vector3(-0.5f + 0.2f * i, 1.5f + 0.05f * i, 2.99f), true);
            // The release at (0.5,1.7) ends the stroke. The expected count of 5 shows that the
            // release adds no point; if it did, the last offset would be 1.0,0.2,0.
            Mouse(cam, new Vector3(0.5f, 1.7f, 2.99f), false);
            var stroke = Find<Draw>();
            Assert.True(stroke.DrawIsFinished);
            Assert.Equal(5, stroke.PointCount);
            Assert.Equal(Color.red, Get<LineRenderer>(stroke, "lineRenderer").startColor);
            // Index 4 is the last held move (0.3,1.7) minus the first point (-0.5,1.5), which
            // gives 0.8,0.2,0. The 0.01 tolerance absorbs rounding from the trip through screen
            // coordinates.
            Assert.Equal(new Vector3(0.8f, 0.2f, 0), stroke.drawingPoints[4], new Vector3Comparer(0.01f)); // relative to the first point

            var saved = stroke.GetComponent<WorkspaceObject>().GetProperties();
            // The saved colour is an RGBA hex string, so pure red reads "#FF0000FF", and the saved
            // point count stays 5.
            Assert.Equal(("#FF0000FF", 5), (saved.drawProperties.CurrentColor, saved.drawProperties.PointCount));
            Assert.Contains(saved.id, WorkspaceController.workspaceObjectsById.Keys);
            // The original stroke's id is still registered, and a restore that repeats a
            // registered id is skipped with a warning (see the workspace tests). The copy's id is
            // cleared so that it is not taken for the existing stroke.
            saved.id = 0;
            MediaController.Instance.CreateWorkspaceObject(saved, true);
            Engine.Step(2);
            // Single demands exactly one Draw besides the original, so a skipped or doubled
            // restore fails here.
            var restored = Object.FindObjectsOfType<Draw>().Single(d => d != stroke);
            Assert.Equal(stroke.drawingPoints, restored.drawingPoints);
            Assert.Equal((5, 5, Color.red), (restored.PointCount, Get<LineRenderer>(restored, "lineRenderer").positionCount, restored.CurrentColor));
            Assert.Same(Find<Board>(), restored.ProjectionBoard); // back on the board, without the free stroke's collider
            Assert.Null(restored.GetComponent<BoxCollider>());

            // Disabling the desktop focus swaps the cameras back and stops the pen from acting as
            // the screen drawer.
            Find<DesktopFocusManager>().DisableFocus();
            Assert.Equal((false, true, false), (cam.enabled, Find<Camera>("cam").enabled, Find<Drawer>().IsScreenDrawer));
        }

        [Fact] // a saved stroke longer than a stroke can hold is cut with a warning
        public void RestoredStrokeIsCutToItsCapacity()
        {
            Host(Workspace(BoardScene));
            // Builds MaxDrawPoints + 3 points along x (x = 0, 1, 2, …) with a matching declared
            // count, so only the capacity limit can shorten the stroke. "#00FF00FF" is opaque
            // green.
            var props = new DrawProperties { CurrentColor = "#00FF00FF", PointCount = Draw.MaxDrawPoints + 3,
                DrawPoints = Enumerable.Range(0, Draw.MaxDrawPoints + 3).Select(i => new DrawPoint { localPosition = new Vector3(i, 0, 0) }).ToArray() };
            // The properties carry no id and nothing was drawn before, so this restored stroke is
            // the only Draw that Find can return. Two frames let it spawn.
            MediaController.Instance.CreateWorkspaceObject(new WorkspaceObjectProperties { type = WorkspaceObject.WorkspaceObjectType.DrawLine2D, name = "line", drawProperties = props }, true);
            Engine.Step(2);
            var draw = Find<Draw>();
            Assert.Contains("Warning: Maximum supported Drawpoint length exceeded! Not all drawpoints could be restored.", Logs);
            // Both the declared count and the point list are cut to exactly MaxDrawPoints.
            Assert.Equal((Draw.MaxDrawPoints, Draw.MaxDrawPoints, Color.green), (draw.PointCount, draw.drawingPoints.Count, draw.CurrentColor));
            // Restored without touching a board, the stroke stays grabbable.
            Assert.True(draw.GetComponent<Grabbable>().IsInteractable);
            Assert.Equal(new Vector3(1, 0.001f, 0.001f), draw.GetComponent<BoxCollider>().size); // a free stroke gets a thin collider
        }

        [Fact] // background and lighting swap the board's material and shader; erase and move mode set every stroke's handle
        public void BoardSwapsItsLookAndSetsItsStrokesModes()
        {
            Host(Workspace(BoardScene));
            var board = Find<WhiteboardController>();
            // The first swap moves from the default background to Dark and assigns the scene's
            // "dark" material. That material's colour 0.1,0.1,0.1 also becomes the record camera's
            // background.
            board.SwapBackgroundColor();
            Assert.Equal((WhiteboardController.BackgroundColor.Dark, "dark"), (board.backgroundColor, board.boardBackground.sharedMaterial.name));
            Assert.Equal(new Color(0.1f, 0.1f, 0.1f, 1), board.recordCamera.backgroundColor);
            // Swapping the lighting changes the board material's shader to the render pipeline's
            // unlit one.
            board.SwapLightingType();
            Assert.Equal("Universal Render Pipeline/Unlit", board.boardBackground.sharedMaterial.shader.name);

            // Starts a line through the board's pen at z 2.99, inside the board's trigger
            // collider. Three frames let the stroke spawn and meet the board.
            Find<ScreenDrawing>().drawer.StartLine(new Vector3(0, 1.5f, 2.99f));
            Engine.Step(3);
            var stroke = Find<Draw>();
            Assert.Same(board.board, stroke.ProjectionBoard); // it touched the board
            Assert.Contains(stroke, board.board.drawList);
            Assert.False(stroke.GetComponent<Grabbable>().IsInteractable); // a board stroke is held only to move or erase it
            // Erase mode turns on erasure for the strokes in the board's draw list and makes their
            // grab handles interactable. Toggling erase off and then turning move mode on clears
            // erasure but keeps the stroke grabbable.
            board.ToggleEraseMode();
            Assert.True(stroke.EnableErasure && stroke.GetComponent<Grabbable>().IsInteractable);
            board.ToggleEraseMode();
            board.ToggleMoveMode();
            Assert.False(stroke.EnableErasure);
            Assert.True(stroke.GetComponent<Grabbable>().IsInteractable);
        }

        [Fact] // a mouse hovering the board and letting go of the grip focuses it; grabbing and hotkeys are off until it closes
        public void FocusOnTheBoardTurnsOffGrabbingAndHotkeysUntilClosed()
        {
            Host(Workspace(BoardScene));
            var focus = Find<WhiteboardFocusManager>();
            var mouse = Find<SYLERIX_Mouse_Controller>();
            // Hovering with the mouse controller shows the focus highlight mesh. The unnumbered
            // line after the assert reads the controller's private OnGripUp delegate by reflection
            // and invokes it, which stands in for letting go of the grip.
            focus.OnHover(mouse, focus.interactable);
            Assert.True(focus.meshRenderer.enabled);
            ((System.Action)typeof(SYLERIX_Controller).GetField("OnGripUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(mouse))();

            // Once focused, the board stops being interactable, the dialog's canvas renders
            // through the focus camera, hotkeys are off and the pen draws on the screen.
            Assert.True(focus.isFocusActive);
            Assert.False(focus.interactable.IsInteractable);
            Assert.Same(Find<DesktopFocusManager>().FocusCamera, Find<Canvas>("canvas").worldCamera);
            Assert.False(HotkeyManager.Instance.HotkeysEnabled);
            Assert.True(Find<Drawer>().IsScreenDrawer);

            // The Host script clicks the focus manager's close button by its path and then steps
            // two frames.
            Host("click board/focus/closeFocusButton\nstep 2");
            Assert.False(focus.isFocusActive);
            Assert.True(HotkeyManager.Instance.HotkeysEnabled);
            Assert.True(focus.grabHandle.IsInteractable);
            Assert.True(focus.interactable.IsInteractable); // the board can be hovered and focused again
            focus.ResetFocus(); // closing twice changes nothing
            Assert.True(HotkeyManager.Instance.HotkeysEnabled);
        }

        /// <summary>
        /// Reads the private OnNewRoomLoaded delegate from the RoomController instance and invokes
        /// it. If nothing has subscribed, the delegate is null and invoking it throws, so the
        /// spawners must already be set up.
        /// </summary>
        static void RaiseNewRoomLoaded() =>
            ((System.Action)typeof(RoomController).GetField("OnNewRoomLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(RoomController.instance))();

        [Fact] // through Host: a new room's pen and board placeholders get networked ones, the pen in its colour
        public void RoomPlaceholdersGetNetworkedPensAndBoardsFromHost()
        {
            Host(Workspace(@"
new rooms RoomController
set rooms.RoomController.enabled false
new prefabs
call prefabs.SetActive false
asset penPaint Material
set penPaint.name Pen
new prefabs/pen NetworkObject Drawer Grabbable Rigidbody
new prefabs/pen/body MeshRenderer
set prefabs/pen/body.MeshRenderer.sharedMaterial penPaint
new prefabs/board NetworkObject
new pens DrawingPenSpawner
set pens.DrawingPenSpawner._2DPenColorChangeablePrefab prefabs/pen
new boards WhiteboardSpawner
set boards.WhiteboardSpawner.WhiteboardPrefab prefabs/board
new penPlace DrawingPen
set penPlace.DrawingPen.allowColorChange true
set penPlace.DrawingPen.color 0,0,1,1
set penPlace.Transform.localPosition 1,1,1
set penPlace.Transform.localScale 2,2,2
new boardPlace Whiteboard MeshRenderer
set boardPlace.Transform.localPosition 0,1.5,5
set boardPlace.Transform.localScale 3,1,1
"));
            // The placeholder sits at 1,1,1 with scale 2 and colour blue. The spawned pen takes
            // over its position, scale and colour, and the material on its body is tinted blue as
            // well.
            RaiseNewRoomLoaded();
            var pen = Object.FindObjectsOfType<Drawer>().Single();
            Assert.Equal((new Vector3(1, 1, 1), new Vector3(2, 2, 2), Color.blue), (pen.transform.position, pen.transform.localScale, pen.color));
            Assert.Equal(Color.blue, pen.GetComponentInChildren<MeshRenderer>().materials[0].color);
            // Instantiate names copies with "(Clone)", so the board's networked copy is found as
            // "board(Clone)". It takes its placeholder's position 0,1.5,5 and scale 3,1,1.
            var board = Object.FindObjectsOfType<global::Fusion.NetworkObject>().Single(o => o.name == "board(Clone)");
            Assert.Equal((new Vector3(0, 1.5f, 5), new Vector3(3, 1, 1)), (board.transform.position, board.transform.localScale));

            // A large board and a 3D pen select other prefab fields. Once those fields are
            // cleared, the second room load logs one error for each and aborts.
            Find<Whiteboard>().size = Whiteboard.Size.Large;
            Find<DrawingPen>().mode = DrawingPen.Mode._3D;
            Set(Find<DrawingPenSpawner>(), "_3DPenColorChangeablePrefab", null); // the scene leaves these empty
            Set(Find<WhiteboardSpawner>(), "WhiteboardLargePrefab", null);
            RaiseNewRoomLoaded();
            Assert.Contains("Error: No prefab for drawing pen found, abort.", Logs);
            Assert.Contains("Error: No prefab for whiteboard found, abort.", Logs);
            // With the runner's GameObject destroyed, a manual spawn finds no runner and only
            // warns.
            Object.DestroyImmediate(Find<global::Fusion.NetworkRunner>().gameObject);
            Find<WhiteboardSpawner>().SpawnManually();
            Assert.Contains("Warning: WhiteboardSpawner: no NetworkRunner found, cannot spawn whiteboard.", Logs);
        }

        /// <summary>A fixed screen of size 2 with its VR start button, the auto-spawner and the networked screen prefab.</summary>
        const string ScreenScene = @"
new rooms RoomController
set rooms.RoomController.enabled false
new prefabs
call prefabs.SetActive false
new prefabs/recorder uWindowCaptureRecorder
new prefabs/screen NetworkObject ScreenSharingAutoSpawnSetupController ScreenSharingController
new prefabs/screen/cam Camera
new prefabs/screen/emitter SpacesEmitterMenu
new prefabs/screen/button VRButton
new prefabs/screen/button/text TextMeshPro
set prefabs/screen.ScreenSharingAutoSpawnSetupController.startButton prefabs/screen/button
set prefabs/screen.ScreenSharingController.EmitterMenu prefabs/screen/emitter
set prefabs/screen.ScreenSharingController.RecorderPrefab prefabs/recorder
new spawner ScreenSharingAutoSpawner
set spawner.ScreenSharingAutoSpawner.screenSharingAutoSpawnPrefab prefabs/screen
new fixed SpacesFixedScreenSharingScreen
set fixed.SpacesFixedScreenSharingScreen.size 2
set fixed.Transform.localPosition 0,2,6
new fixed/button
set fixed/button.Transform.localPosition 1,-1,0
set fixed.SpacesFixedScreenSharingScreen.vrStartButton fixed/button
";

        [Fact] // each fixed screen gets a networked screen turned to face the room, sized for every peer; its button starts sharing
        public void FixedScreensGetNetworkedScreensThatShareTheDesktop()
        {
            Host(Workspace(ScreenScene));
            // The room event makes the auto-spawner create a networked screen for the fixed
            // screen. Two frames let that screen set itself up.
            RaiseNewRoomLoaded();
            Engine.Step(2);
            var setup = Find<ScreenSharingAutoSpawnSetupController>();
            var sharing = setup.GetComponent<ScreenSharingController>();
            Assert.Equal(new Vector3(0, 2, 6), setup.transform.position);
            // A yaw of 180 degrees, checked to three decimals, turns the spawned screen to face
            // the room.
            Assert.Equal(180f, setup.transform.eulerAngles.y, 3);
            // The scale of 2,2,2 follows the fixed screen's size of 2. The camera's orthographic
            // size is expected to be 1.62.
            Assert.Equal((new Vector3(2, 2, 2), 1.62f), (sharing.transform.localScale, sharing.GetComponentInChildren<Camera>(true).orthographicSize));
            var button = setup.GetComponentInChildren<VRButton>();
            // The button takes the world position of the fixed screen's start button: 0,2,6 plus
            // the local 1,-1,0 gives 1,1,6.
            Assert.Equal((new Vector3(1, 1, 6), "Screensharing"), (button.transform.position, button.GetComponentInChildren<TMPro.TextMeshPro>().text));

            // the spawning peer shares at once: a recorder, the desktop menu, no receiver
            var recorder = sharing.GetComponentInChildren<uWindowCaptureRecorder>();
            Assert.NotNull(recorder);
            Assert.Equal((true, false), (Get<SpacesEmitterMenu>(sharing, "EmitterMenu").gameObject.activeSelf, Get<GameObject>(sharing, "Receiver").activeSelf));
            button.OnClick.Invoke(); // again: the recorder's desktop is toggled off
            Assert.False(recorder.enabled);
            // Toggling desktop 1 from the emitter menu turns recording back on with desktop index
            // 1.
            Get<SpacesEmitterMenu>(sharing, "EmitterMenu").ToggleDesktopConnection(1);
            Assert.Equal((true, 1), (recorder.enabled, recorder.DesktopIndex));

            // Cancelling removes the recorder within a frame and shows the receiver again.
            // DestroySetup then despawns the auto-spawned screen, and Unity's == reports the
            // destroyed component as null.
            sharing.CancelScreenShare();
            Engine.Step();
            Assert.Null(sharing.GetComponentInChildren<uWindowCaptureRecorder>());
            Assert.True(Get<GameObject>(sharing, "Receiver").activeSelf);
            sharing.DestroySetup();
            Engine.Step(2);
            Assert.True(setup == null);
        }

        [Fact] // participants may not share when the customization forbids it; a fixed screen is never despawned
        public void SharingIsRefusedToParticipantsWhenForbiddenAndFixedScreensStay()
        {
            Host(Workspace(ScreenScene + "new popup2 InfoPopup"));
            // Make builds a sharing controller outside the auto-spawner, filling its private
            // EmitterMenu, Receiver and infoText fields. The test expects such a controller to
            // count as a fixed screen.
            var fixedScreen = Make<ScreenSharingController>("fixedSharing", ("EmitterMenu", Make<SpacesEmitterMenu>("menu")), ("Receiver", new GameObject("receiver")), ("infoText", new GameObject("info")));
            Assert.True(fixedScreen.isFixedScreenSharingScreen);
            // With no app user role set, sharing is allowed.
            Assert.True(ScreenSharingController.CheckSharingPermission());

            // A user whose event role is "participant" is refused while the customization forbids
            // sharing for participants.
            LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser
                { uuid = "p1", event_user = new Melritec.Spaces.Platform.SpacesPlatformClient.EventUser { event_role = "participant" } });
            Assert.False(ScreenSharingController.CheckSharingPermission());
            // A refused start logs an error and leaves the receiver showing.
            fixedScreen.InitScreenShare();
            Assert.Contains("Error: No permission for screensharing.", Logs);
            Assert.True(Get<GameObject>(fixedScreen, "Receiver").activeSelf);
            Melritec.Spaces.Customization.CustomizationLoader.Instance.customizationSetting.allowScreensharingForParticipants = true;
            Assert.True(ScreenSharingController.CheckSharingPermission());

            fixedScreen.DestroySetup();
            Engine.Step(2);
            // Unlike the spawned screen in the previous test, this one is still alive two frames
            // after DestroySetup.
            Assert.True(fixedScreen != null);
        }

        /// <summary>Compares vectors within a tolerance.</summary>
        sealed class Vector3Comparer : System.Collections.Generic.IEqualityComparer<Vector3>
        {
            /// <summary>
            /// The tolerance is the largest allowed length of the difference vector.
            /// </summary>
            readonly float tolerance;
            public Vector3Comparer(float tolerance) { this.tolerance = tolerance; }
            /// <summary>
            /// For example, 0.8,0.2,0 and 0.805,0.2,0 differ by a length of 0.005, which is within
            /// 0.01.
            /// </summary>
            public bool Equals(Vector3 a, Vector3 b) => (a - b).magnitude <= tolerance;
            /// <summary>
            /// Equality within a tolerance cannot be matched by a hash built from the values,
            /// because near vectors could hash apart. Every vector therefore returns 0, and
            /// Assert.Equal decides through Equals.
            /// </summary>
            public int GetHashCode(Vector3 v) => 0;
        }
    }
}
