// Stand-in for Camera, Screen, Shader and Material: real projection math; materials hold their properties; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static partial class Screen
    {
        /// <summary>
        /// Screen.width and Screen.height have setters here, starting at 1920 by 1080, and both
        /// SetResolution overloads only store the values; in Unity width and height are read-only
        /// and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode mode) { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
    }

    public sealed partial class Camera : Behaviour
    {
        static readonly List<Camera> enabledCameras = new List<Camera>();
        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] float m_NearClip = 0.3f;
        [SerializeField] float m_FarClip = 1000f;
        [SerializeField] bool m_Orthographic;
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] float m_Depth;
        [SerializeField] int m_CullingMask = -1;
        [SerializeField] CameraClearFlags m_ClearFlags = CameraClearFlags.Skybox;
        [SerializeField] Color m_BackgroundColor = new Color(0.19f, 0.3f, 0.47f, 0);
        [SerializeField] Rect m_Rect = new Rect(0, 0, 1, 1);

        public static Camera main
        {
            get
            {
                foreach (var c in enabledCameras) if (IsAlive(c) && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        /// <summary>
        /// Here current always returns main, whereas in Unity it is the camera that is rendering at
        /// that moment and null outside rendering.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => enabledCameras.FindAll(IsAlive).ToArray();
        public static int allCamerasCount => allCameras.Length;
        internal override void EngineEnable() { enabledCameras.Add(this); }
        internal override void EngineDisable() { enabledCameras.Remove(this); }
        static Camera() { Engine.Resetting += () => enabledCameras.Clear(); }

        public float fieldOfView { get => m_FieldOfView; set => m_FieldOfView = value; }
        public float nearClipPlane { get => m_NearClip; set => m_NearClip = value; }
        public float farClipPlane { get => m_FarClip; set => m_FarClip = value; }
        public bool orthographic { get => m_Orthographic; set => m_Orthographic = value; }
        public float orthographicSize { get => m_OrthographicSize; set => m_OrthographicSize = value; }
        public float depth { get => m_Depth; set => m_Depth = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public CameraClearFlags clearFlags { get => m_ClearFlags; set => m_ClearFlags = value; }
        public Color backgroundColor { get => m_BackgroundColor; set => m_BackgroundColor = value; }
        public Rect rect { get => m_Rect; set => m_Rect = value; }
        public Rect pixelRect => new Rect(m_Rect.x * Screen.width, m_Rect.y * Screen.height, m_Rect.width * Screen.width, m_Rect.height * Screen.height);
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;
        public bool stereoEnabled => false;
        /// <summary>
        /// This is always zero here; Unity reports how far the camera moved since the last frame.
        /// </summary>
        public Vector3 velocity => Vector3.zero;
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        // Viewport (0..1) <-> world.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 s = transform.lossyScale;
            local = Vector3.Scale(local, s);
            if (m_Orthographic)
            {
                float h = m_OrthographicSize, w = h * aspect;
                return new Vector3(local.x / (2 * w) + 0.5f, local.y / (2 * h) + 0.5f, local.z);
            }
            float tan = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z == 0 ? 1e-6f : local.z;
            return new Vector3(local.x / (z * tan * aspect) * 0.5f + 0.5f, local.y / (z * tan) * 0.5f + 0.5f, local.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 local;
            if (m_Orthographic)
            {
                float h = m_OrthographicSize, w = h * aspect;
                local = new Vector3((position.x - 0.5f) * 2 * w, (position.y - 0.5f) * 2 * h, position.z);
            }
            else
            {
                float tan = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
                local = new Vector3((position.x - 0.5f) * 2 * position.z * tan * aspect, (position.y - 0.5f) * 2 * position.z * tan, position.z);
            }
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = pixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) { Rect p = pixelRect; return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z); }
        public Vector3 ViewportToScreenPoint(Vector3 position) { Rect p = pixelRect; return new Vector3(p.x + position.x * p.width, p.y + position.y * p.height, position.z); }
        public Ray ViewportPointToRay(Vector3 position)
        {
            if (m_Orthographic)
            {
                Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, m_NearClip));
                return new Ray(origin, transform.forward);
            }
            // The perspective ray starts at the camera's own position here, whereas Unity starts
            // it on the near clip plane.
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, 1f));
            return new Ray(transform.position, far - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public void Render() => RenderTarget();
        /// <summary>
        /// This does nothing here: aspect is always worked out from pixelRect and, unlike Unity,
        /// has no setter to undo.
        /// </summary>
        public void ResetAspect() { }
    }

    public sealed partial class Shader : Object
    {
        Shader() { }
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Find never gives null here and makes a new Shader on each call, even for an unknown
        /// name, whereas Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) { var s = new Shader { name = name }; return s; }
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
        internal static string NameOf(int id) { lock (ids) foreach (var kv in ids) if (kv.Value == id) return kv.Key; return "#" + id; }
        /// <summary>
        /// This is fixed at 2000 here, whereas Unity gives the queue declared by the shader.
        /// </summary>
        public int renderQueue => 2000;
    }

    public partial class Material : Object
    {
        [NonSerialized] readonly Dictionary<string, object> props = new Dictionary<string, object>();
        [NonSerialized] readonly HashSet<string> keywords = new HashSet<string>();
        [SerializeField] Shader m_Shader;

        static Material() { Cloner.AssetCloned += (a, b) => { if (a is Material m && b is Material n) n.CopyPropertiesFromMaterial(m); }; }
        Material() { }
        public Material(Shader shader) { m_Shader = shader; Engine.AssetCreated(this); }
        public Material(Material source) { m_Shader = source.m_Shader; name = source.name; CopyPropertiesFromMaterial(source); Engine.AssetCreated(this); }

        public Shader shader { get => m_Shader; set => m_Shader = value; }
        /// <summary>
        /// This defaults to 2000 and does not follow the shader, whereas Unity uses the shader's
        /// queue until one is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public string[] shaderKeywords { get { var a = new string[keywords.Count]; keywords.CopyTo(a); return a; } set { keywords.Clear(); foreach (var k in value) keywords.Add(k); } }

        T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
        /// <summary>
        /// HasProperty looks at the properties set so far, plus _Color and _MainTex, which always
        /// count; Unity asks the shader instead.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => Get(name, name == "_Color" || name == "_BaseColor" ? Color.white : Color.clear);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetInt(string name, int value) => props[name] = (float)value;
        public int GetInt(string name) => (int)Get(name, 0f);
        public void SetVector(string name, Vector4 value) => props[name] = value;
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat)
        {
            props.Clear();
            foreach (var kv in mat.props) props[kv.Key] = kv.Value;
            keywords.Clear();
            foreach (var k in mat.keywords) keywords.Add(k);
            renderQueue = mat.renderQueue;
        }
        /// <summary>Blends colours and floats of two materials.</summary>
        public void Lerp(Material start, Material end, float t)
        {
            var keys = new HashSet<string>(start.props.Keys);
            keys.UnionWith(end.props.Keys);
            foreach (var k in keys)
            {
                object a = start.props.TryGetValue(k, out var x) ? x : null, b = end.props.TryGetValue(k, out var y) ? y : null;
                if (a is Color ca && b is Color cb) props[k] = Color.Lerp(ca, cb, t);
                else if (a is float fa && b is float fb) props[k] = Mathf.Lerp(fa, fb, t);
                else props[k] = t < 0.5f ? a : b;
            }
            if (!start.props.ContainsKey("_Color") || !end.props.ContainsKey("_Color")) props["_Color"] = Color.Lerp(start.color, end.color, t);
        }
    }
}
