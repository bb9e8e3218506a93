using System.Linq;
using Fusion;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: the application's start, login, main menu, rooms and workspaces, run from Host as the app.</summary>
    public class MelritecSpacesAppTests : AppTest
    {
        [Fact] // H1 (and the run: register, menu, content list, a room, a workspace)
        public void TypedInputRegistersReachesTheMenuAndEntersARoomAndAWorkspace()
        {
            string log = App("wait 1\nclick " + EmailLogin + "\n" + Input(Code, "WRONG1") + "print welcome/messageText.TextMeshProUGUI.text");
            Assert.Contains("welcome/messageText.TextMeshProUGUI.text = The code is not valid. Please check the e-mail or request a new code.", log);

            log = Register("ann@example.org", "Ann");
            Assert.Contains("Success: Registration complete.", log);
            Assert.True(Find<MainMenuUI>().gameObject.activeSelf);
            Assert.False(LocalPlayer.IsGuest);

            log = App("click menu/button_Content\nwait 0.5\nprint menu/content_LearningSpaces/rooms/#0/labelText.TextMeshProUGUI.text\n"
                + "print menu/content_LearningSpaces/rooms/#1/labelText.TextMeshProUGUI.text\n"
                + "click menu/content_LearningSpaces/rooms/#0\nclick menu/roomEnteringPopup/enterSingleUserButton\nwait 3");
            Assert.Contains("rooms/#0/labelText.TextMeshProUGUI.text = Labor", log);
            Assert.Contains("rooms/#1/labelText.TextMeshProUGUI.text = Werkstatt", log);
            Assert.Contains("Load Scene: Main_XR_Fusion", log);
            Assert.Contains("Loading additional scene: lab", log);
            Assert.Equal("lab", SceneManager.GetActiveScene().name);
            Assert.False(RoomController.InStartroom);
            Assert.Equal(GameMode.Single, Find<NetworkRunner>().GameMode);

            log = App("key Escape\nclick playerMenu/menuPanel/mainMenuButton\nwait 0.5\nclick menu/button_Workspaces\n"
                + "click menu/content_Workspaces/createWorkspaceButton\nwait 0.5\n"
                + "click menu/content_Workspaces/templatePage/templatesHolder/#0/templateButton\n"
                + "type menu/content_Workspaces/editWindow/createWorkspaceName Werkraum\n"
                + "click menu/content_Workspaces/editWindow/createButton\nwait 0.5\n"
                + "click menu/content_Workspaces/workspacePage/workspacesHolder/#0/openWorkSpacePopupButton\n"
                + "click menu/roomEnteringPopup/enterMultiUserButton\nwait 5");
            string id;
            lock (Server.Store) id = Server.Store.Workspaces.Single(w => w.name == "Werkraum").identifier;
            Assert.Contains("Loading additional scene: seminar-room", log);
            Assert.Contains("Fusion Connected! Room name: ws-" + id, log);
            Assert.Contains("WorkspacesController: Got Snapshot data, restoring objects", log);
            Assert.Equal(GameMode.Shared, Find<NetworkRunner>().GameMode);
            Assert.Equal(id, WorkspaceController.Instance.workspaceIdentifier);
        }
    }
}
