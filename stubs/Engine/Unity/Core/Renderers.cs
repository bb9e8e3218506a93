// Stand-in for renderers, meshes and line/sprite renderers: they hold materials, blend-shape weights and positions; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    [Serializable]
    public partial class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientColorKey[] colorKeys { get => m_ColorKeys; set => m_ColorKeys = value; }
        public GradientAlphaKey[] alphaKeys { get => m_AlphaKeys; set => m_AlphaKeys = value; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { m_ColorKeys = colorKeys; m_AlphaKeys = alphaKeys; }
        public Color Evaluate(float time)
        {
            Color c = Sample(m_ColorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            var a = Sample(m_AlphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), time);
            c.a = a.x;
            return c;
        }
        static Vector4 Sample((float t, Vector4 v)[] keys, float time)
        {
            if (keys.Length == 0) return Vector4.one;
            keys = keys.OrderBy(k => k.t).ToArray();
            if (time <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].t) return Vector4.Lerp(keys[i - 1].v, keys[i].v, (time - keys[i - 1].t) / Math.Max(1e-6f, keys[i].t - keys[i - 1].t));
            return keys[keys.Length - 1].v;
        }
    }

    public sealed partial class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public bool isEmpty => props.Count == 0;
        public void Clear() => props.Clear();
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetColor(int nameID, Color value) => props[Shader.NameOf(nameID)] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetFloat(int nameID, float value) => props[Shader.NameOf(nameID)] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void SetVector(string name, Vector4 value) => props[name] = value;
        internal void CopyFrom(MaterialPropertyBlock other) { props.Clear(); foreach (var kv in other.props) props[kv.Key] = kv.Value; }
    }

    public partial class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] int m_SortingOrder;
        [NonSerialized] bool m_Instanced;
        readonly MaterialPropertyBlock m_Block = new MaterialPropertyBlock();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Only the enabled flag and the active state count here. In Unity, isVisible means some
        /// camera actually sees the renderer.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingLayerID { get; set; }
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; m_Instanced = false; } }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = (Material[])(value ?? new Material[0]).Clone(); m_Instanced = false; } }
        /// <summary>As in Unity: the first read gives this renderer its own copies of the shared materials.</summary>
        public Material material
        {
            get { Instance(); return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set { sharedMaterial = value; m_Instanced = true; }
        }
        public Material[] materials
        {
            get { Instance(); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; m_Instanced = true; }
        }
        void Instance()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) { var copy = new Material(m_Materials[i]); copy.name = m_Materials[i].name + " (Instance)"; m_Materials[i] = copy; }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        /// <summary>
        /// Passing null throws here, after the stored block has already been cleared. In Unity,
        /// passing null clears the block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block.CopyFrom(properties);
        /// <summary>
        /// materialIndex is ignored, so one block is shared by all materials. Unity keeps a
        /// separate block for each material index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => m_Block.CopyFrom(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(m_Block);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(m_Block);
        public bool HasPropertyBlock() => !m_Block.isEmpty;

        protected virtual Bounds LocalBounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            }
        }
        /// <summary>World-space box around the local bounds (the mesh's, else a unit cube).</summary>
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                var m = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                var b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        /// <summary>
        /// Assigned bounds are discarded here. In Unity, setting localBounds overrides the bounds
        /// the renderer reports.
        /// </summary>
        public Bounds localBounds { get => LocalBounds; set { } }
    }

    public partial class MeshRenderer : Renderer { public Mesh additionalVertexStreams { get; set; } }

    public sealed partial class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>
        /// Reading mesh here gives the shared mesh itself, making a new one only when none is set.
        /// Unity gives the filter its own copy on first read. Edits through this property therefore
        /// also change every filter and renderer that shares the mesh.
        /// </summary>
        public Mesh mesh { get => m_Mesh ??= new Mesh(); set => m_Mesh = value; }
    }

    public sealed partial class Mesh : Object
    {
        [SerializeField] Vector3[] m_Vertices = new Vector3[0];
        [SerializeField] Vector3[] m_Normals = new Vector3[0];
        [SerializeField] Vector2[] m_UV = new Vector2[0];
        [SerializeField] Color[] m_Colors = new Color[0];
        [SerializeField] int[] m_Triangles = new int[0];
        [SerializeField] List<string> m_BlendShapes = new List<string>();
        [SerializeField] Bounds m_Bounds;

        public Mesh() { Engine.AssetCreated(this); }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = (Color[])value.Clone(); }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])value.Clone(); }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount { get; set; } = 1;
        /// <summary>
        /// isReadable is always true here, and UploadMeshData ignores markNoLongerReadable. In
        /// Unity, passing true frees the CPU-side data and makes the mesh unreadable.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int blendShapeCount => m_BlendShapes.Count;
        public string GetBlendShapeName(int shapeIndex) => m_BlendShapes[shapeIndex];
        public int GetBlendShapeIndex(string blendShapeName) => m_BlendShapes.IndexOf(blendShapeName);
        /// <summary>
        /// Every shape reports one frame of weight 100, whatever was added. Unity reports the
        /// frames and weights it actually stores.
        /// </summary>
        public int GetBlendShapeFrameCount(int shapeIndex) => 1;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => 100f;
        /// <summary>
        /// Only the shape name is kept: deltas and frame weight are ignored, and a repeated name
        /// adds nothing. Unity stores the deltas and appends a new frame to an existing shape.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) { if (!m_BlendShapes.Contains(shapeName)) m_BlendShapes.Add(shapeName); }
        /// <summary>Declares blend shapes by name (what an imported model brings).</summary>
        public void AddBlendShapes(params string[] shapeNames) { foreach (var n in shapeNames) AddBlendShapeFrame(n, 100f, null, null, null); }
        public void ClearBlendShapes() => m_BlendShapes.Clear();
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// UV channels other than 0 are dropped here. Unity keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// The submesh index is ignored, and so is the topology in SetIndices. Every submesh
        /// therefore shares one index array, while Unity keeps indices and topology per submesh.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => triangles = indices;
        public int[] GetTriangles(int submesh) => triangles;
        public void Clear() { m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_UV = new Vector2[0]; m_Colors = new Color[0]; m_Triangles = new int[0]; m_Bounds = default; }
        public void Clear(bool keepVertexLayout) => Clear();
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }
        /// <summary>
        /// Every normal is set to Vector3.up. Unity computes normals from the triangles.
        /// </summary>
        public void RecalculateNormals() { m_Normals = new Vector3[m_Vertices.Length]; for (int i = 0; i < m_Normals.Length; i++) m_Normals[i] = Vector3.up; }
        public void RecalculateTangents() { }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] List<float> m_BlendShapeWeights = new List<float>();

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => m_Bones; set => m_Bones = value ?? new Transform[0]; }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || m_Mesh == null || index >= m_Mesh.blendShapeCount) return;
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }
        /// <summary>
        /// Only the shared mesh's vertices are copied, with no skinning or blend-shape weights
        /// applied. Unity bakes the current deformed pose.
        /// </summary>
        public void BakeMesh(Mesh mesh) { if (m_Mesh != null) mesh.vertices = m_Mesh.vertices; }
        protected override Bounds LocalBounds => m_Mesh != null ? m_Mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
    }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bones2 = 2, Bones4 = 4 }

    public sealed partial class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Vector2 m_Size = Vector2.one;
        [SerializeField] SpriteDrawMode m_DrawMode;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }
        public Vector2 size { get => m_Size; set => m_Size = value; }
        public SpriteDrawMode drawMode { get => m_DrawMode; set => m_DrawMode = value; }
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        protected override Bounds LocalBounds => m_Sprite != null ? m_Sprite.bounds : new Bounds(Vector3.zero, new Vector3(m_Size.x, m_Size.y, 0));
    }

    public sealed partial class LineRenderer : Renderer
    {
        [SerializeField] List<Vector3> m_Positions = new List<Vector3>();
        [SerializeField] float m_StartWidth = 1f, m_EndWidth = 1f;
        [SerializeField] Color m_StartColor = Color.white, m_EndColor = Color.white;
        [SerializeField] bool m_UseWorldSpace = true;
        [SerializeField] bool m_Loop;
        [SerializeField] Gradient m_ColorGradient = new Gradient();
        [SerializeField] AnimationCurve m_WidthCurve = AnimationCurve.Constant(0, 1, 1);

        public int positionCount
        {
            get => m_Positions.Count;
            set { while (m_Positions.Count < value) m_Positions.Add(Vector3.zero); if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value); }
        }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        /// <summary>
        /// The list is replaced, so positionCount becomes the array's length. In Unity,
        /// SetPositions keeps positionCount and copies only up to it.
        /// </summary>
        public void SetPositions(Vector3[] positions) { m_Positions = new List<Vector3>(positions); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Count); for (int i = 0; i < n; i++) positions[i] = m_Positions[i]; return n; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get => m_WidthCurve; set => m_WidthCurve = value; }
        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }
        public Gradient colorGradient { get => m_ColorGradient; set => m_ColorGradient = value; }
        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// Nothing is removed here. Unity drops the points that lie within tolerance of the
        /// simplified line.
        /// </summary>
        public void Simplify(float tolerance) { }
    }

    public sealed partial class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
