using Melritec.Spaces;
using Melritec.Spaces.RPM;
using UnityEngine;
using Xunit;

namespace Spaces.Tests
{
    /// <summary>Part 005: avatars from the platform's avatar files, the built-in picker, the avatar on the rig, emotes.</summary>
    public class MelritecSpacesAvatarTests : RoomTest
    {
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

        [Fact] // G25
        public void AChosenBuiltInAvatarIsLoadedOntoThePlayerAndPreviewed()
        {
            string output = Run(Room(Profile()) + $@"
click profile/builtIns/pageContainer/#0/{B}
wait 2
");
            Assert.Contains($"LoadAvatar_RPMCore: {PlatformServer.Shared.BaseUrl}avatars/{B}.glb", output);
            var avatar = Find<RPM_AvatarToPlayerRig>();
            Assert.Equal("RPM Custom Avatar: " + B, avatar.AvatarGO.name);
            Assert.Same(avatar.transform.Find("prefabRoot"), avatar.AvatarGO.transform.parent);
            Assert.NotNull(avatar.HeadTop_End);
            Assert.Equal("RPM Custom Avatar: " + B, GameObject.Find("previewAvatarHolder").transform.GetChild(0).name);
            Assert.True(GameObject.Find(B).transform.Find("selectionBorder").gameObject.activeSelf);
        }
    }
}
