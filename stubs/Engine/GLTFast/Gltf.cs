// Stand-in for the glTF loader (GLTFast): checks a glTF/GLB file and makes its nodes a GameObject hierarchy; a mesh is the box of its positions' bounds (no materials or animation).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GLTFast
{
    public enum AnimationMethod { None, Legacy, Mecanim }
    public enum NameImportMethod { Original, OriginalUnique }

    public class ImportSettings
    {
        public AnimationMethod AnimationMethod { get; set; } = AnimationMethod.Legacy;
        public bool GenerateMipMaps { get; set; }
        public NameImportMethod NodeNameMethod { get; set; } = NameImportMethod.Original;
    }

    /// <summary>Reads a glTF (JSON) or GLB file and instantiates its scene's nodes as GameObjects.</summary>
    public class GltfImport
    {
        JObject gltf;

        /// <summary>True when the bytes are a GLB (magic "glTF", version 2, a JSON chunk) describing a glTF 2 asset.</summary>
        public Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null) => Task.FromResult(Read(bytes));

        /// <summary>Fetches the URL (or file) and reads it as GLB or glTF JSON; false when it cannot be had or read.</summary>
        public async Task<bool> Load(string url)
        {
            try { return Read(await Download.Bytes(url)); }
            catch (Exception e) { Debug.LogError("Download of " + url + " failed: " + e.Message); return false; }
        }

        bool Read(byte[] bytes)
        {
            gltf = null;
            if (bytes == null || bytes.Length < 12) return false;
            string json;
            if (Encoding.ASCII.GetString(bytes, 0, 4) == "glTF")
            {
                if (BitConverter.ToUInt32(bytes, 4) != 2 || bytes.Length < 20 || BitConverter.ToUInt32(bytes, 16) != 0x4E4F534A) return false;
                int length = (int)BitConverter.ToUInt32(bytes, 12);
                if (length < 0 || 20 + length > bytes.Length) return false;
                json = Encoding.UTF8.GetString(bytes, 20, length);
            }
            else json = Encoding.UTF8.GetString(bytes);
            try { gltf = JObject.Parse(json); } catch (Newtonsoft.Json.JsonException) { return false; }
            if ((string)gltf["asset"]?["version"] == null) { gltf = null; return false; }
            return true;
        }

        public Task<bool> InstantiateMainSceneAsync(Transform parent) => InstantiateSceneAsync(parent, (int?)gltf?["scene"] ?? 0);

        /// <summary>Makes the scene's nodes children of parent, named and placed as in the file; mesh nodes get a renderer.</summary>
        public Task<bool> InstantiateSceneAsync(Transform parent, int sceneIndex = 0)
        {
            if (gltf == null) return Task.FromResult(false);
            var nodes = gltf["nodes"] as JArray ?? new JArray();
            var roots = gltf["scenes"]?[sceneIndex]?["nodes"] as JArray;
            var scene = new GameObject((string)gltf["scenes"]?[sceneIndex]?["name"] ?? "Scene").transform;
            scene.SetParent(parent, false);
            var names = new HashSet<string>();
            foreach (var i in roots ?? new JArray(Enumerable.Range(0, nodes.Count))) Node(nodes, (int)i, scene, names, 0);
            return Task.FromResult(true);
        }

        void Node(JArray nodes, int index, Transform parent, HashSet<string> names, int depth)
        {
            if (index < 0 || index >= nodes.Count || depth > 64) return;
            var n = nodes[index];
            string name = (string)n["name"] ?? "Node-" + index, unique = name;
            for (int k = 1; !names.Add(unique); k++) unique = name + "_" + k;
            var t = new GameObject(unique).transform;
            t.SetParent(parent, false);
            if (n["translation"] is JArray p && p.Count == 3) t.localPosition = new Vector3(-(float)p[0], (float)p[1], (float)p[2]);
            if (n["rotation"] is JArray r && r.Count == 4) t.localRotation = new Quaternion((float)r[0], -(float)r[1], -(float)r[2], (float)r[3]);
            if (n["scale"] is JArray s && s.Count == 3) t.localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
            if (n["mesh"] != null) MeshBox((int)n["mesh"], t.gameObject);
            if (n["children"] is JArray children) foreach (var c in children) Node(nodes, (int)c, t, names, depth + 1);
        }

        // The mesh as the box its POSITION accessors' min/max span (a glTF file gives them), with a renderer, so it has bounds.
        void MeshBox(int index, GameObject go)
        {
            Vector3? min = null, max = null;
            foreach (var p in gltf["meshes"]?[index]?["primitives"] as JArray ?? new JArray())
                if (p["attributes"]?["POSITION"] is JToken a && gltf["accessors"]?[(int)a] is JToken acc && acc["min"] is JArray lo && acc["max"] is JArray hi)
                {
                    var l = new Vector3(-(float)hi[0], (float)lo[1], (float)lo[2]); var h = new Vector3(-(float)lo[0], (float)hi[1], (float)hi[2]);
                    min = min.HasValue ? Vector3.Min(min.Value, l) : l; max = max.HasValue ? Vector3.Max(max.Value, h) : h;
                }
            if (!min.HasValue) return;
            var mesh = new Mesh { name = (string)gltf["meshes"][index]["name"] ?? "Mesh-" + index };
            Vector3 a0 = min.Value, a1 = max.Value;
            mesh.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? a0.x : a1.x, (i & 2) == 0 ? a0.y : a1.y, (i & 4) == 0 ? a0.z : a1.z)).ToArray();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }
    }

    /// <summary>A component that loads a glTF from its Url into its own GameObject.</summary>
    public partial class GltfAsset : MonoBehaviour
    {
        [SerializeField] string m_Url;
        [SerializeField] bool m_LoadOnStartup = true;
        [NonSerialized] ImportSettings importSettings = new ImportSettings();

        public string Url { get => m_Url; set => m_Url = value; }
        public bool LoadOnStartup { get => m_LoadOnStartup; set => m_LoadOnStartup = value; }
        public ImportSettings ImportSettings { get => importSettings; set => importSettings = value; }
        public bool IsDone { get; private set; }

        /// <summary>Loads the file and puts its scene under this object; false when it cannot be had or read.</summary>
        public async Task<bool> Load(string url)
        {
            var import = new GltfImport();
            bool ok = await import.Load(url) && this != null && await import.InstantiateMainSceneAsync(transform);
            IsDone = true;
            return ok;
        }

        internal override void EngineAwake() { if (m_LoadOnStartup && !string.IsNullOrEmpty(m_Url)) _ = Load(m_Url); }
    }
}
