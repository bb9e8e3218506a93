/*
 * Drives the media features through the test platform: each test builds its objects from a scene
 * script run by Host, often wrapped in Workspace, pushes data through the real controllers, then
 * checks the fake server's store, the logged messages and the resulting objects. Upload and
 * Buttons link the coroutine-based code to the synchronous tests by stepping the engine until a
 * callback or a list state arrives, so each upload has finished before the next assertion reads
 * Server.Store. MediaScene supplies the media list, its filter and the object list, and
 * WallPrefabs supplies the inactive page prefabs and the avatar the walls measure distance from.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using Melritec.Spaces;
using Melritec.Spaces.MediaWallCtrl;
using Melritec.Spaces.Utils;
using SFB;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Part 005: media centre (upload, list, spawn, download), media walls, model thumbnails, screenshots.</summary>
    public class SpacesMediaTests : PlatformTest
    {
        /// <summary>The media list with its entry prefab and type filter, the image medium's prefab, and the object list it is entered in.</summary>
        const string MediaScene = @"
new prefabs
call prefabs.SetActive false
new prefabs/entry Spaces_UI_Button
new prefabs/entry/button MediumButton Image
new prefabs/entry/button/preview MediaPreview Image
new prefabs/toggle UnityEngine.UI.Toggle
new prefabs/toggle/label TextMeshProUGUI
asset canvasPaint Material
new prefabs/picture NetworkObject WorkspaceObject ModifiableObject
new prefabs/picture/quad MeshRenderer
set prefabs/picture/quad.MeshRenderer.sharedMaterial canvasPaint
new prefabs/row ModifiableObjectListEntry UnityEngine.UI.Toggle Image
set media.MediaController.imagePrefab prefabs/picture
set media.MediaController.localized_Uploading {""m_TableEntryReference"":""Uploading""}
set media.MediaController.localized_MaxUploadSizeExceeded {""m_TableEntryReference"":""Too big""}
new objectList ModifiableObjectList ScrollRect
new objectList/content ToggleGroup
set objectList.ModifiableObjectList.listEntryPrefab prefabs/row
set objectList.ModifiableObjectList.contentParent objectList/content
new menu ScrollRect
new menu/filter MediaListFilter
set menu/filter.MediaListFilter.filterTogglePrefab prefabs/toggle
new menu/library MediaListManager
set menu/library.MediaListManager.mediaLibraryEntryPrefab prefabs/entry
set menu/library.MediaListManager.mediaListFilter menu/filter
";

        /// <summary>
        /// Reads a fixture file as raw bytes; the Poster fixture is a PNG that later assertions
        /// treat as 4 pixels wide and 2 high.
        /// </summary>
        static byte[] Bytes(string path) => File.ReadAllBytes(path);

        /// <summary>A GLB whose one mesh spans (-1,0,-1)..(1,2,1).</summary>
        static byte[] Glb()
        {
            // The JSON declares one scene node whose mesh has a single POSITION accessor with only
            // min and max bounds and no buffer, so the file carries a bounding box but no vertex
            // data.
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"name\":\"Box\",\"mesh\":0}],"
                + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0}}]}],\"accessors\":[{\"min\":[-1,0,-1],\"max\":[1,2,1]}]}";
            while (json.Length % 4 != 0) json += " ";
            // The JSON has been padded with spaces to a multiple of four bytes because GLB chunks
            // must be 4-byte aligned, and the chunk length written below is that padded length.
            var glb = new MemoryStream();
            var w = new BinaryWriter(glb);
            // The header holds the magic, version 2 and the total length; the three header words
            // plus the chunk's two prefix words make the 20, so a 100-byte JSON gives a 120-byte
            // file.
            w.Write(Encoding.ASCII.GetBytes("glTF")); w.Write(2u); w.Write((uint)(20 + json.Length));
            // A single chunk follows: its length, its type tag, then the padded ASCII JSON; no
            // binary chunk is written.
            w.Write((uint)json.Length); w.Write(0x4E4F534Au); w.Write(Encoding.ASCII.GetBytes(json));
            return glb.ToArray();
        }

        /// <summary>
        /// Uploads through MediaController's coroutine and steps the engine for at most 10 seconds
        /// until its callback runs, returning the identifier the callback received.
        /// </summary>
        string Upload(byte[] bytes, string extension, string name)
        {
            string id = null;
            // A separate flag ends the wait even when the callback hands back null, so a refused
            // upload does not hold the loop for the full timeout.
            bool done = false;
            MediaController.Instance.StartCoroutine(MediaController.Instance.UploadFileRoutine(bytes, extension, name, i => { id = i; done = true; }, false));
            Engine.StepUntil(() => done, 10f);
            return id;
        }

        /// <summary>The list's buttons once it holds the given number (refreshed first unless something else rebuilds it).</summary>
        MediumButton[] Buttons(int count, bool refresh = true)
        {
            var list = Find<MediaListManager>();
            // Callers that rely on an upload's own refresh or on the filter rebuilding the list
            // pass false, so the wait sees that rebuild rather than one this helper started.
            if (refresh) list.UpdateButtonList();
            // A button only counts once its mediumName is set, so the wait ends after entries are
            // filled in, not merely instantiated; inactive buttons are included so entries hidden
            // by the filter still count.
            Engine.StepUntil(() => list.transform.childCount == count && list.GetComponentsInChildren<MediumButton>(true).Count(b => b.mediumName != null) == count, 5f);
            // Returns every button, inactive ones too, in hierarchy order, which the list tests
            // read as display order.
            return list.GetComponentsInChildren<MediumButton>(true);
        }

        [Fact] // an upload checks size and data, shows its progress, then lists the new medium
        public void UploadChecksSizeAndDataAndShowsItsProgress()
        {
            Host(Workspace(MediaScene) + "call LocalPlayer.set_HasLoggedIn true");
            var media = MediaController.Instance;
            // A limit of 0 MB makes any selected file too big, so the poster is refused before
            // anything is sent.
            media.maxFileSizeInMB = 0;
            // The queued path is what the next file dialog returns.
            StandaloneFileBrowser.SelectedPaths.Enqueue(new[] { Poster });
            media.OnButtonUpload();
            Engine.StepUntil(() => Logs.Contains("Error: Selected File is too big, abort!"), 2f);
            // The popup joins the localized too-big text with the limit in MB, here 0.
            Assert.Equal("Too big \n(0 MB)", Find<global::Spaces.Common.InfoPopup>().GetComponentInChildren<TMPro.TMP_Text>(true).text);
            // Empty data is refused before the coroutine's first yield, which is why the log can
            // be checked without stepping a frame.
            media.StartCoroutine(media.UploadFileRoutine(new byte[0], ".png", "empty.png"));
            Assert.Contains("Error: No data found, abort!", Logs);
            // Neither refused upload reached the server.
            Assert.Empty(Server.Store.Media);

            media.maxFileSizeInMB = 5;
            media.StartCoroutine(media.UploadFileRoutine(Bytes(Poster), ".png", "poster.png"));
            // Starting the coroutine shows the loading popup at once, headed with the localized
            // uploading text and the file name, with a progress text ending in a percent sign.
            Assert.True(media.loadingPopup.activeSelf);
            Assert.Equal(("Uploading", "poster.png"), (media.loadingHeadlineText.text, media.loadingAssetText.text));
            Assert.EndsWith("%", media.loadingMessageText.text);
            Engine.StepUntil(() => !media.loadingPopup.activeSelf, 5f); // two seconds after the upload
            Assert.Equal("image/png", Server.Store.Media.Single().mime_type);
            Assert.Equal("poster.png", Buttons(1, false).Single().mediumName); // the open list is refreshed
        }

        [Fact] // the list shows own and public media by date, with thumbnails by type, and filters them by type
        public void MediaListShowsMediaByDateAndFiltersThemByType()
        {
            Host(Workspace(MediaScene) + "call LocalPlayer.set_HasLoggedIn true");
            // Uploaded first, the PDF heads the list, which the assertion below shows ordered by
            // ascending date.
            string pdfId = Upload(Encoding.ASCII.GetBytes("%PDF-1.4 plan"), ".pdf", "plan.pdf");
            Buttons(1, false); // each upload's own refresh lands before the list is asked again
            Upload(Bytes(Poster), ".png", "poster.png");
            Buttons(2, false);
            var other = Server.Store.NewUser("x@example.com", "melritec");
            // A public model owned by another user of the same org and dated far ahead is put
            // straight into the store; it shows that others' public media are listed and, by its
            // date, that the newest item comes last.
            Server.Store.Media.Add(new Servers.PlatformStore.Medium { identifier = new string('b', 32), name = "model.glb", mime_type = "model/gltf-binary",
                owner_uuid = other.uuid, org = "melritec", is_public = true, updated_at = "2099-01-01" });

            var buttons = Buttons(3);
            Assert.Equal(new[] { "plan.pdf", "poster.png", "model.glb" }, buttons.Select(b => b.mediumName));
            Assert.Equal(new[] { MediaController.MediaType.pdf, MediaController.MediaType.png, MediaController.MediaType.glb }, buttons.Select(b => b.mediumType));
            // A PDF's add button shows the download sprite, since clicking it saves the file
            // instead of placing it.
            Assert.Equal(buttons[0].pdfDownloadSprite, buttons[0].addButtonImage.sprite);
            Assert.Equal((true, false), (buttons[0].accessChangeButton.gameObject.activeSelf, buttons[2].accessChangeButton.gameObject.activeSelf)); // others' media keep their access
            Assert.Equal(pdfId, buttons[0].identifier);

            var filter = Find<MediaListFilter>();
            filter.toggleDict[MediaController.MediaType.pdf].isOn = false; // the user's filter rebuilds the list
            Engine.Step();
            buttons = Buttons(3, false);
            // Only the PDF's entry is hidden; filtered entries stay in the list as inactive
            // children.
            Assert.Equal(new[] { false, true, true }, buttons.Select(b => b.gameObject.activeSelf));
            // Setting the filter by types updates the static FilterValue and MatchFilter shared by
            // every list.
            filter.SetFilterValue(new[] { MediaController.MediaType.jpg, MediaController.MediaType.png });
            Assert.Equal((12, false, true), (MediaListFilter.FilterValue, MediaListFilter.MatchFilter(MediaController.MediaType.pdf), MediaListFilter.MatchFilter(MediaController.MediaType.png)));
            // JPEG maps to 8, plain text to 1, and generic binary data to the same value as a GLB
            // model.
            Assert.Equal(new[] { 8, 2, 2, 1 }, new[] { "image/jpeg", "model/gltf-binary", "application/octet-stream", "text/plain" }.Select(MediaController.Instance.ParseMimeToEnum));
        }

        [Fact] // through Host: an image medium is placed and shown at its aspect; a PDF is saved; participants may not place
        public void MediumButtonPlacesAnImageAndSavesAPdfFromHost()
        {
            // A ConfirmDialog is wired to the list so the access change below can be confirmed.
            Host(Workspace(MediaScene + "new confirm ConfirmDialog\nset menu/library.MediaListManager.confirmDialog confirm") + "call LocalPlayer.set_HasLoggedIn true");
            Upload(Bytes(Poster), ".png", "poster.png");
            // Waiting for each refresh before the next upload keeps the list at the expected
            // count.
            Buttons(1, false);
            Upload(Encoding.ASCII.GetBytes("%PDF-1.4 plan"), ".pdf", "plan.pdf");
            Buttons(2, false);
            string saveAs = Path.Combine(Path.GetTempPath(), "spaces-plan-" + Guid.NewGuid().ToString("N") + ".pdf");
            StandaloneFileBrowser.SelectedPaths.Enqueue(new[] { saveAs });
            // Entries follow upload order, so #0 is the poster, placed as a workspace object, and
            // #1 the PDF, written to the queued save path; the wait lets both finish.
            Host("click menu/library/#0/button/addButton\nclick menu/library/#1/button/addButton\nwait 1");
            var quad = Find<WorkspaceObject>("poster.png").GetComponentInChildren<MeshRenderer>();
            // The quad takes the image's aspect: the 4×2 poster gives a scale of 2 by 1.
            Assert.Equal(new Vector3(2, 1, 1), quad.transform.localScale);
            // The placed quad's material carries the downloaded texture at its full 4-pixel width.
            Assert.Equal(4, quad.material.mainTexture.width);
            Assert.Equal("%PDF-1.4 plan", File.ReadAllText(saveAs));
            File.Delete(saveAs);

            Host("click menu/library/#0/button/accessChangeButton\nset confirm/dropdown.TMP_Dropdown.value 1\nclick confirm/confirmButton\nwait 0.5"); // the owner shares the image with the team
            Assert.True(Server.Store.Media.Single(m => m.name == "poster.png").is_public);

            // Switching the local user to an event participant takes away the right to place
            // media.
            LocalPlayer.Instance.SetLocalAppUser(new Melritec.Spaces.Platform.SpacesPlatformClient.AppUser
                { uuid = "p1", event_user = new Melritec.Spaces.Platform.SpacesPlatformClient.EventUser { event_role = "participant" } });
            Host("click menu/library/#0/button/addButton\nstep 2");
            // Only the poster placed earlier is found; the inactive prefab is not returned by
            // FindObjectsOfType without its include-inactive flag.
            Assert.Single(Object.FindObjectsOfType<WorkspaceObject>());
            Assert.Equal("permission denied", Find<global::Spaces.Common.InfoPopup>().GetComponentInChildren<TMPro.TMP_Text>(true).text);
        }

        [Fact] // an uploaded model gets a rendered 256×256 thumbnail as its preview image
        public void UploadedModelGetsARenderedThumbnail()
        {
            Host(Workspace(MediaScene + @"
new thumbs ThumbnailCreator
set thumbs.ThumbnailCreator.delay 0.1
") + "call LocalPlayer.set_HasLoggedIn true");
            // The generated GLB has bounds but no vertices, which is still enough for a thumbnail
            // to be rendered.
            string id = Upload(Glb(), ".glb", "box.glb");

            var medium = Server.Store.MediumById(id);
            Assert.Equal("model/gltf-binary", medium.mime_type);
            // The preview arrives after the upload has completed, so the test steps until the
            // stored medium has one.
            Engine.StepUntil(() => medium.preview != null, 5f);
            // LoadImage replaces the placeholder 2×2 size with the decoded image's size.
            var preview = new Texture2D(2, 2);
            Assert.True(preview.LoadImage(medium.preview));
            Assert.Equal((256, 256), (preview.width, preview.height));
            Assert.Null(GameObject.Find("box.glb")); // the model was only there for the picture
        }

        [Fact] // a thumbnail of a stored model whose URL cannot be had is not made
        public void ThumbnailOfAnUnknownModelIsNotMade()
        {
            Host(Workspace(MediaScene + "new thumbs ThumbnailCreator"));
            bool? made = null;
            // An id of 32 'c' characters matches no stored medium, so no URL is found and the task
            // completes with false.
            Find<ThumbnailCreator>().CreateNewThumbnail(new string('c', 32)).ContinueWith(ok => made = ok);
            Engine.StepUntil(() => made != null, 5f);
            Assert.False(made);
            Assert.Contains("Error: Could not retrieve url, abort thumbnail creation.", Logs);

            made = null; // model bytes that are no GLB: no thumbnail, and the load object is cleared
            // Passing the bytes directly skips the URL lookup; the name given is the one the
            // temporary load object would carry.
            Find<ThumbnailCreator>().CreateNewThumbnail(null, System.Text.Encoding.ASCII.GetBytes("not a model file"), "broken").ContinueWith(ok => made = ok);
            Engine.StepUntil(() => made != null, 5f);
            // One more frame lets the destroyed load object disappear, since Unity removes
            // destroyed objects at the end of the frame.
            Engine.Step(1);
            Assert.False(made);
            Assert.Null(GameObject.Find("broken"));
        }

        [Fact] // the countdown blinks, then the main camera's picture is uploaded as a dated JPG
        public void ScreenshotIsUploadedAsADatedJpg()
        {
            Host(Workspace(MediaScene + @"
new ui Spaces_UI_Settings
new shots ScreenshotController
new cam Camera
set cam.tag MainCamera
set cam.Camera.backgroundColor 0,0.5,1,1
set cam.Camera.clearFlags SolidColor
"));
            var shots = ScreenshotController.instance;
            // The expected name is taken before the shot and again after it, so crossing a minute
            // boundary during the sequence still matches.
            string before = DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".jpg";
            string id = null;
            shots.StartCoroutine(shots.ScreenshotSequence(i => id = i, false));
            // At 0.1 s the red dot is lit and by 0.6 s it is off, showing that it blinks during
            // the countdown.
            Engine.Wait(0.1f);
            Assert.True(shots.redDot.enabled);
            Engine.Wait(0.5f);
            Assert.False(shots.redDot.enabled);
            // Capture and upload can take a while, so up to 15 seconds are allowed.
            Engine.StepUntil(() => id != null, 15f);

            var medium = Server.Store.MediumById(id);
            Assert.Contains(medium.name, new[] { before, DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".jpg" });
            var picture = new Texture2D(2, 2);
            Assert.True(picture.LoadImage(medium.file));
            // The picture keeps the screen's width, and its corner pixel is the camera's clear
            // colour 0, 0.5, 1 on the 0–255 scale, which is (0, 128, 255).
            Assert.Equal((Screen.width, new Color32(0, 128, 255, 255)), (picture.width, picture.GetPixel(0, 0) is Color c ? (Color32)c : default));
            // The countdown visuals are hidden again once the shot is done.
            Assert.False(shots.visuals.activeSelf);
        }

        [Fact] // without a main camera nothing is taken after the countdown
        public void ScreenshotWithoutCameraTakesNothing()
        {
            // No camera tagged MainCamera is created here.
            Host(Workspace(MediaScene + "new ui Spaces_UI_Settings\nnew shots ScreenshotController"));
            bool called = false;
            var routine = ScreenshotController.instance.StartCoroutine(ScreenshotController.instance.ScreenshotSequence(_ => called = true, false));
            // Six seconds covers the countdown, after which neither the callback nor the server
            // has been reached.
            Engine.Wait(6f);
            Assert.False(called);
            Assert.Empty(Server.Store.Media);
        }

        /// <summary>Page prefabs of the media walls (an image page, a video page with its player, a dot) and the local avatar the walls measure distance to.</summary>
        const string WallPrefabs = @"
new wallPrefabs
call wallPrefabs.SetActive false
new wallPrefabs/page ImageController
new wallPrefabs/video VideoController
new wallPrefabs/video/loadingCircle Image TurnImage
set wallPrefabs/video.VideoController.loadingCircle wallPrefabs/video/loadingCircle
new wallPrefabs/dot Image
asset mute BoolVar
new avatar NetworkObject SpacesAvatarSyncFusion
set avatar.SpacesAvatarSyncFusion.MuteBoolVar mute
";

        [Fact] // the wall's images and links are kept on its workspace object; only 32-character ids are looked up
        public void MediaWallKeepsItsImagesAndLinksOnTheWorkspaceObject()
        {
            // MediaWallContentManager sits on the workspace object itself, so the id and URL lists
            // it fills are that object's fields.
            Host(Workspace(WallPrefabs + @"
new wall NetworkObject WorkspaceObject ExposeToEditor MediaWallContentManager
set wall.Transform.localPosition 0,0,4
new wall/screen MediaWall MediaWallController
new wall/screen/link UILinkButton
set wall/screen.SpacesNetworkIdentity.netId 41
set wall/screen.MediaWallController.imagePagePrefab wallPrefabs/page
set wall/screen.MediaWallController.listPointPrefab wallPrefabs/dot
set wall/screen.MediaWallController.linkButton wall/screen/link
"));
            string id = Upload(Bytes(Poster), ".png", "poster.png");
            var wall = Find<MediaWallContentManager>();
            var wo = wall.GetComponent<WorkspaceObject>();
            var pages = Get<Transform>(Find<MediaWallController>(), "pageHolder");
            // Three ids go in: the real upload, a 5-character one and a 32-character one unknown
            // to the server; all three are kept, but only the upload becomes a page.
            wall.AddMedia(id);
            wall.AddMedia("short");
            wall.AddMedia(new string('f', 32));
            // The wait ends once the single page exists and its image has loaded.
            Engine.StepUntil(() => pages.childCount == 1 && pages.GetChild(0).GetComponent<ImageController>() is var page && Get<Image>(page, "ownImage").sprite != null, 5f);

            Assert.Equal(new[] { id, "short", new string('f', 32) }, wo.mediaWallImageIds);
            // Each id has a parallel URL slot, empty until set.
            Assert.Equal(new[] { "", "", "" }, wo.mediaWallURLs);
            Assert.Equal(1, pages.childCount); // the short id is not looked up, the unknown one fails
            Assert.Contains("Error: Failed to retrieve backend URL for media wall image: " + new string('f', 32), Logs);

            // The display rows are built from the stored ids with 1-based names, so the second
            // item is Image 2.
            var rows = wall.MediaItemsDisplay;
            Assert.Equal("Image 2", rows[1].displayName);
            // A bare host with a trailing newline is trimmed and given an https scheme; assigning
            // the rows back writes the result to the object and to the link button.
            rows[0].url = "example.com\n";
            wall.MediaItemsDisplay = rows;
            Engine.Wait(1.2f);
            Assert.Equal("https://example.com", wo.mediaWallURLs[0]);
            Assert.Contains("Warning: URL for Image 1 was automatically corrected from 'example.com\n' to 'https://example.com'", Logs);
            Assert.Equal("https://example.com", Find<UILinkButton>().url);
            // Validation keeps a www host as is and only prefixes the scheme.
            Assert.Equal("https://www.x.de", new MediaItem("i", "www.x.de").GetValidatedUrl());

            wo.Object.ReleaseStateAuthority(); // someone else held the wall: clearing asks for authority and waits for it
            wall.ResetMediaList();
            Engine.Wait(0.5f);
            Assert.True(wo.HasStateAuthority);
            Assert.Empty(wo.mediaWallImageIds);
            // Clearing the list also removes every page.
            Assert.Equal(0, pages.childCount);
        }

        [Fact] // through Host: a room's wall placeholder gets a networked wall with a page per item, paged for everyone
        public void PlaceholderWallShowsAPagePerItemNearThePlayerFromHost()
        {
            Host(Workspace(WallPrefabs + @"
new rooms RoomController
set rooms.RoomController.enabled false
new wallPrefabs/wall NetworkObject MediaWallController
set wallPrefabs/wall.MediaWallController.imagePagePrefab wallPrefabs/page
set wallPrefabs/wall.MediaWallController.videoPagePrefab wallPrefabs/video
set wallPrefabs/wall.MediaWallController.listPointPrefab wallPrefabs/dot
new spawner MediaWallSpawner
set spawner.MediaWallSpawner.mediaWallPrefab wallPrefabs/wall
new placeholder MediaWall MeshRenderer
set placeholder.SpacesNetworkIdentity.netId 9
set placeholder.Transform.localPosition 0,1,20
"));
            string id = Upload(Bytes(Poster), ".png", "poster.png");
            // Three items: an uploaded image, a video given as a Drive view link, and an image
            // with an empty URL that is logged and skipped, leaving two pages.
            Find<MediaWall>().mediaContent = new System.Collections.Generic.List<MediaWall.MediaContent>
            {
                new MediaWall.MediaContent { type = MediaWall.ContentType.IMAGE, fileURL = id },
                new MediaWall.MediaContent { type = MediaWall.ContentType.VIDEO, fileURL = "https://drive.google.com/file/d/ABC_123/view" },
                new MediaWall.MediaContent { type = MediaWall.ContentType.IMAGE, fileURL = "" },
            };
            ((System.Action)typeof(RoomController).GetField("OnNewRoomLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(RoomController.instance))();
            var wall = Find<MediaWallController>();
            var pages = Get<Transform>(wall, "pageHolder");
            Engine.StepUntil(() => pages.childCount == 2, 5f);

            // The spawned wall takes the placeholder's position.
            Assert.Equal(new Vector3(0, 1, 20), wall.transform.position);
            Assert.False(Object.FindObjectsOfType<MediaWall>(true).Single().gameObject.activeSelf); // the placeholder is hidden
            Assert.Contains("Error: MW URL is null or empty. Content: ", Logs);
            // The video page's player gets a direct download URL built from the file id in the
            // Drive view link.
            Assert.Equal("https://drive.google.com/uc?export=download&id=ABC_123", Get<UnityEngine.Video.VideoPlayer>(pages.GetChild(1).GetComponent<VideoController>(), "ownVC").url);
            Assert.False(pages.gameObject.activeSelf); // 20 m away, the radius is 6.5
            // At z 15 the avatar is 5 m from the wall, inside the 6.5 m radius, so the pages show
            // and the image loads; back at the origin it is 20 m away and they hide after one
            // frame.
            Find<SpacesAvatarSyncFusion>().transform.position = new Vector3(0, 0, 15);
            Engine.StepUntil(() => Get<Image>(pages.GetChild(0).GetComponent<ImageController>(), "ownImage").sprite != null, 5f);
            Assert.True(pages.gameObject.activeSelf);
            Find<SpacesAvatarSyncFusion>().transform.position = Vector3.zero;
            Engine.Step();
            Assert.False(pages.gameObject.activeSelf);

            // Next is pressed twice with two pages; after the first press the second dot's colour
            // is printed, and it reads as white.
            string output = Host("click wall(Clone)/nextButton\nstep 2\ncall wall(Clone)/pointListHolder/#1.Image.color.ToString\nclick wall(Clone)/nextButton\nstep 2");
            Assert.Contains("-> RGBA(1.000, 1.000, 1.000, 1.000)", output);
            Assert.Equal(new[] { true, false }, Enumerable.Range(0, 2).Select(i => pages.GetChild(i).gameObject.activeSelf)); // wrapped to the first page
        }

        [Fact] // the culler turns off the walls farther than 50 m from the camera, checked every half second
        public void WallsFarFromTheCameraAreCulled()
        {
            // The near wall stands 40 m from the camera at the origin and the far one 60 m, on
            // either side of the 50 m limit.
            Host(Workspace(@"
new rooms RoomController
set rooms.RoomController.enabled false
new cam Camera
set cam.tag MainCamera
new near MediaWallController
set near.Transform.localPosition 0,0,40
new far MediaWallController
set far.Transform.localPosition 0,0,60
new culler MediaWallCuller
"));
            ((System.Action<string>)typeof(RoomController).GetField("OnRoomLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(RoomController.instance))("room");
            // The room load event is fired through reflection as in the placeholder test; a tenth
            // of a second later the far wall is already culled.
            Engine.Wait(0.1f);
            // GameObject.Find skips inactive objects, so far is no longer found once culled.
            Assert.Equal((true, false), (Find<MediaWallController>("near").gameObject.activeSelf, GameObject.Find("far") != null));
            // With the camera at z 20 both walls are within 50 m (20 m and 40 m), so after the
            // next half-second check every wall, inactive ones included in the search, is active.
            Find<Camera>().transform.position = new Vector3(0, 0, 20);
            Engine.Wait(0.6f);
            Assert.True(Object.FindObjectsOfType<MediaWallController>(true).All(w => w.gameObject.activeSelf));
        }
    }
}
