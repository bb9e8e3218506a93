/*
 * Drives the application through script lines passed to App, such as click, wait, type, key, call,
 * set, new and print, and checks both the returned log and the live scene objects. The first test
 * stays in one multi-user workspace session. It places a whiteboard and a shared-screen spot while
 * the room loads, then goes through chat, mic mute, an emote, drawing and deleting the board, and
 * screen sharing, so each step relies on the state the previous one left. The second test signs in
 * with the host role, switches on push-to-talk on the touch rig, and checks mute-all and the
 * host's chat command list.
 */
using Melritec.Spaces.Chat;
using Melritec.Spaces.DesktopFocus;
using Melritec.Spaces.Drawing;
using Melritec.Spaces.Emote;
using Melritec.Spaces.Voice;
using Photon.Voice.Fusion;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Text chat, voice and emote controls, whiteboard and shared screen in the application's first scene.</summary>
    public class AppSceneControlsTests : AppTest
    {
        /// <summary>From the main menu into a room with others; the lines run while the room loads.</summary>
        string Enter(string page, string entry, string roomLines = "") => App($"click menu/button_{page}\nwait 0.5\nclick {entry}\n"
            + $"click menu/roomEnteringPopup/enterMultiUserButton\nwait 2.5\n{roomLines}wait 4\n");
        /// <summary>
        /// Sends the text as typed with Return, so a text starting with a slash reaches the chat as
        /// a command.
        /// </summary>
        static string Say(string text) => $"type playerMenu/chatPanel/inputField {text}\nkey Return\n";
        /// <summary>
        /// The printed value comes back in the log as "messageLog.TextMeshProUGUI.text = …", which
        /// is the form the chat asserts search for.
        /// </summary>
        const string ChatLog = "print playerMenu/chatPanel/messageLog.TextMeshProUGUI.text\n";

        [Fact]
        public void AUserChatsMutesSendsAnEmoteDrawsOnAWhiteboardDeletesItAndPlacesASharedScreen()
        {
            // Gives the signed-in user one workspace, so entry #0 exists on the workspaces page
            // that Enter clicks.
            Workspace(SignedIn("Paul"), "Atelier");
            // These lines run after the 2.5 s wait, while the room loads. They add a whiteboard
            // spot at (0,1.6,3) and a shared-screen spot at (3,2,6), with a child button wired as
            // its VR start button. Later steps address the spawned results as whiteboard(Clone)
            // and sharedScreen(Clone).
            string log = Enter("Workspaces", "menu/content_Workspaces/workspacePage/workspacesHolder/#0/openWorkSpacePopupButton",
                "new boardPlace Whiteboard MeshRenderer\nset boardPlace.Transform.localPosition 0,1.6,3\n"
                + "new screenPlace SpacesFixedScreenSharingScreen\nset screenPlace.Transform.localPosition 3,2,6\nnew screenPlace/button\n"
                + "set screenPlace.SpacesFixedScreenSharingScreen.vrStartButton screenPlace/button\n");
            Assert.Contains("[MegaphoneSubscriptionManager] Subscribing to group 2", log);
            // Groups must be exactly one byte, 2, so the voice client is in no other interest
            // group.
            Assert.Equal(new byte[] { 2 }, Find<FusionVoiceClient>().Client.Groups);

            // The first Return opens the chat panel. The greeting and the /help command are then
            // sent in that order before the log is printed.
            log = App("key Return\n" + Say("Hallo zusammen") + Say("/help") + ChatLog);
            Assert.True(ChatController.Instance.ChatVisible);
            // Carriage returns are stripped so that the "\n" in the expected text matches whatever
            // line endings the log uses.
            Assert.Contains("messageLog.TextMeshProUGUI.text = Paul: Hallo zusammen\n", log.Replace("\r", ""));
            // The same /help that lists commands for a host is refused here, because this user
            // signed in without a role.
            Assert.Contains("Command ignored: User is not a host", log);

            var recorder = Find<FusionVoiceClient>().PrimaryRecorder;
            App("click voiceControls/mic/muteButton\nwait 0.2"); // the assistant's voice coordinator mutes after 0.1 s of silence
            Assert.False(recorder.TransmitEnabled);
            App("click voiceControls/mic/muteButton\nwait 0.2");
            Assert.True(recorder.TransmitEnabled);

            // Escape opens the player menu. The first emote is picked, one step lets it spawn, and
            // the second Escape closes the menu again.
            App("key Escape\nclick playerMenu/menuPanel/emotes/content/#0\nstep\nkey Escape");
            var emote = Object.FindObjectOfType<EmoteBehaviour>();
            var cam = Camera.main.transform;
            // The emote must sit 0.2 m along the camera's forward axis, within 1 cm.
            Assert.InRange(Vector3.Distance(cam.position + cam.forward * 0.2f, emote.transform.position), 0f, 0.01f); // before the eyes in first person
            Assert.Equal("emoteWave", emote.GetComponentInChildren<UnityEngine.UI.Image>().sprite.name);

            // The pointer goes down at x 600, passes 960 and ends at 1300 before it is released,
            // one step per position. That gives the three points checked on the stroke.
            App("click whiteboard(Clone)\nset EngineInput.mousePosition 600,540,0\ncall EngineInput.Press Mouse0\nstep\n" // focused, the board fills the view
                + "set EngineInput.mousePosition 960,600,0\nstep\nset EngineInput.mousePosition 1300,540,0\nstep\ncall EngineInput.Release Mouse0\nstep");
            var focus = Find<DesktopFocusManager>().FocusCamera;
            Assert.True(focus.enabled);
            var stroke = Object.FindObjectOfType<Draw>();
            // Comparing one tuple checks the point count and that the stroke is projected onto the
            // only board in the scene.
            Assert.Equal((3, Object.FindObjectOfType<Board>()), (stroke.PointCount, stroke.ProjectionBoard));
            log = App("click whiteboard(Clone)/buttons/deleteButton\nprint confirm/messageText.TMP_Text.text\nclick confirm/confirmButton\nwait 1");
            Assert.Contains("confirm/messageText.TMP_Text.text = Delete this whiteboard?", log);
            Assert.Null(Object.FindObjectOfType<Board>()); // the board itself, with its stroke
            // Unity's overloaded == makes the destroyed stroke compare equal to null. Leaving
            // focus mode turns the focus camera off once its board is gone.
            Assert.True(stroke == null && !focus.enabled);

            var capture = Object.FindObjectOfType<uWindowCaptureRecorder>();
            Assert.True(capture.enabled); // the placing user shares at once
            // Invoking the start button's OnClick directly skips the pointer path. Delete is
            // clicked, but only the confirm text is printed; the confirm button is not pressed.
            log = App("call sharedScreen(Clone)/startButton.VRButton.OnClick.Invoke\nclick sharedScreen(Clone)/deleteButton\nprint confirm/messageText.TMP_Text.text");
            Assert.False(capture.enabled); // the start button toggles the desktop off again
            Assert.Contains("confirm/messageText.TMP_Text.text = Bildschirmübertragung wirklich löschen?", log);
            // Fails the test if anything in the session reported a failure.
            NothingFailed();
        }

        [Fact]
        public void AnEventHostListsTheCommandsTalksWhileHoldingTheButtonAndLiftsMuteAll()
        {
            // The second argument gives this user the host role, which the final /help assert
            // depends on.
            SignedIn("Hanna", "host");
            // Enters the first learning-space room instead of a workspace.
            Enter("Content", "menu/content_LearningSpaces/rooms/#0");
            var recorder = Find<FusionVoiceClient>().PrimaryRecorder;
            // Push-to-talk is switched on in Settings before the mobile rig is activated. The
            // button is then held down, not clicked.
            App("key Escape\nclick playerMenu/menuPanel/mainMenuButton\nwait 0.5\nclick menu/button_Settings\nwait 0.5\n"
                + "click menu/content_Settings/pushToTalkToggle\nkey Escape\ncall rigs.SpacesRigManager.ActivateMobileRig\nwait 0.5\n" // on a touch device
                + "click voiceControls/mic/pushToTalkButton down\nwait 0.5");
            // Both must hold while the button is down: the setting is on and the recorder
            // transmits.
            Assert.True(PushToTalkController.PushToTalkEnabled && recorder.TransmitEnabled);
            App("click voiceControls/mic/pushToTalkButton up\nwait 0.2");
            Assert.False(recorder.TransmitEnabled);

            // Two steps give the forced mute time to reach the shared state and the toggle button.
            App("call SpacesVoiceSyncFusion.ForceMuteOthers true\nstep 2");
            // The mute-all toggle must be interactable while mute-all is active, since the next
            // step clicks it to lift the mute.
            Assert.True(SpacesVoiceSyncFusion.MuteAllActive && Find<MuteAllToggleButton>().GetComponent<CanvasGroup>().interactable);
            App("click voiceControls/muteAll/button\nstep 2");
            Assert.False(SpacesVoiceSyncFusion.MuteAllActive);

            string log = App("key Return\n" + Say("/help") + ChatLog);
            // The host gets the command list, including the bold /help line.
            Assert.Contains("<b>/help</b> - Show this help message", log);
            NothingFailed();
        }
    }
}
