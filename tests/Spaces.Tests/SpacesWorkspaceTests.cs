/*
 * Tests workspace saving, dirty tracking and restoring, sticky notes, the auto-save, and the
 * runtime editor's object list and edit mode. Most tests build a scene from a script string
 * through Host and Workspace, place objects through MediaController and step the engine. They then
 * check found components, logs, private fields and the workspace stored on the test server. One
 * test pipes the README's workspace script into the Host program's Main with the console
 * redirected. Others append command lines to the Host script and read its printed output.
 * NotePrefab and EditorScene are the shared scenes, and PlaceNote and IsDirty wrap a placement and
 * the asynchronous dirty check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melritec.Spaces;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: workspace persistence and dirty tracking, sticky notes, the runtime editor's object list.</summary>
    public class SpacesWorkspaceTests : PlatformTest
    {
        /// <summary>The README's workspace script, pointed at this test's server and the sample image.</summary>
        static string ReadmeScript(string serverUrl)
        {
            // Walks up the parent directories from the test binaries to the one holding the
            // solution file. If no directory holds it, dir becomes null and the next FullName
            // throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Spaces.slnx"))) dir = dir.Parent;
            string readme = File.ReadAllText(Path.Combine(dir.FullName, "README.md"));
            // Collects every fenced block whose opening fence is directly followed by a newline
            // and takes the first one that calls WorkspaceController.SaveOnline. First throws if
            // no block does.
            string block = Regex.Matches(readme, "```\n(.*?)```", RegexOptions.Singleline).Select(m => m.Groups[1].Value)
                .First(b => b.Contains("WorkspaceController.SaveOnline"));
            // Swaps the README's local platform address for this test's server URL and swaps its
            // poster path for the sample image.
            return block.Replace("http://127.0.0.1:5080/platform/", serverUrl).Replace("tests/Spaces.Tests/Data/poster.png", Poster);
        }

        /// <summary>Runs the lines as `dotnet run --project Host` does with them piped in (Program's start).</summary>
        static string Piped(string script)
        {
            // Keeps the console's input and output and the debug output so that finally restores
            // them even when Main throws. Without this, later tests would keep writing into this
            // run's StringWriter.
            var (stdin, stdout, log) = (Console.In, Console.Out, Debug.Output);
            var output = new StringWriter();
            Console.SetIn(new StringReader(script));
            Console.SetOut(output);
            // Main reads the script from standard input as if it were piped in, and everything it
            // prints lands in output.
            try { global::Host.Program.Main(new string[0]); }
            finally { Console.SetIn(stdin); Console.SetOut(stdout); Debug.Output = log; }
            return output.ToString();
        }

        [Fact] // through Host: the README's run — upload, note, wall, save, re-entry
        public void NoteAndWallAreSavedWithTheSnapshotAndRestoredOnReentryFromHost()
        {
            string output = Piped(ReadmeScript(Server.Url));

            // The uploaded file appears as the first library button, named after the file.
            Assert.Contains("menu/library/#0/button.MediumButton.mediumName = poster.png", output);
            string snapshot = Server.Store.WorkspaceById("demo-workspace").snapshot;
            // The saved snapshot holds both the note's text and the uploaded medium's identifier.
            Assert.Contains("\"text\":\"Bring the slides\"", snapshot);
            Assert.Contains(Server.Store.Media.Single().identifier, snapshot);
            // Keeps the printed lines for the note and the wall in the order the script prints
            // them. Trim strips a trailing carriage return left by splitting on '\n'.
            var prints = output.Split('\n').Where(l => l.StartsWith("StickyNote/") || l.StartsWith("MediaWall/")).Select(l => l.Trim()).ToArray();
            // The wall's image (the sample, 4 pixels wide) is printed before the note's text and
            // again after it.
            Assert.Equal(new[]
            {
                "MediaWall/screen/pageHolder/#0.ImageController.ownImage.sprite.texture.width = 4",
                "StickyNote/textObject.TextMeshProUGUI.text = Bring the slides",
                "MediaWall/screen/pageHolder/#0.ImageController.ownImage.sprite.texture.width = 4",
            }, prints);
            // Entering again must leave one note, not a restored duplicate.
            Assert.Single(Object.FindObjectsOfType<StickyNote>());
            Assert.DoesNotContain(Logs, l => l.StartsWith("Exception") || l.StartsWith("Error"));
        }

        /// <summary>The sticky-note prefab (three colours, three sizes) in Resources, and the text dialog.</summary>
        const string NotePrefab = @"
new prefabs
call prefabs.SetActive false
asset paper Material
new prefabs/note NetworkObject WorkspaceObject BoxCollider Grabbable Deletable StickyNote
set prefabs/note.WorkspaceObject._workspaceObjectType StickyNote
set prefabs/note.StickyNote.scales 1,1,1 1.5,1.5,1 2,2,1
new prefabs/note/yellow Image
new prefabs/note/blue Image
set prefabs/note/yellow.Image.color #FFEB04
set prefabs/note/blue.Image.color #2060FF
set prefabs/note.StickyNote.colors prefabs/note/yellow prefabs/note/blue
new prefabs/note/delete DeleteHandler
set prefabs/note.StickyNote.deleteHandler prefabs/note/delete
call Resources.Add MediaCenter/InteractiveMedia/StickyNote prefabs/note
set prefabs/note/noteMesh.MeshRenderer.sharedMaterial paper
new dialog ModalInputDialog
";

        /// <summary>Places a note through the media controller (as a restored or newly placed object).</summary>
        static StickyNote PlaceNote(string text, Vector3 position, uint id = 0, bool restored = false)
        {
            // Builds a small yellow note at the given position, with id 0 unless one is passed.
            // The restored flag goes straight to CreateWorkspaceObject.
            var props = new WorkspaceObjectProperties { type = WorkspaceObject.WorkspaceObjectType.StickyNote, name = "StickyNote", id = id, position = position,
                noteProperties = new StickyNoteProperties(text, Color.yellow, StickyNoteProperties.Size.small) };
            MediaController.Instance.CreateWorkspaceObject(props, restored);
            // Two frames let the networked note spawn before the last note found is returned.
            Engine.Step(2);
            return Object.FindObjectsOfType<StickyNote>().Last();
        }

        static bool? IsDirty(WorkspaceController workspace)
        {
            // The callback fills the nullable, and StepUntil steps for up to two seconds. A null
            // result means the check never reported, and asserting true or false on null fails.
            bool? dirty = null;
            workspace.WorkspaceIsDirtyAsync(d => dirty = d);
            Engine.StepUntil(() => dirty != null, 2f);
            return dirty;
        }

        [Fact] // the dirty check compares the live objects with the last save, within the snapshot's tolerances
        public void DirtyCheckComparesObjectsWithTheLastSave()
        {
            Host(Workspace(NotePrefab));
            var workspace = WorkspaceController.Instance;
            var note = PlaceNote("a", new Vector3(1, 1, 1));
            Assert.True(IsDirty(workspace)); // never saved

            // Saves and steps until IsSaving drops, for up to five seconds. After that the note is
            // marked persisted and the workspace reads clean.
            workspace.SaveOnline();
            Engine.StepUntil(() => !workspace.IsSaving, 5f);
            Assert.True(note.GetComponent<WorkspaceObject>().isPersisted);
            Assert.False(IsDirty(workspace));

            // A nudge of 0.00005 stays inside the 0.0001 position tolerance. A further 0.001
            // (0.00105 in all) exceeds it.
            note.transform.position += new Vector3(0.00005f, 0, 0);
            Assert.False(IsDirty(workspace)); // within 0.0001
            note.transform.position += new Vector3(0.001f, 0, 0);
            Assert.True(IsDirty(workspace));
            // MarkClean accepts the current state as saved. A second note then changes the object
            // count, which the check reports with its own warning.
            workspace.MarkClean();
            PlaceNote("b", Vector3.zero);
            Assert.True(IsDirty(workspace));
            Assert.Contains("Warning: Workspace Is Dirty! (Object Count)", Logs);

            // A note placed while a throttled check runs through the objects leaves later checks working.
            workspace.MarkClean();
            // Right after MarkClean the synchronous check reads clean.
            Assert.False(workspace.WorkspaceIsDirty());
            // One frame lets a throttled check start walking the objects. Placing note "c" while
            // it runs must still be seen as dirty within two seconds.
            Engine.Step(1);
            PlaceNote("c", Vector3.up);
            Assert.True(Engine.StepUntil(() => workspace.WorkspaceIsDirty(), 2f));
        }

        [Fact] // who may save, and a save the server refuses
        public void SavingNeedsAWorkspaceARoleThatMaySaveAndTheServersConsent()
        {
            Host(Workspace(NotePrefab));
            var workspace = WorkspaceController.Instance;
            PlaceNote("a", Vector3.one);

            // With an empty workspace identifier, SaveOnline only warns and the dirty check reads
            // clean.
            workspace.workspaceIdentifier = "";
            workspace.SaveOnline();
            Assert.Contains("Warning: Not in a Workspace", Logs);
            Assert.False(workspace.WorkspaceIsDirty()); // outside a workspace nothing is dirty

            workspace.workspaceIdentifier = "demo-workspace";
            // A moderator may not save, and IsSaving stays false, so no request is made.
            LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser
                { uuid = "u1", event_user = new Melritec.Spaces.Platform.SpacesPlatformClient.EventUser { event_role = "moderator" } });
            workspace.SaveOnline();
            Assert.Contains("Saving Workspace not allowed for Event Moderators.", Logs);
            Assert.False(workspace.IsSaving);

            // A user with no event role may save, but the server knows no workspace under this
            // identifier. The server's message is logged and the popup shows the failure. The note
            // stays unpersisted and dirty, and the demo workspace's snapshot stays null.
            LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser { uuid = "u1" });
            workspace.workspaceIdentifier = "nobodys-workspace";
            workspace.SaveOnline();
            Engine.StepUntil(() => !workspace.IsSaving, 5f);
            Assert.Contains("WWWCallback message: Workspace not found.", Logs);
            Assert.Equal("Workspace saving failed!", Find<global::Spaces.Common.InfoPopup>().GetComponentInChildren<TMPro.TMP_Text>(true).text);
            Assert.False(Find<WorkspaceObject>().isPersisted);
            Assert.True(IsDirty(workspace)); // the unsaved note still reads as a change
            Assert.Null(Server.Store.WorkspaceById("demo-workspace").snapshot);
        }

        [Fact] // restoring skips an id already restored; new ids avoid those in use
        public void RestoreSkipsARepeatedIdAndNewIdsAvoidUsedOnes()
        {
            Host(Workspace(NotePrefab));
            var workspace = WorkspaceController.Instance;
            var props = new WorkspaceObjectProperties { type = WorkspaceObject.WorkspaceObjectType.StickyNote, name = "StickyNote", id = 7,
                noteProperties = new StickyNoteProperties("x", Color.yellow, StickyNoteProperties.Size.medium) };
            // The container holds the same properties twice, both with id 7.
            workspace.RestoreContainer(new WorkspaceController.WorkspaceContainer(new System.Collections.Generic.List<WorkspaceObjectProperties> { props, props }));
            Engine.Step(2);

            // Only the first copy is created, and the repeat logs the warning with the exact text
            // checked here.
            Assert.Single(Object.FindObjectsOfType<StickyNote>());
            Assert.Contains("Warning: Object with SpacesNetworkIdentity 7 already exits", Logs);
            // Medium takes the second entry of the prefab's scales list, 1.5,1.5,1 (small 1,1,1,
            // large 2,2,1).
            Assert.Equal(new Vector3(1.5f, 1.5f, 1), Find<StickyNote>().noteObjectParent.transform.localScale); // medium
            // Reseeding with 3 repeats Unity's random sequence, so an id drawn from it would come
            // out as first again. Once first is registered, the next call must still return a
            // different id.
            UnityEngine.Random.InitState(3);
            uint first = workspace.GetNewUniqueId();
            WorkspaceController.workspaceObjectsById[first] = Find<WorkspaceObject>();
            UnityEngine.Random.InitState(3);
            Assert.NotEqual(first, workspace.GetNewUniqueId());
        }

        [Fact] // the auto-save saves a dirty workspace once five minutes passed since the last save; all peers then read clean
        public void AutoSaveSavesADirtyWorkspaceFiveMinutesAfterTheLastSave()
        {
            Host(Workspace(NotePrefab + "new syncer NetworkObject WorkspaceSyncer"));
            var syncer = Find<WorkspaceSyncer>();
            PlaceNote("a", Vector3.one);
            // After a new note, either the synchronous check or the asynchronous one must call the
            // workspace dirty.
            Assert.True(WorkspaceController.Instance.WorkspaceIsDirty() || IsDirty(WorkspaceController.Instance) == true);

            // The first check runs within a few frames, far short of 300 s since savedAtTime, so
            // no snapshot is written.
            syncer.AutoSaveChecker();
            Engine.Step(5);
            Assert.Null(Server.Store.WorkspaceById("demo-workspace").snapshot); // not 300 s since the last save

            // Setting savedAtTime to -300 puts the last save 300 s before time zero, so at any
            // simulation time from 0 upward the gap is at least 300 s and the check saves.
            // Stepping until savedAtTime turns positive waits for the save to rewrite it.
            Set(syncer, "savedAtTime", -300f);
            syncer.AutoSaveChecker();
            Engine.StepUntil(() => Get<float>(syncer, "savedAtTime") > 0, 5f);
            Assert.Contains("\"text\":\"a\"", Server.Store.WorkspaceById("demo-workspace").snapshot);
            // savedAtTime should now equal the runner's simulation time to one decimal, and the
            // workspace reads clean.
            Assert.Equal(syncer.Runner.SimulationTime, Get<float>(syncer, "savedAtTime"), 1);
            Assert.False(IsDirty(WorkspaceController.Instance));
        }

        [Fact] // hover shows the actions; holding delete for two seconds despawns the note, letting go earlier keeps it
        public void HoldingDeleteForTwoSecondsDespawnsTheNote()
        {
            Host(Workspace(NotePrefab));
            var note = PlaceNote("a", Vector3.one);
            // The action buttons show only while the pointer is over the note.
            var actions = Get<GameObject>(note, "actionButtons");
            Assert.False(actions.activeSelf);
            note.OnPointerEnter(null);
            Assert.True(actions.activeSelf);
            note.OnPointerExit(null);
            Assert.False(actions.activeSelf);

            // The progress circle fills with the time held. After 0.5 s of the 2 s hold it is
            // about 0.25, and releasing resets it to 0 and keeps the note through another 2 s.
            var progress = Get<DeleteHandler>(note, "deleteHandler").progressCircle;
            note.OnDeleteButtonHold();
            Engine.Wait(0.5f);
            Assert.InRange(progress.fillAmount, 0.24f, 0.27f);
            note.OnDeleteButtonReleased();
            Assert.Equal(0f, progress.fillAmount);
            Engine.Wait(2f);
            Assert.True(note != null);

            // Holding for 2.2 s, past the 2 s, despawns the note. Unity's == reports the destroyed
            // note as null, and its id leaves the registry.
            note.OnDeleteButtonHold();
            Engine.Wait(2.2f);
            Assert.True(note == null);
            Assert.Empty(WorkspaceController.workspaceObjectsById);
        }

        [Fact] // colour, size and text go through the networked properties; an empty text is ignored
        public void ColourSizeAndTextOfANoteAreSynced()
        {
            Host(Workspace(NotePrefab));
            var note = PlaceNote("first", Vector3.one);
            var mesh = note.noteMesh;

            // Colour index 1 is the prefab's blue image, #2060FF. Size 2 is large, the third scale
            // 2,2,1. Two frames let the networked properties apply.
            note.OnSetColor(1);
            note.OnSetSize(2);
            Engine.Step(2);
            // Converting to Color32 compares whole bytes, which avoids float rounding in values
            // such as 0x20/255.
            Assert.Equal(new Color32(0x20, 0x60, 0xFF, 255), (Color32)mesh.sharedMaterial.color);
            Assert.Equal(new Color32(0x20, 0x60, 0xFF, 255), (Color32)note.color);
            Assert.Equal((StickyNoteProperties.Size.large, new Vector3(2, 2, 1)), (note.size, note.noteObjectParent.transform.localScale));

            // Editing opens the input dialog. The Host script types an empty string and presses
            // Return, and the text stays "first".
            note.EditNote();
            Host("type dialog/inputField \"\"\nkey Return\nstep 2");
            Assert.Equal("first", note.textObject.text);
            // The saved note properties equal properties built with the same text, colour and
            // size, and they differ when only the colour changes.
            var saved = note.GetComponent<WorkspaceObject>().GetProperties().noteProperties;
            Assert.Equal(new StickyNoteProperties("first", note.color, StickyNoteProperties.Size.large), saved);
            Assert.NotEqual(new StickyNoteProperties("first", Color.red, StickyNoteProperties.Size.large), saved);
        }

        /// <summary>A chair in Resources, the object list, edit mode with its cameras, and the hotkeys it switches.</summary>
        const string EditorScene = @"
new prefabs
call prefabs.SetActive false
asset wood Material
new prefabs/row ModifiableObjectListEntry UnityEngine.UI.Toggle Image
new prefabs/chair NetworkObject WorkspaceObject Grabbable ModifiableObject MeshRenderer
set prefabs/chair.WorkspaceObject._workspaceObjectType BuiltIn
set prefabs/chair.MeshRenderer.sharedMaterial wood
call Resources.Add MediaCenter/Primitives/Chair prefabs/chair
new editorCam RTECamera Camera
new rooms RoomController
set rooms.RoomController.enabled false
new walk SpacesDesktopPlayerController
new body
new body/head
new body/head/fly DesktopFlightController
new movement DesktopMovementModeController
set movement.DesktopMovementModeController.walkController walk
set movement.DesktopMovementModeController.flightController body/head/fly
new hotkeys HotkeyManager
new xr
call xr.SetActive false
new xr/left Teleporter
new xr/right Teleporter
set hotkeys.HotkeyManager.leftTeleporter xr/left
set hotkeys.HotkeyManager.rightTeleporter xr/right
new playerMenu PlayerMenu
new objectList ModifiableObjectList ScrollRect
new objectList/content ToggleGroup
set objectList.ModifiableObjectList.listEntryPrefab prefabs/row
set objectList.ModifiableObjectList.contentParent objectList/content
new edit EditModeController
set edit.EditModeController.playerMenu playerMenu
";

        [Fact] // through Host: a placed object gets a row; edit mode, selection from the row and the lock toggle
        public void PlacedObjectIsListedAndEditedFromItsRowInEditModeFromHost()
        {
            // The Host script creates a chair from a BuiltIn properties asset and prints its row
            // label. It then switches to Edit mode and clicks the row's select toggle and then its
            // lock toggle. Finally it prints the editor's selection and whether the chair can
            // still be grabbed.
            string output = Host(Workspace(EditorScene) + @"
asset chair WorkspaceObjectProperties
set chair.type BuiltIn
set chair.name Chair
call media.MediaController.CreateWorkspaceObject chair
step 2
print objectList/content/Chair/nameObject.TextMeshProUGUI.text
call modes.GamemodeManager.ChangeGamemode Edit
click objectList/content/Chair/listObjectToggle
click objectList/content/Chair/lockToggle
step 2
print editor.RuntimeEditor.Selection.objects
print Chair.Grabbable.IsInteractable
");
            Assert.Contains("objectList/content/Chair/nameObject.TextMeshProUGUI.text = Chair", output);
            Assert.Contains("editor.RuntimeEditor.Selection.objects = [Chair]", output);
            Assert.Contains("Chair.Grabbable.IsInteractable = False", output);
            var edit = Find<EditModeController>();
            // In edit mode the editor canvas and the editor camera are on, the player camera is
            // off, and walking is disabled.
            Assert.Equal((true, false, true), (edit.canvas.activeSelf, Get<Camera>(edit, "playerCamera").gameObject.activeSelf, Find<Battlehub.RTCommon.RTECamera>().gameObject.activeSelf));
            Assert.False(Find<Melritec.Spaces.PlayerMovement.SpacesDesktopPlayerController>().MovementEnabled);
            var row = Find<ModifiableObjectListEntry>();
            Assert.True(row.GetComponent<UnityEngine.UI.Image>().enabled); // the selected row is highlighted
            Assert.False(Find<WorkspaceObject>("Chair").mediumIsInteractable);

            // Returning to Default switches the cameras back, empties the editor's selection and
            // removes the row's highlight.
            GamemodeManager.Instance.ChangeGamemode(GamemodeManager.Gamemode.Default);
            Assert.Equal((false, true), (edit.canvas.activeSelf, Get<Camera>(edit, "playerCamera").gameObject.activeSelf));
            Assert.Empty(Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>().Selection.objects);
            Assert.False(row.GetComponent<UnityEngine.UI.Image>().enabled);
        }

        [Fact] // the game modes started before the session's runner existed still leave edit mode
        public void EditModeIsLeftWhenTheRunnerCameAfterTheGameModes()
        {
            // The scene holds nothing but one step. Entering Edit and then calling DisableEditMode
            // must end in Default.
            Host(Workspace("step"));
            GamemodeManager.Instance.ChangeGamemode(GamemodeManager.Gamemode.Edit);
            GamemodeManager.Instance.DisableEditMode();
            Assert.Equal(GamemodeManager.Gamemode.Default, GamemodeManager.Instance.gameMode);
        }

        [Fact] // the editor's scaling and the colour property are kept on the workspace object
        public void ScaleAndColourEditsAreKeptOnTheWorkspaceObject()
        {
            Host(Workspace(EditorScene) + @"
asset chair WorkspaceObjectProperties
set chair.type BuiltIn
set chair.name Chair
call media.MediaController.CreateWorkspaceObject chair
step 2");
            var chair = Find<WorkspaceObject>("Chair");
            // The chair is scaled, and RaiseTransformChanged reports the change as an editor
            // change, so the new scale is kept as mediaObjectScale.
            chair.transform.localScale = new Vector3(2, 2, 2);
            var editor = (Battlehub.RTCommon.RTEBase)Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>();
            ((Battlehub.RTCommon.RuntimeObjects)editor.Object).RaiseTransformChanged(chair.GetComponent<Battlehub.RTCommon.ExposeToEditor>());
            Assert.Equal(new Vector3(2, 2, 2), chair.mediaObjectScale);

            // The colour property shows in the inspector as a single "Color" entry. Setting it to
            // red tints the material and is kept in the saved properties.
            var colour = chair.gameObject.AddComponent<SpacesColorProperty>();
            Engine.Step(2);
            var inspector = new Battlehub.RTEditor.ComponentEditor(new Component[] { colour });
            Assert.Equal("Color", inspector.Properties.Single().Label);
            inspector.Properties[0].Value = Color.red;
            Engine.Step(2);
            Assert.Equal(Color.red, chair.GetComponent<MeshRenderer>().material.color);
            Assert.Equal((Color.red, true), (chair.GetProperties().color, chair.GetProperties().hasColorProperty));

            // Object.Destroy takes effect at the end of the frame, so the test steps before
            // checking that the colour is back to white and the flag is cleared.
            Object.Destroy(colour);
            Engine.Step(2);
            Assert.Equal(Color.white, chair.GetComponent<MeshRenderer>().material.color); // the original colour back
            Assert.False(chair.hasColorProperty);
        }

        [Fact] // the placeholder components hold data only
        public void PlaceholderComponentsDoNothing()
        {
            // The placeholder components are created and called, three frames pass, and nothing is
            // logged.
            var go = Make<EditModeToolbar>("toolbar");
            go.gameObject.AddComponent<ObjectRespawner>();
            go.gameObject.AddComponent<MediaWallContentBrowser>();
            go.gameObject.AddComponent<ScreenSharingPreviewController>().parent = go.transform;
            go.gameObject.AddComponent<UploadButton>().OnPointerDown(new UnityEngine.EventSystems.PointerEventData(null));
            Assert.NotNull(new WebGLCopyAndPasteAPI());
            Engine.Step(3);
            Assert.Empty(Logs);
            Assert.NotNull(go.GetComponent<UnityEngine.UI.Button>()); // UploadButton requires one
        }
    }
}
