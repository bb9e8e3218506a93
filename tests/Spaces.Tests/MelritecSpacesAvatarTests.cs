/*
 * Tests the avatar pipeline by running room scripts and then reading the resulting scene and the
 * captured logs. Built-in avatars are declared as sprite assets whose names act as avatar ids.
 * They are gathered into a list that the customization points at, and a profile window's picker
 * builds thumbnail pages from that list. A thumbnail click hands its id to the loader, which puts
 * the model on the player rig and into the profile preview. Other tests check pointing IK, emotes
 * with a cooldown, VR scaling, picker paging and the id-parsing helpers.
 */
using Melritec.Spaces;
using Melritec.Spaces.RPM;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: avatars from the platform's avatar files, the built-in picker, the avatar on the rig, emotes.</summary>
    public class MelritecSpacesAvatarTests : RoomTest
    {
        /// <summary>
        /// Two avatar ids. Each is also the name of a thumbnail sprite, so clicking that thumbnail
        /// passes the same string to the loader as the avatar id.
        /// </summary>
        const string A = "6185a4acfb622cf1cdc49348", B = "64bfa15f0e72c63d7c3934a6";

        /// <summary>The built-in avatars (their ids are the thumbnails' names) and the profile window with the picker.</summary>
        static string Profile(int count = 2) => $@"
asset {A} Sprite
asset {B} Sprite
asset builtins RPM_BuiltInAvatarList
set builtins.builtInAvatar {string.Join(" ", System.Linq.Enumerable.Repeat("{}", count))}
set builtins.builtInAvatar.0.thumbnail {A}
set builtins.builtInAvatar.1.thumbnail {B}
set custom.builtinAvatarList builtins
new prefabs/thumbnail AvatarThumbnailBehaviour Image Button
new profile ProfileWindowController
new profile/builtIns BuiltInAvatarSelection
set profile/builtIns.BuiltInAvatarSelection.thumbnailPrefab prefabs/thumbnail
set profile.ProfileWindowController.builtInAvatarWindow profile/builtIns
";

        /// <summary>
        /// Clicking the second thumbnail on the first page should fetch that model from the shared
        /// platform server, attach it under the rig's prefabRoot, mirror it into the preview holder
        /// and turn on that thumbnail's selection border.
        /// </summary>
        [Fact]
        public void AChosenBuiltInAvatarIsLoadedOntoThePlayerAndPreviewed()
        {
            // The "wait 2" gives the asynchronous model load time to finish before anything is
            // asserted.
            string output = Run(Room(Profile()) + $@"
click profile/builtIns/pageContainer/#0/{B}
wait 2
");
            // The model URL is the server's base URL followed by avatars/<id>.glb, so for B it is
            // BaseUrl + "avatars/" + B + ".glb".
            Assert.Contains($"LoadAvatar_RPMCore: {PlatformServer.Shared.BaseUrl}avatars/{B}.glb", output);
            var avatar = Find<RPM_AvatarToPlayerRig>();
            Assert.Equal("RPM Custom Avatar: " + B, avatar.AvatarGO.name);
            // The model must sit under the rig's prefabRoot child, not directly under the rig.
            Assert.Same(avatar.transform.Find("prefabRoot"), avatar.AvatarGO.transform.parent);
            // The rig's HeadTop_End reference is filled only once the loaded model is in place.
            Assert.NotNull(avatar.HeadTop_End);
            Assert.Equal("RPM Custom Avatar: " + B, GameObject.Find("previewAvatarHolder").transform.GetChild(0).name);
            // The thumbnail object is named after its id, so GameObject.Find(B) reaches the
            // clicked one.
            Assert.True(GameObject.Find(B).transform.Find("selectionBorder").gameObject.activeSelf);

            // Walking on the desktop rig drives the avatar's animator through the networked flags.
            Find<Melritec.Spaces.MobileControls.Spaces2DPlayerController>().moveInput = new Vector2(0, 1);
            // Two tenths of a second lets the walking input reach the animator's parameters.
            Engine.Wait(0.2f);
            Assert.True(avatar.AvatarGO.GetComponent<Animator>().GetBool("IsWalking"));
            Assert.False(avatar.AvatarGO.GetComponent<Animator>().GetBool("IsIdle"));

            // An id of no known form is not loaded, and the current avatar stays.
            bool failed = false;
            Find<RPM_AvatarManager>().LoadAvatar("abc", null, () => failed = true);
            Engine.Step(2);
            Assert.True(failed);
            Assert.Contains("Error: Avatar ID does not match known id pattern. ID: abc", Logs);
            // The model's name still ends in B, so a rejected id leaves the loaded avatar where it
            // was.
            Assert.Equal("RPM Custom Avatar: " + B, avatar.AvatarGO.name);

            // A custom avatar that cannot be had is not previewed: the spinner goes, the preview stays.
            _ = LocalPlayer.Instance.SetLocalAvatarIdentifier("abc");
            // The returned task is discarded, so the wait is what gives the preview load time to
            // fail.
            Engine.Wait(2);
            // previewLoadingCircle is read through Get, which reaches a non-public field; it must
            // be hidden once the load fails.
            Assert.False(Get<GameObject>(Find<ProfileWindowController>(), "previewLoadingCircle").activeSelf);
            Assert.Equal("RPM Custom Avatar: " + B, GameObject.Find("previewAvatarHolder").transform.GetChild(0).name);
        }
    
        /// <summary>
        /// A kinematic grabbable box placed two units along the camera's forward should make the
        /// avatar controller set its networked pointing flag and raise the arm IK weight to 0.9.
        /// </summary>
        [Fact]
        public void TheLocalAvatarPointsAtAnInteractableUnderTheMouse()
        {
            // The stored user JSON gives the local player avatar A, so an avatar with its
            // animation controller exists before the box appears.
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, $"{{\"username\":\"Ann\",\"rpm_avatar_id\":\"{A}\"}}");
            Run(Room());
            var cam = Camera.main.transform;
            var at = cam.position + cam.forward * 2;
            // The box is kinematic so it stays in place during the one-second wait.
            Run($"new box BoxCollider Rigidbody Grabbable\nset box.layer 8\nset box.Transform.localPosition {at.x},{at.y},{at.z}\nset box.Rigidbody.isKinematic true\nwait 1\n");
            var animation = Find<RPM_Avatar2DAnimationController>();
            Assert.True(Get<RPM_Avatar2DAnimationController.PlayerIkNetworkStruct>(animation, "PlayerIkRef").IsPointing);
            // The weight is compared to three decimals.
            Assert.Equal(0.9f, Get<RootMotion.FinalIK.ArmIK>(animation, "armIK").solver.IKPositionWeight, 3);
        }

        /// <summary>
        /// Wave is clicked and then Clap; the second click falls inside the cooldown, so only
        /// Wave's emote is checked and a cooldown log is expected.
        /// </summary>
        [Fact]
        public void AnEmoteClickedInTheListAppearsInFrontOfTheFirstPersonCameraWithACooldown()
        {
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, $"{{\"username\":\"Ann\",\"rpm_avatar_id\":\"{A}\"}}");
            // Only the first emote gets an image, and the spawner on the player prefab shares the
            // list controller's language container.
            Run(Room(@"
asset wave Sprite
asset english EmotesContainer
set english.languageCode en
set english.emotes {""name"":""Wave""} {""name"":""Clap""}
set english.emotes.0.image wave
new prefabs/emote EmoteBehaviour
new prefabs/emote/canvas Canvas
new prefabs/emoteButton Button Image
new prefabs/emoteButton/icon Image
new prefabs/emoteButton/label TextMeshProUGUI
new emoteList EmoteListController
set emoteList.EmoteListController.languageContainers english
set emoteList.EmoteListController.emoteButtonPrefab prefabs/emoteButton
set prefabs/player/emotes.EmoteSpawner.languageContainers english
set prefabs/player/emotes.EmoteSpawner.emotePrefab prefabs/emote
") + @"
click emoteList/emoteContentHolder/#0
click emoteList/emoteContentHolder/#1
");
            // The button names follow the container's emote order, each being "<name> Emote
            // Button".
            Assert.Equal(new[] { "Wave Emote Button", "Clap Emote Button" }, Find<Melritec.Spaces.Emote.EmoteListController>().transform.Find("emoteContentHolder").Cast<Transform>().Select(t => t.name));
            var emote = Find<Melritec.Spaces.Emote.EmoteBehaviour>();
            var cam = Camera.main.transform;
            // On the desktop in first person, the emote is placed 0.2 units along the camera's
            // forward.
            Assert.Equal(cam.position + cam.forward * 0.2f, emote.transform.position); // first person, desktop
            Assert.Equal(0.3f, emote.GetComponentInChildren<Canvas>().transform.localScale.x, 3);
            Assert.Equal("wave", emote.transform.Find("image").GetComponent<UnityEngine.UI.Image>().sprite.name);
            // The remaining time is printed with two decimals, so this log shows the second click
            // arriving with 0.20 s of cooldown left.
            Assert.Contains(Logs, l => l == "Emotespawn is on cooldown. Remaining time: 0.20");
            // The unknown name is reported together with the container's languageCode "en".
            Find<Melritec.Spaces.Emote.EmoteSpawner>().RpcSpawnEmote("Dance");
            Assert.Equal("Error: Emote 'Dance' not found in container for language en", Logs.Last());
        }
    
        /// <summary>
        /// With a headset reported active and a body height of 1.87, the avatar gets VRIK, a
        /// uniform scale of 1.1 and a head scaled to zero.
        /// </summary>
        [Fact]
        public void AVrUsersAvatarGetsIkAndIsScaledToTheBodyHeight()
        {
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, $"{{\"username\":\"Ann\",\"rpm_avatar_id\":\"{A}\"}}");
            LocalPlayer.LocalUserBodyHeight = 1.87f;
            // headsetActive must be set before the room script runs so the VR path is taken; the
            // finally block clears it even if Run throws.
            EngineXR.headsetActive = true;
            try
            {
                // The VR rig starts inactive and is wired into the rig manager's _vrRig so the
                // manager can switch to it.
                Run(Room(@"
new vr SpacesVRPlayerRig
set vr.active false
new vr/head Camera
set vr.SpacesVRPlayerRig._root vr
set vr.SpacesVRPlayerRig._head vr/head
set vr.SpacesVRPlayerRig._camera vr/head
set rigs.SpacesRigManager._vrRig._rig vr
"));
            }
            finally { EngineXR.headsetActive = false; }
            var rig = Find<RPM_AvatarToPlayerRig>();
            Assert.NotNull(rig.AvatarGO.GetComponent<RootMotion.FinalIK.VRIK>());
            Assert.Equal(1.1f, rig.AvatarGO.transform.localScale.x, 3);
            // A zero-scaled head keeps it out of the local player's own view.
            Assert.Equal(Vector3.zero, rig.AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetHead.localScale); // not in the own view
        }
    
        /// <summary>
        /// Thirty thumbnails at twelve per page give pages of 12, 12 and 6. The current id avatar14
        /// is index 14, and 14 / 12 = 1, so the picker opens on the second page.
        /// </summary>
        [Fact]
        public void ThePickerShowsTwelveAvatarsAPageAndOpensOnThePageOfTheCurrentOne()
        {
            // The current avatar id matches one of the sprite names created below.
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, "{\"rpm_avatar_id\":\"avatar14\"}");
            // This is a bare scene with no room: only the local player and a picker whose
            // thumbnail prefab lies under an inactive root. "step" runs their start-up.
            Run(@"
new local LocalPlayer
new prefabs
set prefabs.active false
new prefabs/thumbnail AvatarThumbnailBehaviour Image Button
new picker BuiltInAvatarSelection
set picker.BuiltInAvatarSelection.thumbnailPrefab prefabs/thumbnail
step
");
            // Sprites named avatar0 to avatar29 act as the built-in avatar ids.
            var avatars = Enumerable.Range(0, 30).Select(i =>
            {
                var sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero);
                sprite.name = "avatar" + i;
                return new BuiltInAvatar { thumbnail = sprite };
            }).ToList();
            string chosen = null;
            var picker = Find<BuiltInAvatarSelection>();
            // The selection callback records the id, so a click can be checked without loading
            // anything.
            picker.SetupBuiltInAvatarPages(avatars, id => chosen = id);
            var pages = picker.transform.Find("pageContainer").Cast<Transform>().ToList();
            Assert.Equal(new[] { 12, 12, 6 }, pages.Select(p => p.childCount));
            Assert.Equal(new[] { false, true, false }, pages.Select(p => p.gameObject.activeSelf));
            Assert.True(pages[1].Find("avatar14/selectionBorder").gameObject.activeSelf);
            var counter = picker.transform.Find("pageCounter").GetComponent<TMPro.TMP_Text>();
            Assert.Equal("2/3", counter.text);
            // From page 2 of 3, the first click goes to page 3 and the second wraps round to page
            // 1.
            Host("click picker/nextPageButton\nclick picker/nextPageButton");
            Assert.Equal("1/3", counter.text); // wraps around
            // avatar3 lies on the first page, at index 0 of pageContainer.
            Host("click picker/pageContainer/#0/avatar3");
            Assert.Equal("avatar3", chosen);

            Assert.Null(AvatarController.BuiltInAvatars); // neither a customization nor a resource holds the list
            Assert.Equal("Error: Built in avatar List could not be loaded!", Logs.Last());
            // Only the id is kept from a model URL: the part between the last slash and ".glb".
            Assert.Equal(A, RPM_AvatarLoader.IsolateAvatarID($"https://models.example/{A}.glb"));
            // "ABC123" is classed as a short code, while "abc" matches no pattern.
            Assert.Equal(RPM_AvatarLoader.CODEMATCH.SHORTCODE, RPM_AvatarLoader.DoesIDMatchRPMPattern("ABC123"));
            Assert.Equal(RPM_AvatarLoader.CODEMATCH.NO_MATCH, RPM_AvatarLoader.DoesIDMatchRPMPattern("abc"));
        }
    }
}
