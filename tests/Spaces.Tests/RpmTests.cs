/*
 * Checks the RPM avatar helpers: a thumbnail tile's loading, preview and selection states, copying
 * joint rotations from a tracked hand to an avatar through per-joint offsets, finding avatar bones
 * by name, and driving blink and mouth blend shapes. Bone builds named transform chains. Avatar
 * builds meshes in which each shape's index is its position in the list.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.RPM;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Spaces.Tests
{
    public class RpmTests : EngineTest
    {
        /// <summary>
        /// SetParent with false keeps the local values, so each new bone starts at identity under
        /// its parent; a null parent leaves it at the top level.
        /// </summary>
        static Transform Bone(string name, Transform parent = null)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        [Fact]
        public void ThumbnailTileShowsLoadingPreviewAndSelection()
        {
            var tile = Make<AvatarThumbnailBehaviour>("tile", ("thumbnail", new GameObject("img").AddComponent<Image>()),
                ("loadingGO", new GameObject("loading")), ("selectionBorder", new GameObject("border")));
            // State joins the visible parts, so each assertion checks all three at once.
            var loading = Get<GameObject>(tile, "loadingGO");
            var border = Get<GameObject>(tile, "selectionBorder");
            var image = Get<Image>(tile, "thumbnail");
            string State() => (loading.activeSelf ? "loading" : "") + (border.activeSelf ? "border" : "") + (image.sprite != null ? "sprite" : "");

            tile.Select(false);
            Assert.Equal("loading", State());
            // Assigning a thumbnail hides the loading object and shows the sprite.
            tile.AssignThumbnail(Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero));
            Assert.Equal("sprite", State());
            tile.Select(true);
            Assert.Equal("bordersprite", State());
            tile.Select(false);
            Assert.Equal("sprite", State());
        }

        [Fact]
        public void JointRotationsFollowTheSourceThroughTheOffsetEveryFrame()
        {
            var hand = Bone("hand");
            var index = Bone("hands:b_l_index1", Bone("wrist", hand));
            var avatar = Bone("avatar");
            var target = Bone("LeftHandIndex1", Bone("LeftHand", avatar));
            // Each offset pairs a source bone name with a target bone name and a rotation. Bones
            // are found by name at any depth, so both two-level chains resolve.
            var offsets = Asset<JointOffsets>("offsets");
            offsets.Add("hands:b_l_index1", "LeftHandIndex1", Quaternion.Euler(0, 0, 90));
            offsets.Add("hands:b_l_thumb1", "LeftHandThumb1", Quaternion.identity); // not in either rig: skipped
            var transfer = Make<TransferJointRotation>("transfer", ("jointOffsets", offsets), ("source", hand), ("target", avatar));

            // Each step sets the target's world rotation to the source's world rotation times the
            // offset: here 10° about x, then 90° about z.
            index.rotation = Quaternion.Euler(10, 0, 0);
            Engine.Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(10, 0, 0) * Quaternion.Euler(0, 0, 90), target.rotation) < 0.01f);
            index.rotation = Quaternion.Euler(0, 45, 0);
            Engine.Step();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 45, 0) * Quaternion.Euler(0, 0, 90), target.rotation) < 0.01f);
            Assert.Empty(Logs);

            // With the source gone, the same warning is logged once per frame, so two steps give
            // two identical entries.
            transfer.source = null;
            Engine.Step(2);
            Assert.Equal(new[] { "Warning: Joint rotation transfer: Target or source is missing." }, Logs.Distinct());
            Assert.Equal(2, Logs.Count);
        }

        [Fact]
        public void HandTransferKeepsTheRestPoseRelationOfEveryFinger()
        {
            // Fifteen bone pairs, three joints for each of five fingers, named
            // hands:b_r_<finger><n> on the source and RightHand<Finger><n> on the avatar. All
            // pairs share the same rest rotations.
            var fingers = new[] { "index", "middle", "pinky", "ring", "thumb" }.SelectMany(f => new[] { 1, 2, 3 }.Select(n => (f, n))).ToList();
            var vrHand = Bone("vrHand");
            var avatar = Bone("avatar");
            var pairs = new List<(Transform src, Transform dst)>();
            foreach (var (f, n) in fingers)
            {
                var src = Bone($"hands:b_r_{f}{n}", vrHand);
                var dst = Bone($"RightHand{char.ToUpper(f[0]) + f.Substring(1)}{n}", avatar);
                src.localRotation = Quaternion.Euler(0, 0, 20);
                dst.localRotation = Quaternion.Euler(0, 90, 0);
                pairs.Add((src, dst));
            }
            var transfer = Make<RPM_HandAnimationTransfer>("transfer", ("hand", RPM_HandAnimationTransfer.HAND.Right));
            transfer.AssignBones(avatar.gameObject, vrHand.gameObject);
            // pairs[4] is the middle finger's second joint. CalculateWorldOffset puts it back to
            // the rest rotation recorded by AssignBones before it takes the offsets.
            pairs[4].src.localRotation = Quaternion.Euler(50, 0, 0); // moved before the offset: reset to its rest pose first
            transfer.CalculateWorldOffset();
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 0, 20), pairs[4].src.localRotation) < 0.01f);

            // The avatar joint receives the source's turn away from rest on top of its own rest:
            // 80° less the 20° rest is 60° about z, applied before the 90° about y. Untouched
            // joints keep their rest rotation.
            pairs[0].src.localRotation = Quaternion.Euler(0, 0, 80);
            Engine.Step();
            var expected = Quaternion.Euler(0, 0, 80) * Quaternion.Inverse(Quaternion.Euler(0, 0, 20)) * Quaternion.Euler(0, 90, 0);
            Assert.True(Quaternion.Angle(expected, pairs[0].dst.rotation) < 0.01f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), pairs[1].dst.rotation) < 0.01f);
        }

        [Fact]
        public void RigReferencesFindDeepBonesCacheThemAndRetryMissingOnes()
        {
            var refs = Make<RPM_AvatarRigReferences>("avatar");
            var head = Bone("Head", Bone("Neck", Bone("Spine", refs.transform)));
            Bone("RightHand", Bone("RightArm", refs.transform));
            // The head is three levels down. Once found it is cached, so renaming it does not lose
            // it.
            Assert.Same(head, refs.GetHead);
            head.name = "Renamed";
            Assert.Same(head, refs.GetHead);
            Assert.Equal("RightHand", refs.GetRightHand.name);

            // A missing bone returns null and is not cached, so a toe added later is found on the
            // next call.
            Assert.Null(refs.GetLeftToe);
            var toe = Bone("LeftToeBase", Bone("LeftFoot", refs.transform));
            Assert.Same(toe, refs.GetLeftToe);
        }

        static SkinnedMeshRenderer Avatar(params string[] shapes)
        {
            var smr = new GameObject("mesh").AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = new Mesh();
            smr.sharedMesh.AddBlendShapes(shapes);
            return smr;
        }

        [Fact]
        public void AutoBlinkClosesEveryIntervalForTheDurationAndMouthOpens()
        {
            // Shape indices are 0 mouthOpen, 2 eyeBlinkRight and 3 eyeBlinkLeft; Eyes prints left,
            // then right.
            var mesh = Avatar("mouthOpen", "x", "eyeBlinkRight", "eyeBlinkLeft");
            var blinks = Make<RPM_BlendShapeController>("avatar", ("blendshapeMesh", mesh));
            string Eyes() => $"{mesh.GetBlendShapeWeight(3)}/{mesh.GetBlendShapeWeight(2)}";

            // The eyes close at 4 s, stay closed for 0.2 s until 4.2 s, and close again at 8 s, 4
            // s after the previous close.
            Engine.Wait(3.98f);
            Assert.Equal("0/0", Eyes());
            Engine.Wait(0.02f);
            Assert.Equal("100/100", Eyes()); // fully closed on the mesh's 0..100 weight scale
            Engine.Wait(0.18f);
            Assert.Equal("100/100", Eyes());
            Engine.Wait(0.02f);
            Assert.Equal("0/0", Eyes());
            Engine.Wait(3.8f);
            Assert.Equal("100/100", Eyes());

            // The mouth value is written unscaled, so 0.5 stays 0.5, while the blink weight reads
            // back as 100.
            blinks.SetMouthOpenValue(0.5f);
            Assert.Equal(0.5f, mesh.GetBlendShapeWeight(0));
            Assert.Equal(100f, blinks.GetBlendshapeWeight(RPM_BlendShapeController.BlendShapeTag.EYELEFTCLOSED));
            // Disabling the controller opens the eyes at once.
            blinks.enabled = false;
            Assert.Equal("0/0", Eyes());
            Assert.Empty(Logs);
        }

        [Fact]
        public void MissingBlendShapeDisablesTheControllerButKnownOnesStillWork()
        {
            var mesh = Avatar("eyeBlinkLeft", "eyeBlinkRight");
            var blinks = Make<RPM_BlendShapeController>("avatar");
            // This mesh has no mouthOpen shape, so Setup disables the controller with a single
            // warning. Index 1 here is eyeBlinkRight.
            blinks.Setup(mesh);
            Assert.False(blinks.enabled);
            Assert.Equal(new[] { "Warning: This avatar is missing some blendshapes. Disable EyeBlinking." }, Logs);
            blinks.SetMouthOpenValue(0.7f); // unresolved: skipped
            blinks.SetBlendshape(RPM_BlendShapeController.BlendShapeTag.EYERIGHTCLOSED, 0.4f);
            Assert.Equal(0.4f, mesh.GetBlendShapeWeight(1));
            // Shape 0 stays at 0, so the unresolved mouth value did not land on another shape.
            Assert.Equal(0f, mesh.GetBlendShapeWeight(0));
        }
    }
}
