using System.IO;
using System.Linq;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Part 005: the event journal (text and image entries, saving, PDF export) and its menus and buttons.</summary>
    public class SpacesJournalTests : PlatformTest
    {
        /// <summary>The journal with its text and image entry prefabs, media browser and filter.</summary>
        const string JournalScene = @"
new journalPrefabs
call journalPrefabs.SetActive false
new journalPrefabs/text JournalTextField
new journalPrefabs/text/field TMP_InputField
new journalPrefabs/image JournalImageField
new journalPrefabs/image/picture RawImage
set journalPrefabs/image/picture.RectTransform.sizeDelta 400,100
set journalPrefabs/image.JournalImageField.image journalPrefabs/image/picture
new journalPrefabs/toggle UnityEngine.UI.Toggle
new journalPrefabs/toggle/label TextMeshProUGUI
new scroll ScrollRectInputManager
new filter MediaListFilter
set filter.MediaListFilter.filterTogglePrefab journalPrefabs/toggle
new journal JournalController
set journal.JournalController.journalTextEntryPrefab journalPrefabs/text
set journal.JournalController.journalImageEntryPrefab journalPrefabs/image
set journal.JournalController.scrollRectInputManager scroll
set journal.JournalController.mediaFilter filter
step
";

        /// <summary>The workspace with the room controller the journal listens to, signed in to the server's event as a participant.</summary>
        void EventUserScene()
        {
            Host(Workspace(@"
new rooms RoomController
set rooms.RoomController.enabled false
new hotkeys HotkeyManager"));
            var ev = Server.Store.Events.Single();
            bool done = false;
            SpacesPlatformClient.instance.PostEventLogin(_ => done = true, null, ev.code, "Ann", ev.loginCodes.First(c => c.Value == "participant").Key);
            Engine.StepUntil(() => done, 5f);
            Assert.True(LocalPlayer.IsEventUser);
        }

        [Fact] // through Host: the journal's title, text and image are saved as JSON, then exported as the server's PDF
        public void JournalIsSavedAsTitledEntriesAndExportedAsPdfFromHost()
        {
            EventUserScene();
            string id = null;
            MediaController.Instance.StartCoroutine(MediaController.Instance.UploadFileRoutine(File.ReadAllBytes(Poster), ".png", "poster.png", i => id = i, false));
            Engine.StepUntil(() => id != null, 5f);
            string pdf = Path.Combine(Path.GetTempPath(), "spaces-journal-" + System.Guid.NewGuid().ToString("N") + ".pdf");
            string output = Host(JournalScene + $@"
call journal.JournalController.ToggleJournal
wait 0.5
type journal/contentParent/#0/field ""Met the team""
call journal.JournalController.SetTitle Day1
call journal.JournalController.AddImageFieldOnTop
print journal/mediaBrowser
call journal.JournalController.SetImageContent {id}
call journal.JournalController.CloseMediaBrowser
wait 0.5
print journal/contentParent/#0/picture.RectTransform.sizeDelta
call journal.JournalController.ToggleJournal
wait 0.5
call StandaloneFileBrowser.SelectedPaths.Enqueue {pdf}
call journal.JournalController.DownloadPDF
wait 1
");
            Assert.Contains("journal/mediaBrowser: active", output); // closed again while the image still loads
            Assert.Contains("journal/contentParent/#0/picture.RectTransform.sizeDelta = (400, 200)", output); // a 4×2 image at width 400
            string json = Server.Store.Journals.Values.Single().JSON;
            Assert.Equal("{\"title\":\"Day1\",\"entries\":[{\"type\":\"image\",\"content\":\"" + id + "\"},{\"type\":\"text\",\"content\":\"Met the team\"}]}",
                Newtonsoft.Json.Linq.JObject.Parse(json).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("Day1", Server.Store.Journals.Values.Single().title);
            Assert.Contains("Journal content unchanged, skipping save", Logs); // the export saves first, nothing changed
            Assert.Contains("Fetched Journal PDF, filename: Day1.pdf", Logs);
            Assert.StartsWith("%PDF-1.4", File.ReadAllText(pdf));
            File.Delete(pdf);
        }

        [Fact] // nothing is saved before the journal was loaded; a reopened journal is read from memory; only event users open it
        public void JournalSavesOnlyAfterItsLoadAndOpensOnlyForEventUsers()
        {
            EventUserScene();
            Host(JournalScene);
            var journal = JournalController.Instance;
            Assert.Null(journal.SaveJournal()); // the load is on its way
            Assert.Contains("Error: Journal not yet loaded, skipping save", Logs);
            Engine.StepUntil(() => Logs.Contains("No journal found on the server"), 5f);
            Assert.NotNull(journal.SaveJournal());
            Engine.Step(5);
            journal.OpenJournal();
            Assert.Contains("Using RAM cached journal (no changes since last save)", Logs);
            Assert.True(Get<GameObject>(journal, "onScreenJournalPanel").activeSelf);
            journal.CloseJournal();

            LocalPlayer.Instance.SetLocalAppUser(new SpacesPlatformClient.AppUser { uuid = "guest" });
            journal.OpenJournal();
            Assert.Contains("Won't open Journal, User is not an Event User", Logs);
            Assert.False(Get<GameObject>(journal, "onScreenJournalPanel").activeSelf);
        }

        [Fact] // one entry menu is open at a time, its icon turned to -45°; the journal's button shows only for event users
        public void OneEntryMenuIsOpenAtATimeAndTheButtonShowsForEventUsers()
        {
            Host(Workspace(@"
new rooms RoomController
set rooms.RoomController.enabled false
new hotkeys HotkeyManager
new menuA JournalMenuInteraction
set menuA.JournalMenuInteraction.animationDuration 0.1
new menuB JournalMenuInteraction
set menuB.JournalMenuInteraction.animationDuration 0.1
new openJournal JournalToggleButton") + JournalScene);
            var a = Find<JournalMenuInteraction>("menuA");
            var b = Find<JournalMenuInteraction>("menuB");
            Assert.False(Object.FindObjectsOfType<JournalToggleButton>(true).Single().gameObject.activeSelf); // the demo user is no event user

            a.ToggleMenu();
            Engine.Wait(0.2f);
            Assert.True(Get<GameObject>(a, "optionsPanel").activeSelf);
            Assert.Equal(315f, Get<GameObject>(a, "openButtonIcon").transform.localEulerAngles.z, 2);
            b.ToggleMenu();
            Engine.Wait(0.2f);
            Assert.Equal((false, true), (Get<GameObject>(a, "optionsPanel").activeSelf, Get<GameObject>(b, "optionsPanel").activeSelf));
            Assert.Equal(0f, Get<GameObject>(a, "openButtonIcon").transform.localEulerAngles.z, 2);

            b.ToggleMenu();
            b.gameObject.SetActive(false); // hidden mid-animation: shown again, the menu still opens
            b.gameObject.SetActive(true);
            b.ToggleMenu();
            Assert.True(Get<GameObject>(b, "optionsPanel").activeSelf);

            LocalPlayer.Instance.SetLocalAppUser(new SpacesPlatformClient.AppUser { uuid = "e1", event_user = new SpacesPlatformClient.EventUser { event_role = "host" } });
            Assert.True(Object.FindObjectsOfType<JournalToggleButton>(true).Single().gameObject.activeSelf);
        }

        [Fact] // disabled while a hint slides in, then enabled: the next hovered button's hint still shows
        public void AHintShowsAgainAfterTheMenuIsDisabledMidAnimation()
        {
            Host("new menu JournalMenuInteraction\nstep");
            var menu = Find<JournalMenuInteraction>("menu");
            menu.ShowHint("Delete");
            Engine.Step(1);
            menu.enabled = false;
            menu.enabled = true;
            menu.ShowHint("Edit");
            Engine.Wait(0.5f);
            Assert.Equal("Edit", Get<TextMeshProUGUI>(menu, "hintText").text);
            Assert.True(Get<GameObject>(menu, "hintGameObject").activeSelf);
        }
    }
}
