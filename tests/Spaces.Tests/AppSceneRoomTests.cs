/*
 * Each test signs a user in, drives the first scene with script lines through App, and then checks
 * the log, scene objects or the server's store. EnterLab and EnterWorkspace wrap the shared Enter
 * sequence for the two room types. The media test saves a workspace, leaves and enters again, so
 * what it checks after re-entry comes from what was saved. The push-to-talk test mixes script
 * lines with direct Engine calls to time the recorder's state on the desktop and mobile rigs.
 */
using System.IO;
using System.Linq;
using Melritec.Spaces;
using Photon.Voice.Fusion;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Part 005 in the app: the room services, media centre, journal, rig and voice parts of the first scene, as README's run types them.</summary>
    public class AppSceneRoomTests : AppTest
    {
        /// <summary>
        /// The folder of input files copied next to the test binaries. The upload test reads
        /// poster.png and box.glb from it.
        /// </summary>
        static readonly string Data = Path.Combine(System.AppContext.BaseDirectory, "Data");
        /// <summary>
        /// The path prefix of the media centre's list. Rows are addressed as #0 and #1 in upload
        /// order.
        /// </summary>
        const string List = "menu/content_MediaCenter/scroll/list";

        /// <summary>From the main menu into the lab or the first workspace with others; the lines run once the room's scene is there.</summary>
        string Enter(string page, string entry, string roomLines = "") => App($"click menu/button_{page}\nwait 0.5\nclick {entry}\n"
            + $"click menu/roomEnteringPopup/enterMultiUserButton\nwait 2.5\n{roomLines}wait 4\n");
        string EnterLab(string roomLines = "") => Enter("Content", "menu/content_LearningSpaces/rooms/#0", roomLines);
        string EnterWorkspace() => Enter("Workspaces", "menu/content_Workspaces/workspacePage/workspacesHolder/#0/openWorkSpacePopupButton");

        [Fact]
        public void TheSettingsPageStartsAtZeroDecibels()
        {
            SignedIn("Uwe");
            string log = App("click menu/button_Settings\nwait 0.5\nprint menu/content_Settings/masterVolumeSlider.Slider.value\n"
                + "print menu/content_Settings.SettingsManager.masterMixer.audioMixer.parameters");
            // A slider value of 1 is full linear gain, which is 20·log10(1) = 0 dB. That matches
            // the 0 on every mixer parameter below.
            Assert.Contains("masterVolumeSlider.Slider.value = 1", log);
            Assert.Contains("parameters = {MasterVolume: 0, VoiceVolume: 0, SpatialVolume: 0, NonSpatialVolume: 0, AmbientVolume: 0, SFXVolume: 0, MusicVolume: 0, UXVolume: 0}", log);
        }

        [Fact]
        public void UploadedMediaAreListedPlacedSavedAndRestoredInAWorkspace()
        {
            Workspace(SignedIn("Ben"), "Atelier");
            EnterWorkspace();
            // Each Enqueue queues one path, which the next upload click's file dialog returns
            // without user input, so poster.png and box.glb are uploaded in that order. A sticky
            // note is then created from a properties asset and its text is edited. Save runs
            // before Leave, so the note and the placed poster are stored for re-entry.
            string log = App("key Escape\nclick playerMenu/menuPanel/mainMenuButton\nwait 0.5\nclick menu/button_MediaCenter\nwait 0.5\n"
                + $"call StandaloneFileBrowser.SelectedPaths.Enqueue {Data}/poster.png\nclick menu/content_MediaCenter/uploadButton\nwait 3\n"
                + $"call StandaloneFileBrowser.SelectedPaths.Enqueue {Data}/box.glb\nclick menu/content_MediaCenter/uploadButton\nwait 5\n"
                + $"print {List}/#0/button.MediumButton.mediumName\nprint {List}/#1/button.MediumButton.mediumName\nprint {List}/#1/button/preview/image.Image.enabled\n"
                + $"click {List}/#0/button/addButton\nwait 1\n"
                + "asset note WorkspaceObjectProperties\nset note.type StickyNote\nset note.name StickyNote\nset note.position 1,1.5,2\n"
                + "call media.MediaController.CreateWorkspaceObject note\nstep\nclick StickyNote/editButton\ntype modal/inputField \"Bring the slides\"\nkey Return\n"
                + "call services.WorkspaceController.Save\nwait 1\nclick menu/button_Leave\nwait 5\n");
            Assert.Contains("#0/button.MediumButton.mediumName = poster.png", log);
            Assert.Contains("#1/button.MediumButton.mediumName = box.glb", log);
            Assert.Contains("#1/button/preview/image.Image.enabled = True", log);
            // Single also fails if box.glb was stored more or fewer than once.
            lock (Server.Store) Assert.NotNull(Server.Store.Media.Single(m => m.name == "box.glb").preview); // the model's rendered thumbnail

            // The logs of the re-entry and the prints are concatenated, so both asserts below
            // search the same text.
            log = EnterWorkspace() + App("print StickyNote/textObject.TextMeshProUGUI.text\nprint editMode/objectList/content/#0/nameObject.TextMeshProUGUI.text");
            Assert.Contains("StickyNote/textObject.TextMeshProUGUI.text = Bring the slides", log);
            Assert.Contains("#0/nameObject.TextMeshProUGUI.text = poster.png", log);
            // The placed poster's material must carry the uploaded image as its texture. This is
            // checked through the texture's width.
            Assert.Equal(4, Object.FindObjectsOfType<WorkspaceObject>().Single(o => o.name == "poster.png").GetComponentInChildren<MeshRenderer>().material.mainTexture.width);
            Assert.DoesNotContain(Logs, l => l.StartsWith("Error"));
        }

        [Fact]
        public void AParticipantWritesTheJournalWithAScreenshotAndExportsThePdf()
        {
            var cleo = SignedIn("Cleo", "participant");
            // The random GUID keeps the PDF path unique, so separate runs do not write the same
            // temp file.
            string pdf = Path.Combine(Path.GetTempPath(), "journal-" + System.Guid.NewGuid().ToString("N") + ".pdf");
            // The 8 s wait covers taking and uploading the screenshot before the PDF is exported.
            // The queued path answers the export's save dialog.
            App("click journalButton\nwait 1\ntype journal/onScreenJournalPanel/contentParent/#0/field \"Met the team\"\n"
                + $"click journal/onScreenJournalPanel/screenshotButton\nwait 8\ncall StandaloneFileBrowser.SelectedPaths.Enqueue {pdf}\nclick journal/onScreenJournalPanel/pdfButton\nwait 2");
            string json, shot;
            // Both values are read in one lock on the store. Single requires the screenshot to be
            // the only medium this user owns.
            lock (Server.Store) (json, shot) = (Server.Store.Journals[cleo.uuid].JSON, Server.Store.Media.Single(m => m.owner_uuid == cleo.uuid).identifier);
            // Parsing and re-serialising without formatting makes the comparison ignore whitespace
            // in the stored JSON. The image entry comes first, before the typed text.
            Assert.Equal("{\"title\":null,\"entries\":[{\"type\":\"image\",\"content\":\"" + shot + "\"},{\"type\":\"text\",\"content\":\"Met the team\"}]}",
                Newtonsoft.Json.Linq.JObject.Parse(json).ToString(Newtonsoft.Json.Formatting.None));
            // Only the header is checked, to confirm the exported file is a PDF.
            Assert.StartsWith("%PDF-1.4", File.ReadAllText(pdf));
            File.Delete(pdf);
        }

        [Fact]
        public void APortalAQuizHolderAndAPenAddedToTheEnteredRoomGetTheirParts()
        {
            SignedIn("Dan");
            // The lines run while the lab loads. They add a quiz data asset with one question and
            // a holder using it, a portal pointing at a workspace identifier, and a pen in _3D
            // mode.
            EnterLab("asset q1 QuizData\nset q1.QuizQuestion Wie viel Volt?\nnew station QuizHolder\nset station.QuizHolder.quizData q1\n"
                + "new door Portal\nset door.Portal.workspaceIdentifier team-room\nnew marker DrawingPen\nset marker.DrawingPen.mode _3D\n");
            var quiz = GameObject.Find("station").GetComponentInChildren<QuizHandler>();
            Assert.NotNull(quiz.Object); // spawned in the session
            // The handler must use the same question object as the holder's data, not a copy.
            Assert.Same(Object.FindObjectOfType<QuizHolder>().quizData[0], quiz.quizData[0]);
            Assert.NotNull(Pritatec.QuizPopup.Instance);
            Assert.NotNull(GameObject.Find("door").GetComponent<PortalHandler>());
            var pen = Object.FindObjectOfType<Melritec.Spaces.Drawing.Drawer>();
            // Starting a line creates the Draw object, whose workspace type then shows that the
            // pen's 3D mode reached the stroke.
            pen.StartLine(Vector3.up);
            Assert.Equal(WorkspaceObject.WorkspaceObjectType.DrawLine3D, Object.FindObjectOfType<Melritec.Spaces.Drawing.Draw>().GetComponent<WorkspaceObject>().workspaceObjectType);
        }

        [Fact]
        public void MMutesTheRecorderTheVoiceClientTransmitsWithAndPushToTalkOpensIt()
        {
            SignedIn("Eva");
            App("click menu/button_Settings\nwait 0.5\nclick menu/content_Settings/pushToTalkToggle"); // push-to-talk acts on touch and VR rigs only
            EnterLab();
            var recorder = Object.FindObjectOfType<FusionVoiceClient>().PrimaryRecorder;
            App("key M\nwait 0.2"); // the assistant's voice coordinator mutes after 0.1 s of silence
            Assert.False(recorder.TransmitEnabled);
            App("key M");
            Assert.True(recorder.TransmitEnabled);
            // On the mobile rig with push-to-talk on, the recorder stops transmitting until the
            // talk key is held.
            Object.FindObjectOfType<Melritec.Spaces.PlayerRig.SpacesRigManager>().ActivateMobileRig();
            Engine.Wait(0.2f);
            Assert.False(recorder.TransmitEnabled);
            // Pressing and releasing M directly shows that holding M opens the transmitter and
            // letting go closes it again, with the 0.2 s silence delay allowed.
            EngineInput.Press(KeyCode.M);
            Engine.Wait(0.5f);
            Assert.True(recorder.TransmitEnabled);
            EngineInput.Release(KeyCode.M);
            Engine.Wait(0.2f);
            Assert.False(recorder.TransmitEnabled);
        }
    }
}
