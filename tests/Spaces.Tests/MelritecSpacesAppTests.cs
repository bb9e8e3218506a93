/*
 * Runs the whole application through Host scripts passed to App, with commands such as click,
 * type, wait, print, call, new and set. Each test then checks the returned log, the loaded scenes,
 * LocalPlayer's static state, PlayerPrefs and the server's in-process Server.Store. SignedIn,
 * Register, Workspace and Typed come from AppTest and set up users, workspaces and typed input,
 * while EnterLab enters the first listed room alone or with others. Every direct read or write of
 * Server.Store here happens inside lock(Server.Store).
 */
using System.Linq;
using Fusion;
using Melritec.Spaces;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Platform;
using Melritec.Spaces.PlayerRig;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Servers;
using Object = UnityEngine.Object;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: the application's start, login, main menu, rooms and workspaces, run from Host as the app.</summary>
    public class MelritecSpacesAppTests : AppTest
    {
        [Fact] // the README's run: register, menu, content list, a room, a workspace
        public void TypedInputRegistersReachesTheMenuAndEntersARoomAndAWorkspace()
        {
            // A code the server rejects must leave the user on the welcome screen with its error
            // message.
            string log = App("wait 1\nclick " + EmailLogin + "\n" + Typed(Code, "WRONG1") + "print welcome/messageText.TextMeshProUGUI.text");
            Assert.Contains("welcome/messageText.TextMeshProUGUI.text = The code is not valid. Please check the e-mail or request a new code.", log);

            // Register completes the registration; the checks that follow show the menu open and a
            // user who is no longer a guest.
            log = Register("ann@example.org", "Ann");
            Assert.Contains("Success: Registration complete.", log);
            Assert.True(Find<MainMenuUI>().gameObject.activeSelf);
            Assert.False(LocalPlayer.IsGuest);
            Assert.Equal("ann", LocalPlayer.Instance.LocalUniqueUserName); // the ID typed as "Ann" is sent in lower case

            // The first two rows of the content list are printed, then the first one is entered
            // alone. Three seconds cover loading the main scene and then the room scene.
            log = App("click menu/button_Content\nwait 0.5\nprint menu/content_LearningSpaces/rooms/#0/labelText.TextMeshProUGUI.text\n"
                + "print menu/content_LearningSpaces/rooms/#1/labelText.TextMeshProUGUI.text\n"
                + "click menu/content_LearningSpaces/rooms/#0\nclick menu/roomEnteringPopup/enterSingleUserButton\nwait 3");
            Assert.Contains("rooms/#0/labelText.TextMeshProUGUI.text = Labor", log);
            Assert.Contains("rooms/#1/labelText.TextMeshProUGUI.text = Werkstatt", log);
            // The main scene loads first, then the room's scene is added and becomes the active
            // one. A single-user entry runs Fusion in Single mode.
            Assert.Contains("Load Scene: Main_XR_Fusion", log);
            Assert.Contains("Loading additional scene: lab", log);
            Assert.Equal("lab", SceneManager.GetActiveScene().name);
            Assert.False(RoomController.InStartroom);
            Assert.Equal(GameMode.Single, Find<NetworkRunner>().GameMode);

            // Escape opens the player menu, which leads back to the main menu. There a workspace
            // is created from the first template under the typed name and then opened with others.
            log = App("key Escape\nclick playerMenu/menuPanel/mainMenuButton\nwait 0.5\nclick menu/button_Workspaces\nwait 0.5\n"
                + "click menu/content_Workspaces/createWorkspaceButton\nwait 0.5\n"
                + "click menu/content_Workspaces/templatePage/templatesHolder/#0/templateButton\n"
                + "type menu/content_Workspaces/editWindow/createWorkspaceName Werkraum\n"
                + "click menu/content_Workspaces/editWindow/createButton\nwait 0.5\n"
                + "click menu/content_Workspaces/workspacePage/workspacesHolder/#0/openWorkSpacePopupButton\n"
                + "click menu/roomEnteringPopup/enterMultiUserButton\nwait 5");
            string id;
            // The identifier is looked up by the name typed into the editor.
            lock (Server.Store) id = Server.Store.Workspaces.Single(w => w.name == "Werkraum").identifier;
            Assert.Contains("Loading additional scene: seminar-room", log);
            // A workspace's Fusion room name is "ws-" followed by its identifier, and a multi-user
            // entry runs in Shared mode.
            Assert.Contains("Fusion Connected! Room name: ws-" + id, log);
            Assert.Contains("WorkspacesController: Got Snapshot data, restoring objects", log);
            Assert.Equal(GameMode.Shared, Find<NetworkRunner>().GameMode);
            Assert.Equal(id, WorkspaceController.Instance.workspaceIdentifier);
        }
    
        [Fact]
        public void EventLoginSignsInTheParticipantAndReturnsToTheStartRoom()
        {
            // EventCodes returns an event code and a login code for the participant role.
            var (eventCode, loginCode) = Server.EventCodes("participant");
            // The event code is typed in lower case and is still accepted by the later login.
            string log = App("wait 1\n" + Typed(EventLogin + "/eventCodeButton", eventCode.ToLowerInvariant()) + Typed(EventLogin + "/usernameButton", "Bea"));
            Assert.DoesNotContain("event_login", log); // posted only once all three fields are filled
            // The login code fills the third field, which sends the login.
            log = App(Typed(EventLogin + "/loginCodeButton", loginCode) + "wait 2");
            Assert.Contains("EventRole changed! New Role: participant", log);
            Assert.Contains("Success: Welcome to Demo Event.", log);
            Assert.Contains("Load Scene: Main_XR_Fusion", log);
            Assert.True(LocalPlayer.IsEventParticipant && !LocalPlayer.IsGuest);
            // An event participant gets a built-in avatar and has a token stored in PlayerPrefs.
            Assert.StartsWith("builtinavatar0000000000", LocalPlayer.Instance.LocalAvatarIdentifier);
            Assert.StartsWith("jwt.", PlayerPrefs.GetString("Spaces.User.Talritro.JWT"));
            Assert.True(Find<MainMenuUI>().gameObject.activeSelf);
            Assert.False(Find<MainMenuUI>().button_Workspaces.gameObject.activeSelf); // participants: no workspaces, no content

            // A signed-in user must confirm the logout, and afterwards both stored tokens are
            // gone.
            App("click menu/button_Logout\nclick confirm/confirmButton\nwait 2");
            Assert.False(PlayerPrefs.HasKey("Spaces.Authorization.Token") || PlayerPrefs.HasKey("Spaces.User.Talritro.JWT"));
        }

        [Fact]
        public void GuestsRegisteredAndReturningUsersAreToldApart()
        {
            // An address with a trailing dot is refused with a message, then the guest button
            // signs in without an account.
            string log = App("wait 1\nclick " + EmailLogin + "\n" + Typed(Email, "carl@example.org.") + "print welcome/messageText.TextMeshProUGUI.text\nclick " + Guest + "\nwait 1");
            Assert.Contains("welcome/messageText.TextMeshProUGUI.text = Please enter a valid e-mail address.", log);
            Assert.True(LocalPlayer.IsGuest && LocalPlayer.HasLoggedIn);
            // A guest's unique name is "guest#" followed by exactly eight digits.
            Assert.Matches("^guest#[0-9]{8}$", LocalPlayer.GetLocalUniqueUserName());
            var menu = Find<MainMenuUI>();
            Assert.True(menu.content_Avatar.activeSelf); // a guest without an avatar starts on the avatar page
            // Both the content and the workspaces buttons are disabled for a guest.
            Assert.False(menu.button_Content.interactable || menu.button_Workspaces.interactable);
            Assert.Equal("Melritec Campus", LocalPlayer.GetOrgName()); // the guest token sees the first organisation
            Assert.Contains("Performing Logout", App("click menu/button_Logout\nwait 2")); // a guest leaves without being asked

            // The address refused above is now registered in its valid form.
            Register("carl@example.org", "Carl");
            string token = PlayerPrefs.GetString("Spaces.Authorization.Token");
            // The stored token belongs to the new user on the server side.
            lock (Server.Store) Assert.Equal("carl@example.org", Server.Store.UserOfToken(token).email);
            Assert.Equal("carl@example.org", PlayerPrefs.GetString(LocalPlayer.PPREF_USER_EMAIL));
            Assert.Equal("Carl", LocalPlayer.GetLocalPlayerName(true));

            log = App("click menu/button_Logout\nclick confirm/confirmButton\nwait 2");
            Assert.Contains("Performing Logout", log);
            // After logging out the player counts as a guest who has not logged in, the server no
            // longer knows the token, and the login screen is shown.
            Assert.True(LocalPlayer.IsGuest && !LocalPlayer.HasLoggedIn);
            Assert.False(PlayerPrefs.HasKey("Spaces.Authorization.Token"));
            lock (Server.Store) Assert.Null(Server.Store.UserOfToken(token));
            Assert.True(Find<WelcomeUI>().container_loginScreen.activeSelf);
        }

        [Fact]
        public void AReturningUserStartsInTheMainMenu()
        {
            // SignedIn creates the user and starts the app already signed in, so the main menu
            // opens without the login screen.
            var user = SignedIn("Dora");
            Assert.True(Find<MainMenuUI>().gameObject.activeSelf && LocalPlayer.HasLoggedIn);
            Assert.Equal(user.uuid, LocalPlayer.LocalUserUuid);
            Assert.Equal("Dora", Find<MainMenuUI>().displayNameText.text);
        }
    
        [Fact]
        public void TheMenuListsTheRoomsWithTheUsersProgressAndOpensTheirPopup()
        {
            var user = SignedIn("Emil");
            // The record gives 7 of 16 points in lab. 7 / 16 = 43.75 %, which the room row shows
            // rounded as 44%.
            lock (Server.Store) Server.Store.LearningRecords[(user.uuid, "lab", "total_completion")] = new PlatformStore.LearningRecord { key = "total_completion", score = 7, max_score = 16 };
            Assert.True(Find<MainMenuUI>().content_Campus.activeSelf); // with a name and an avatar the menu opens on the campus
            // UpdateContentList runs first so the list picks up the record stored just before.
            string log = App("call contentList.ContentListManager.UpdateContentList\nclick menu/button_Content\nwait 0.5\nprint menu/content_LearningSpaces/rooms/#0/progressPercentageText.TextMeshProUGUI.text\n"
                + "print menu/content_LearningSpaces/rooms/#1/progressIndicator.activeSelf\nclick menu/content_LearningSpaces/rooms/#1");
            Assert.Contains("rooms/#0/progressPercentageText.TextMeshProUGUI.text = 44%", log);
            // The second room has no record, so its progress indicator stays hidden.
            Assert.Contains("rooms/#1/progressIndicator.activeSelf = False", log);
            var popup = RoomEnteringPopup.Instance;
            Assert.Equal("Werkstatt", popup.roomName.text);
            Assert.False(Get<Button>(popup, "enterMultiUserButton").gameObject.activeSelf); // the workshop is for one person
            // The edit button stays hidden in this room's popup.
            Assert.False(Get<Button>(popup, "editButton").gameObject.activeSelf);
        }

        [Fact]
        public void AnInviteCodeOpensItsWorkspaceAndAWrongOneIsRefused()
        {
            // The invite code is written straight into the store. The owner then logs out and a
            // second user signs in, who has no access yet.
            var owner = SignedIn("Finn");
            var atelier = Workspace(owner, "Atelier");
            lock (Server.Store) atelier.invite_code = "K7PQ2M";
            LocalPlayer.Logout();
            var guest = SignedIn("Gina");
            // The first code is refused with a message. The second is the stored code in lower
            // case and still opens the workspace, so the check ignores case.
            string log = App(Typed("menu/button_Enter_Code", "XXXXXX") + "print infoPopup/lable.TextMeshProUGUI.text\n" + Typed("menu/button_Enter_Code", "k7pq2m"));
            Assert.Contains("infoPopup/lable.TextMeshProUGUI.text = This code is not valid.", log);
            Assert.Equal("Atelier", RoomEnteringPopup.Instance.roomName.text);
            lock (Server.Store) Assert.Contains(guest.uuid, atelier.access); // the code gave access
        }
    
        /// <summary>
        /// Path of the workspace edit window, used by the next test's script lines.
        /// </summary>
        const string Editor = "menu/content_Workspaces/editWindow";

        [Fact]
        public void TheOwnerRenamesSharesAndDeletesAWorkspace()
        {
            var owner = SignedIn("Hanna");
            PlatformStore.User ida;
            // The second user is created directly in the store within the owner's organisation, so
            // the name search can find it.
            lock (Server.Store) { ida = Server.Store.NewUser("ida@example.org", owner.org); ida.username = "Ida"; ida.unique_username = "ida"; }
            var atelier = Workspace(owner, "Atelier");
            // This script opens the workspace list and the popup of its first entry.
            string entry = "click menu/button_Workspaces\nwait 0.5\nclick menu/content_Workspaces/workspacePage/workspacesHolder/#0/openWorkSpacePopupButton\n";
            // After the rename, both the store and the open popup show the new name.
            App(entry + "click menu/roomEnteringPopup/editButton\nwait 0.5\n" + Typed(Editor + "/editWorkspaceName", "Atelier Nord") + "click " + Editor + "/editButton\nwait 0.5");
            lock (Server.Store) Assert.Equal("Atelier Nord", atelier.name);
            Assert.Equal("Atelier Nord", RoomEnteringPopup.Instance.roomName.text);

            // Typing "id" sends a user search with that text. The first suggestion is then added,
            // the workspace is made public and the changes are saved.
            string log = App("click menu/roomEnteringPopup/accessButton\nwait 0.5\ntype " + Editor + "/userNameSearch id\nwait 0.5\n"
                + "click " + Editor + "/userSuggestionDropdownHolder/#0/button\nclick " + Editor + "/workspacePublicToggle\nclick " + Editor + "/saveAccessChangesButton\nwait 0.5");
            Assert.Contains("app_users/?search=id", log);
            lock (Server.Store) Assert.True(atelier.access.Contains(ida.uuid) && atelier.is_public);
            // Saving the access changes closes the edit window.
            Assert.False(Find<Melritec.Spaces.Workspaces.EditWorkspaceWindowController>().gameObject.activeSelf);

            // Deleting needs a confirmation. Afterwards the workspace is gone from the store, the
            // popup is closed and the list has no rows.
            App("click menu/roomEnteringPopup/editButton\nwait 0.5\nclick " + Editor + "/editWorkspaceDeleteButton\nclick confirm/confirmButton\nwait 0.5");
            lock (Server.Store) Assert.DoesNotContain(atelier, Server.Store.Workspaces);
            Assert.False(RoomEnteringPopup.Instance.gameObject.activeSelf);
            Assert.Equal(0, GameObject.Find("menu/content_Workspaces/workspacePage/workspacesHolder").transform.childCount);
        }
    
        /// <summary>From the main menu into the first room of the list, alone or with others.</summary>
        protected string EnterLab(bool multiUser) => App("click menu/button_Content\nwait 0.5\nclick menu/content_LearningSpaces/rooms/#0\nclick menu/roomEnteringPopup/"
            + (multiUser ? "enterMultiUserButton\nwait 5" : "enterSingleUserButton\nwait 3"));

        [Fact]
        public void AMultiUserRoomJoinsItsSharedSessionAndALostConnectionLeadsBackToTheStartRoom()
        {
            // A multi-user room joins a shared Fusion session named after the room. The local
            // player's avatar has input authority and an avatar syncer, voice is on, and exactly
            // one FusionSyncvarSyncer exists.
            SignedIn("Jan");
            string log = EnterLab(true);
            var runner = Find<NetworkRunner>();
            Assert.Contains("[FusionConnection] StartGame succeeded. Session: spaces-lab---melritec, Mode: Shared", log);
            Assert.Equal(GameMode.Shared, runner.GameMode);
            var avatar = runner.GetPlayerObject(runner.LocalPlayer);
            Assert.True(avatar.HasInputAuthority && avatar.GetComponent<SpacesAvatarSyncFusion>() != null);
            Assert.True(Find<Photon.Voice.Fusion.FusionVoiceClient>().enabled);
            Assert.Single(Object.FindObjectsOfType<global::Spaces.Fusion.FusionSyncvarSyncer>());

            // Shutting the runner down makes the connection watchdog report a lost connection.
            // After the popup, the app returns to the start room.
            log = App("call network.NetworkRunner.Shutdown\nwait 4\nprint infoPopup/lable.TextMeshProUGUI.text\nwait 3");
            Assert.Contains("Warning: ConnectionWatchdog: Connection lost!", log);
            Assert.Contains("infoPopup/lable.TextMeshProUGUI.text = Connection lost!", log);
            Assert.True(RoomController.InStartroom);
            Assert.Equal("Startroom", SceneManager.GetActiveScene().name);
            Assert.True(Find<MainMenuUI>().gameObject.activeSelf); // back in the menu, still signed in
        }

        [Fact]
        public void TheBatchTestWritesFetchesAndDeletesRecordsOfTheRoom()
        {
            var user = SignedIn("Kai");
            EnterLab(false);
            // Run calls one method of the batch test, waits three seconds and prints its log
            // field.
            string Run(string call) => App($"call batch.LearningRecordBatchTest.{call}\nwait 3\nprint batch/logField.TMP_InputField.text");
            // The batch test writes three records with no delay between them. One step lets the
            // new object start before its methods are called.
            App("new batch LearningRecordBatchTest\nset batch.LearningRecordBatchTest.recordCount 3\nset batch.LearningRecordBatchTest.delaySeconds 0\nstep");
            Run("Submit");
            // Each submitted record is stored under the user and the room lab.
            lock (Server.Store) Assert.Equal(3, Server.Store.LearningRecords.Keys.Count(k => k.Item1 == user.uuid && k.Item2 == "lab"));
            Assert.Contains("=== FETCH DONE: 3/3 found on backend -> ALL OK ===", Run("Fetch"));
            // After the test records are deleted, a fetch finds none of the three.
            Run("DeleteTestRecords");
            Assert.Contains("=== FETCH DONE: 0/3 found on backend -> SOME MISSING ===", Run("Fetch"));
        }

        [Fact]
        public void AHelperSubmitsItsRecordForTheRoomAndDeletesIt()
        {
            var user = SignedIn("Lea");
            EnterLab(false);
            // The helper's record is given as JSON and submitted for the current room. It is
            // stored under the key (user, room, record key).
            App("new step SpacesLearningRecordHelper\nset step.SpacesLearningRecordHelper.learning_record {\"key\":\"step1\",\"score\":5,\"max_score\":8,\"completed\":true}\n"
                + "call step.SpacesLearningRecordHelper.Submit\nwait 2");
            PlatformStore.LearningRecord stored;
            lock (Server.Store) stored = Server.Store.LearningRecords[(user.uuid, "lab", "step1")];
            Assert.True(stored.completed && stored.score == 5 && stored.max_score == 8);
            // The fetch logs the records it finds, and the delete then removes the one submitted.
            string log = App("call step.SpacesLearningRecordHelper.FetchAllLearningRecords\nwait 1\ncall step.SpacesLearningRecordHelper.DeleteLearningRecord\nwait 1");
            Assert.Contains("Record #0: ", log);
            lock (Server.Store) Assert.False(Server.Store.LearningRecords.ContainsKey((user.uuid, "lab", "step1")));
        }

        [Fact]
        public void TrackingEventsAreSentForTalritroUsersOnly()
        {
            // The participant role makes this user an event user, who holds the token that
            // tracking needs.
            var user = SignedIn("Mia", "participant");
            // The arguments are room, action, task, points, maximum points and tries. The action
            // arrives at the server as "finish-quiz", in lower case with a hyphen.
            App("new tracking TalritroTrackingHelper\nstep\ncall tracking.TalritroTrackingHelper.SubmitTracking lab FINISH_QUIZ quiz1 7 10 2\nwait 1");
            lock (Server.Store)
            {
                var e = Server.Store.Tracking.Last();
                Assert.Equal((user.uuid, "lab", "finish-quiz", "quiz1", 7, 10, 2), (e.user, e.room, e.action, e.task, e.points, e.max_points, e.trys));
            }
            PlayerPrefs.DeleteKey("Spaces.User.Talritro.JWT"); // a user who did not sign in through the event
            Assert.Contains("Error: Cannot send talritro Tracking Data: Missing JWT, user not logging in as talritro user.",
                App("call tracking.TalritroTrackingHelper.SubmitTracking lab FINISH_QUIZ quiz1 7 10 2"));
        }
    
        [Fact]
        public void TheCustomizationPointsAtTheServersAndColoursTheButtons()
        {
            var owner = SignedIn("Nele");
            var loader = Find<CustomizationLoader>();
            // Both server addresses are derived from Server.Url, and the user uuid is that of the
            // signed-in owner.
            Assert.Equal(Server.Url + "/clara", loader.ClaraGatewayUrl);
            Assert.Equal(Server.Url + "/platform/", loader.SpacesBackendUrl);
            Assert.Equal(owner.uuid, loader.SpacesUserUuid);
            Assert.Null(loader.CurrentWorkspaceId); // in the start room
            // An Image with CustomColor and a text child are created, and one step applies the
            // default colour selection to both.
            App("new colored Image CustomColor\nnew colored/label TextMeshProUGUI\nstep");
            Assert.Equal((Color)new Color32(38, 209, 105, 255), GameObject.Find("colored").GetComponent<Image>().color);
            Assert.Equal(Color.black, GameObject.Find("colored/label").GetComponent<TMPro.TextMeshProUGUI>().color);

            var atelier = Workspace(owner, "Atelier");
            // Entering the workspace sets the loader's workspace id and leaves the content id
            // empty.
            App("call roomController.RoomController.EnterWorkspace " + atelier.identifier + " false\nwait 3");
            Assert.Equal(atelier.identifier, Find<CustomizationLoader>().CurrentWorkspaceId);
            Assert.Null(Find<CustomizationLoader>().CurrentContentId);
        }

        [Fact]
        public void TheMainBackgroundSelectionPaintsTheMainColours()
        {
            // With colorSelection set to MainBackgroundColor, the image takes the background
            // colour and its text child the foreground colour.
            App("wait 1\nnew panel Image CustomColor\nset panel.CustomColor.colorSelection MainBackgroundColor\nnew panel/label TextMeshProUGUI\nstep");
            var setting = Find<CustomizationLoader>().customizationSetting;
            Assert.Equal(setting.mainBackgroundColor, GameObject.Find("panel").GetComponent<Image>().color);
            Assert.Equal(setting.mainForegroundColor, GameObject.Find("panel/label").GetComponent<TMPro.TextMeshProUGUI>().color);
        }

        [Fact]
        public void TheMenuSwitchesFromTheTouchRigBackToTheDesktopRig()
        {
            SignedIn("Ole");
            var rigs = Find<SpacesRigManager>();
            // The camera is taken before the switch, so the field-of-view check reads the desktop
            // rig's own camera.
            var camera = rigs.DesktopRig.MainCamera;
            // The touch rig turns off mouse simulation from touches and hides the desktop rig. The
            // settings button brings both back and hides the touch rig.
            rigs.ActivateMobileRig();
            Assert.False(Input.simulateMouseWithTouches);
            Assert.False(rigs.DesktopRig.gameObject.activeSelf);
            App("click menu/button_Settings\nwait 0.5\nclick menu/desktopModeButton\nwait 0.5");
            Assert.Same(rigs.DesktopRig, rigs.CurrentRig);
            Assert.True(Input.simulateMouseWithTouches && rigs.DesktopRig.gameObject.activeSelf && !rigs.MobileRig.gameObject.activeSelf);
            Assert.Equal(60, camera.fieldOfView);
        }

        [Fact]
        public void AWorkspaceThePlatformDoesNotKnowFailsBackToTheStartRoom()
        {
            SignedIn("Paul");
            // The platform answers 404 for an unknown workspace. The load fails, the target room
            // is cleared and the app falls back to the start room, with the loader's workspace
            // identifier reset to null.
            string log = App("call roomController.RoomController.EnterWorkspace no-such-workspace true\nwait 2\nprint roomController/loadingRoomUI/messageText.TMP_Text.text\nwait 3");
            Assert.Contains("Warning: HTTP/1.1 404 Not Found", log);
            Assert.Contains("Warning: Failed to fetch AssetBundleIdentifier for Workspace: no-such-workspace", log);
            Assert.Contains("Warning: RoomController: Room load failed — clearing target room state and falling back to startroom.", log);
            Assert.True(RoomController.InStartroom && Find<MainMenuUI>().gameObject.activeSelf);
            Assert.Null(Find<RoomLoadingHelper>().workspaceIdentifier);
        }
    }
}
