// Stand-in for UnityEngine.Object: identity, names, destroyed-equals-null, Instantiate, Destroy and Find*.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int nextInstanceId;
        [NonSerialized] internal int m_InstanceID = --nextInstanceId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_Destroying;
        [NonSerialized] string m_Name;

        /// <summary>
        /// A destroyed object still gives its name here. Unity throws a MissingReferenceException
        /// when the name of a destroyed object is read.
        /// </summary>
        public virtual string name { get => m_Name ?? ""; set => m_Name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull && yNull) return true;
            if (yNull) return !IsAlive(x);
            if (xNull) return !IsAlive(y);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            // allowDestroyingAssets is ignored, so assets are destroyed here as well. Unity
            // refuses to destroy a project asset unless that argument is true.
            Engine.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // Here a child object makes its whole root hierarchy persist. Unity applies
            // DontDestroyOnLoad only to root GameObjects, or to components on them, and warns
            // otherwise.
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Cloner.Instantiate(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Cloner.Instantiate(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Instantiate(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Instantiate(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, true, position, rotation);

        // ---- Find ----
        /// <summary>Every live object of the type: components of GameObjects (active ones unless includeInactive) and loaded assets.</summary>
        internal static IEnumerable<object> AllObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (var go in Engine.gameObjects.ToArray())
                    if (IsAlive(go) && (includeInactive || go.activeInHierarchy)) yield return go;
                yield break;
            }
            foreach (var go in Engine.gameObjects.ToArray())
            {
                if (!IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                foreach (var c in go.components.ToArray())
                    if (IsAlive(c) && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (var a in Engine.assets.ToArray())
                if (IsAlive(a) && type.IsInstanceOfType(a)) yield return a;
        }

        public static T FindObjectOfType<T>() => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive)
        {
            foreach (var o in AllObjects(typeof(T), includeInactive)) return (T)o;
            return default;
        }
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => AllObjects(type, includeInactive).OfType<Object>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) => AllObjects(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => AllObjects(type, includeInactive).OfType<Object>().ToArray();
        public static T FindFirstObjectByType<T>() => FindObjectOfType<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() => FindObjectOfType<T>(false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        /// <summary>
        /// In all four FindObjectsByType overloads sortMode is ignored, so results come in scan
        /// order even when InstanceID sorting is asked for. Unity sorts them by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) => FindObjectsOfType(type, findObjectsInactive == FindObjectsInactive.Include);
    }
}
