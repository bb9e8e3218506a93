// Stand-in for Resources (answers from a registry that code or tests fill, else null/empty) and AssetBundle (no bundle can be loaded here: loading gives null).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<string, Object> registry = new Dictionary<string, Object>();
        static Resources() { Engine.Resetting += registry.Clear; }

        /// <summary>Puts an asset (or prefab) under a Resources path ("Folder/Name", no extension).</summary>
        public static void Add(string path, Object asset) => registry[path] = asset;

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance) => registry.TryGetValue(path, out var o) ? Pick(o, systemTypeInstance) : null;

        /// <summary>Everything registered in the folder (and its subfolders) of the type.</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string prefix = path.TrimEnd('/') + "/";
            return registry.Where(kv => path == "" || kv.Key.StartsWith(prefix)).Select(kv => Pick(kv.Value, systemTypeInstance)).Where(o => o != null).ToArray();
        }
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();

        // The asset if it is of the type; for a component type, that component of a registered prefab.
        static Object Pick(Object o, Type t) => o == null ? null : t.IsInstanceOfType(o) ? o : o is GameObject go && typeof(Component).IsAssignableFrom(t) ? go.GetComponent(t) : null;
    }

    public partial class AssetBundle : Object
    {
        public bool isStreamedSceneAssetBundle { get; private set; }
        public string[] GetAllScenePaths() => scenePaths ?? new string[0];
        public void Unload(bool unloadAllLoadedObjects) => DestroyImmediate(this);

        /// <summary>No bundles are loadable here.</summary>
        public static AssetBundle LoadFromFile(string path) { Debug.LogError("Unable to read header from archive file: " + path); return null; }
        public static AssetBundle LoadFromMemory(byte[] binary) { Debug.LogError("Unable to read header from archive file."); return null; }
    }
}
