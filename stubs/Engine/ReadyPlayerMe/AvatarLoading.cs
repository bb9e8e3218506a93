// Stand-in for the avatar library's loaders (ReadyPlayerMe.Core): an avatar loaded from its URL (a GLB file) is a GameObject hierarchy with the humanoid bones, head blend shapes and an Animator; a render is the PNG beside it.
using System;
using System.IO;
using System.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ReadyPlayerMe.Core
{
    /// <summary>
    /// Loaders report results through their events, not return values. A loaded avatar is the fixed
    /// hierarchy from AvatarBuilder, with legs only when the metadata says full-body. A render is
    /// decoded into a Texture2D.
    /// </summary>
    public enum Lod { High, Medium, Low }
    public enum TextureAtlas { None, High, Medium, Low }
    public enum OutfitGender { None, Masculine, Feminine }
    public enum MeshType { HeadMesh, BeardMesh, TeethMesh }
    public enum FailureType { None, ModelDownloadError, ModelImportError, MetadataParseError, AvatarRenderError }
    public enum AvatarRenderScene { FullBodyPostureTransparent, Portrait, HalfBodyPortrait }

    /// <summary>
    /// A plain class created with new in this stub, unlike the library's AvatarConfig, which is a
    /// ScriptableObject asset.
    /// </summary>
    public class AvatarConfig
    {
        public Lod Lod = Lod.High;
        public TextureAtlas TextureAtlas = TextureAtlas.None;
    }

    public class AvatarMetadata
    {
        public BodyType BodyType = BodyType.FullBody;
        public OutfitGender OutfitGender = OutfitGender.None;
    }

    public class CompletionEventArgs : EventArgs
    {
        public GameObject Avatar;
        public string Url;
        public AvatarMetadata Metadata = new AvatarMetadata();
    }

    public class FailureEventArgs : EventArgs
    {
        public string Url;
        public string Message;
        public FailureType Type;
    }

    /// <summary>
    /// Loads the GLB at a URL (http or a file) and builds the avatar. The metadata (body type, outfit gender) is read
    /// from the JSON file of the same name beside it ({"bodyType":"halfbody","outfitGender":"feminine"}); without one
    /// the avatar is full-body with no outfit gender.
    /// </summary>
    public class AvatarObjectLoader
    {
        public AvatarConfig AvatarConfig = new AvatarConfig();
        public event EventHandler<CompletionEventArgs> OnCompleted;
        public event EventHandler<FailureEventArgs> OnFailed;

        public AvatarObjectLoader(bool useEyeAnimations = true) { }

        public async Task LoadAvatarAsync(string url)
        {
            byte[] glb;
            try { glb = await Download.Bytes(url); }
            catch (Exception e) { Fail(url, FailureType.ModelDownloadError, e.Message); return; }
            // The imported glTF only decides success or ModelImportError. The avatar handed out is
            // always AvatarBuilder's fixed skeleton and meshes, whereas the library instantiates
            // the GLB's own scene.
            if (!await new GltfImport().LoadGltfBinary(glb)) { Fail(url, FailureType.ModelImportError, "Not a GLB file: " + url); return; }

            var metadata = new AvatarMetadata();
            try
            {
                var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(await Download.Bytes(Path.ChangeExtension(url, ".json"))));
                if (Enum.TryParse((string)json["bodyType"], true, out BodyType body)) metadata.BodyType = body;
                if (Enum.TryParse((string)json["outfitGender"], true, out OutfitGender gender)) metadata.OutfitGender = gender;
            }
            catch (Exception) { }

            var avatar = AvatarBuilder.Build(Path.GetFileNameWithoutExtension(url.Split('?')[0]), metadata.BodyType);
            OnCompleted?.Invoke(this, new CompletionEventArgs { Avatar = avatar, Url = url, Metadata = metadata });
        }

        void Fail(string url, FailureType type, string message) => OnFailed?.Invoke(this, new FailureEventArgs { Url = url, Type = type, Message = message });
    }

    /// <summary>Loads an avatar's render: the PNG beside its GLB.</summary>
    public class AvatarRenderLoader
    {
        public event Action<Texture2D> OnCompleted;
        public event Action<FailureType, string> OnFailed;
        public event Action<float, string> ProgressChanged;

        /// <summary>
        /// renderScene is ignored and no render request is made. The PNG that sits beside the GLB
        /// is read instead, whereas the library asks its render service for an image of the chosen
        /// scene.
        /// </summary>
        public void LoadRender(string url, AvatarRenderScene renderScene) => _ = Load(Path.ChangeExtension(url, ".png"));

        async Task Load(string url)
        {
            byte[] png;
            try { png = await Download.Bytes(url); }
            catch (Exception e) { OnFailed?.Invoke(FailureType.AvatarRenderError, e.Message); return; }
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(png)) { OnFailed?.Invoke(FailureType.AvatarRenderError, "Not an image: " + url); return; }
            ProgressChanged?.Invoke(1f, url);
            OnCompleted?.Invoke(texture);
        }
    }

    public static class AvatarMeshHelper
    {
        /// <summary>The avatar's skinned mesh of that kind (the head mesh holds the face's blend shapes).</summary>
        public static SkinnedMeshRenderer GetMeshRenderer(this GameObject avatar, MeshType meshType = MeshType.HeadMesh)
        {
            string name = meshType == MeshType.HeadMesh ? "Renderer_Head" : meshType == MeshType.BeardMesh ? "Renderer_Beard" : "Renderer_Teeth";
            foreach (var r in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (r.name == name) return r;
            return null;
        }
    }

    /// <summary>The avatar's hierarchy: Armature with the humanoid bones (named as the project looks them up), the meshes, a humanoid Animator.</summary>
    static class AvatarBuilder
    {
        // name, parent, local position (metres; the avatar faces +Z, so its left is -X)
        static readonly (string name, string parent, Vector3 pos)[] bones =
        {
            ("Hips", "Armature", new Vector3(0, 1.0f, 0)), ("Spine", "Hips", new Vector3(0, 0.1f, 0)), ("Spine1", "Spine", new Vector3(0, 0.12f, 0)),
            ("Spine2", "Spine1", new Vector3(0, 0.13f, 0)), ("Neck", "Spine2", new Vector3(0, 0.15f, 0)), ("Head", "Neck", new Vector3(0, 0.1f, 0)),
            ("HeadTop_End", "Head", new Vector3(0, 0.2f, 0)), ("LeftEye", "Head", new Vector3(-0.03f, 0.07f, 0.08f)), ("RightEye", "Head", new Vector3(0.03f, 0.07f, 0.08f)),
            ("LeftShoulder", "Spine2", new Vector3(-0.06f, 0.1f, 0)), ("LeftArm", "LeftShoulder", new Vector3(-0.12f, 0, 0)),
            ("LeftForeArm", "LeftArm", new Vector3(-0.27f, 0, 0)), ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0, 0)),
            ("RightShoulder", "Spine2", new Vector3(0.06f, 0.1f, 0)), ("RightArm", "RightShoulder", new Vector3(0.12f, 0, 0)),
            ("RightForeArm", "RightArm", new Vector3(0.27f, 0, 0)), ("RightHand", "RightForeArm", new Vector3(0.25f, 0, 0)),
        };
        static readonly (string name, string parent, Vector3 pos)[] legs =
        {
            ("LeftUpLeg", "Hips", new Vector3(-0.09f, -0.05f, 0)), ("LeftLeg", "LeftUpLeg", new Vector3(0, -0.45f, 0)),
            ("LeftFoot", "LeftLeg", new Vector3(0, -0.42f, 0)), ("LeftToeBase", "LeftFoot", new Vector3(0, -0.06f, 0.12f)),
            ("RightUpLeg", "Hips", new Vector3(0.09f, -0.05f, 0)), ("RightLeg", "RightUpLeg", new Vector3(0, -0.45f, 0)),
            ("RightFoot", "RightLeg", new Vector3(0, -0.42f, 0)), ("RightToeBase", "RightFoot", new Vector3(0, -0.06f, 0.12f)),
        };
        static readonly (string finger, float z)[] fingers = { ("Thumb", 0.03f), ("Index", 0.02f), ("Middle", 0f), ("Ring", -0.02f), ("Pinky", -0.04f) };

        internal static GameObject Build(string name, BodyType bodyType)
        {
            var root = new GameObject(name);
            var armature = new GameObject("Armature").transform;
            armature.SetParent(root.transform, false);
            var byName = new System.Collections.Generic.Dictionary<string, Transform> { { "Armature", armature } };
            void Add(string bone, string parent, Vector3 pos)
            {
                var t = new GameObject(bone).transform;
                t.SetParent(byName[parent], false);
                t.localPosition = pos;
                byName[bone] = t;
            }
            foreach (var b in bones) Add(b.name, b.parent, b.pos);
            if (bodyType == BodyType.FullBody) foreach (var b in legs) Add(b.name, b.parent, b.pos);
            foreach (var side in new[] { "Left", "Right" })
                foreach (var (finger, z) in fingers)
                {
                    float x = side == "Left" ? -0.03f : 0.03f;
                    Add(side + "Hand" + finger + "1", side + "Hand", new Vector3(finger == "Thumb" ? x : 3 * x, 0, z));
                    Add(side + "Hand" + finger + "2", side + "Hand" + finger + "1", new Vector3(x, 0, 0));
                    Add(side + "Hand" + finger + "3", side + "Hand" + finger + "2", new Vector3(x, 0, 0));
                }

            var headMesh = new Mesh { name = "Head" };
            headMesh.AddBlendShapes("eyeBlinkLeft", "eyeBlinkRight", "mouthOpen");
            foreach (var (meshName, mesh) in new[] { ("Renderer_Head", headMesh), ("Renderer_Body", new Mesh { name = "Body" }) })
            {
                var go = new GameObject(meshName);
                go.transform.SetParent(root.transform, false);
                var smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.rootBone = byName["Hips"];
            }
            root.AddComponent<Animator>().avatar = new Avatar { name = name + "Avatar" };
            return root;
        }
    }
}
