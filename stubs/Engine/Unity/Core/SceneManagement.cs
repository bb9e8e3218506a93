// Stand-in for UnityEngine.SceneManagement: scenes hold root objects; loading a scene by name makes an empty one
// (or one built by a registered builder, as Host does for the application's first scene).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    internal sealed class SceneData
    {
        static int nextHandle;
        public readonly int handle = ++nextHandle;
        public string name;
        public int buildIndex = -1;
        public bool isLoaded = true;
        /// <summary>
        /// The path is always built as Assets/Scenes/ plus the name plus .unity, whatever the scene
        /// came from.
        /// </summary>
        public string path => "Assets/Scenes/" + name + ".unity";
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name { get => data?.name ?? ""; set { if (data != null) data.name = value; } }
        public string path => data?.path ?? "";
        public int buildIndex => data?.buildIndex ?? -1;
        public int handle => data?.handle ?? 0;
        public bool isLoaded => data != null && data.isLoaded;
        public bool IsValid() => data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var d = data;
            return Engine.gameObjects.Where(g => !g.m_Destroyed && g.transform.m_Parent == null && g.m_Scene == d).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
        public override bool Equals(object other) => other is Scene s && s.data == data;
        public bool Equals(Scene other) => other.data == data;
        public override int GetHashCode() => handle;
    }

    public static partial class SceneManager
    {
        static readonly List<SceneData> scenes = new List<SceneData>();
        static SceneData active;
        internal static SceneData DontDestroyOnLoadScene;
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> pendingLoads = new List<(string, LoadSceneMode, AsyncOperation)>();
        static readonly List<(SceneData scene, AsyncOperation op)> pendingUnloads = new List<(SceneData, AsyncOperation)>();

        /// <summary>Scene names in build order (for buildIndex), as the build settings list them.</summary>
        public static readonly List<string> BuildScenes = new List<string>();
        /// <summary>Builds a scene's content when it loads, in place of the scene file.</summary>
        public static readonly Dictionary<string, Action<Scene>> SceneBuilders = new Dictionary<string, Action<Scene>>();

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData ActiveSceneData => active;

        internal static void ResetScenes()
        {
            scenes.Clear();
            pendingLoads.Clear();
            pendingUnloads.Clear();
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            SceneBuilders.Clear();
            BuildScenes.Clear();
            DontDestroyOnLoadScene = new SceneData { name = "DontDestroyOnLoad" };
            active = new SceneData { name = "SampleScene", buildIndex = 0 };
            scenes.Add(active);
        }

        public static int sceneCount => scenes.Count;
        public static int sceneCountInBuildSettings => BuildScenes.Count;
        public static Scene GetActiveScene() => new Scene(active);
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data == null || !scenes.Contains(scene.data)) return false;
            var old = active;
            active = scene.data;
            activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(scenes[index]);
        public static Scene GetSceneByName(string name) => new Scene(scenes.FirstOrDefault(s => s.name == name));
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.FirstOrDefault(s => s.buildIndex == buildIndex));
        public static Scene CreateScene(string sceneName)
        {
            var s = new SceneData { name = sceneName };
            scenes.Add(s);
            return new Scene(s);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go != null && scene.data != null) go.MoveToScene(scene.data); }

        static string NameOf(int buildIndex) => buildIndex >= 0 && buildIndex < BuildScenes.Count ? BuildScenes[buildIndex] : "Scene" + buildIndex;

        /// <summary>Takes effect at the start of the next frame, as in Unity.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pendingLoads.Add((sceneName, mode, null));
        /// <summary>
        /// An index outside BuildScenes still loads here, as an empty scene named "Scene" plus the
        /// index; Unity logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            pendingLoads.Add((sceneName, mode, op));
            return op;
        }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            // The scene is queued even if it is the only one loaded, whereas Unity refuses to
            // unload the last loaded scene.
            if (scene.data == null) return null;
            pendingUnloads.Add((scene.data, op));
            return op;
        }
        /// <summary>
        /// options is ignored here, so UnloadAllEmbeddedSceneObjects has no extra effect.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadSceneAsync(scene);

        internal static void ProcessPending()
        {
            foreach (var (scene, op) in pendingUnloads.ToArray())
            {
                pendingUnloads.Remove((scene, op));
                Unload(scene);
                op.Complete();
            }
            foreach (var entry in pendingLoads.ToArray())
            {
                // Each load that may activate is done in full in a single pass, whereas Unity
                // spreads an async load over several frames.
                if (entry.op != null && !entry.op.allowSceneActivation) { entry.op.m_Progress = 0.9f; continue; }
                pendingLoads.Remove(entry);
                Load(entry.name, entry.mode);
                entry.op?.Complete();
            }
        }

        static void Unload(SceneData scene)
        {
            if (!scenes.Contains(scene)) return;
            Engine.DestroyScene(scene);
            scenes.Remove(scene);
            scene.isLoaded = false;
            if (active == scene) active = scenes.FirstOrDefault() ?? active;
            sceneUnloaded?.Invoke(new Scene(scene));
        }

        static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var s in scenes.ToArray()) Unload(s);
            // A name missing from BuildScenes still loads here, with buildIndex -1 and no content
            // unless a builder is registered; Unity refuses to load scenes missing from the build
            // settings.
            var data = new SceneData { name = name, buildIndex = BuildScenes.IndexOf(name) };
            scenes.Add(data);
            var old = active;
            if (mode == LoadSceneMode.Single || active == null || !active.isLoaded) active = data;
            var scene = new Scene(data);
            if (SceneBuilders.TryGetValue(name, out var build))
            {
                var prev = active;
                active = data;
                Engine.BeginLoad();
                try { build(scene); } finally { Engine.EndLoad(); if (mode == LoadSceneMode.Additive) active = prev; }
            }
            Time.LevelLoaded();
            if (old != active) activeSceneChanged?.Invoke(new Scene(old), new Scene(active));
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
