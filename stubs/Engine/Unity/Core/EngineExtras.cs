// Stand-in for smaller UnityEngine pieces: immediate-mode GUI buttons (never pressed here), light probes, stack traces, the destroyed-object exception, audio source curves, material texture offsets, scene merging, the XR loader coroutine and gizmo shapes (drawn nowhere).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUI
    {
        /// <summary>There is no immediate-mode GUI input here: the button is never pressed.</summary>
        public static bool Button(Rect position, string text) => false;
    }

    public sealed partial class LightProbes : Object
    {
        /// <summary>No light probes are baked here; nothing to rebuild.</summary>
        public static void TetrahedralizeAsync() { }
    }

    public static partial class StackTraceUtility
    {
        public static string ExtractStackTrace() => Environment.StackTrace;
    }

    public partial class MissingReferenceException : SystemException
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed partial class AudioSource
    {
        [NonSerialized] readonly Dictionary<AudioSourceCurveType, AnimationCurve> customCurves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        /// <summary>Keeps the curve (over distance); nothing is mixed by it here.</summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => customCurves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => customCurves.TryGetValue(type, out var c) ? c : null;
    }

    public partial class Material
    {
        // Kept as the packed "<name>_ST" vector: (scale x, scale y, offset x, offset y).
        Vector4 ST(string name) => HasProperty(name + "_ST") ? GetVector(name + "_ST") : new Vector4(1, 1, 0, 0);
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); SetVector(name + "_ST", new Vector4(st.x, st.y, value.x, value.y)); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); SetVector(name + "_ST", new Vector4(value.x, value.y, st.z, st.w)); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
    }

    public static partial class Gizmos
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager
    {
        /// <summary>Moves the source scene's root objects into the destination and unloads the source.</summary>
        public static void MergeScenes(Scene sourceScene, Scene destinationScene)
        {
            if (!sourceScene.IsValid() || !destinationScene.IsValid() || sourceScene == destinationScene) throw new ArgumentException("Source and destination must be two loaded scenes");
            foreach (var go in sourceScene.GetRootGameObjects()) go.MoveToScene(destinationScene.data);
            if (active == sourceScene.data) SetActiveScene(destinationScene);
            Unload(sourceScene.data);
        }
    }
}

namespace UnityEngine.XR.Management
{
    public partial class XRManagerSettings
    {
        /// <summary>The loader start as a coroutine: finishes in one frame (a loader only when a headset is connected).</summary>
        public IEnumerator InitializeLoader()
        {
            InitializeLoaderSync();
            yield return null;
        }
    }
}
