// Stand-in for Unity's serializer rules: which fields are serialized, their defaults on creation
// (empty arrays and lists, "" strings, new [Serializable] objects), and Instantiate's copy with references remapped.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class Serializer
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> cache = new ConcurrentDictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Nesting is cut off here after this depth, whereas Unity's serializer goes down to 10
        /// levels.
        /// </summary>
        internal const int MaxDepth = 7;

        /// <summary>The fields Unity's serializer keeps for this type: public or [SerializeField], not static, readonly or [NonSerialized], of a serializable type.</summary>
        public static FieldInfo[] SerializedFields(Type type) => cache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var x = t; x != null && x != typeof(Object) && x != typeof(object); x = x.BaseType) chain.Insert(0, x);
            var result = new List<FieldInfo>();
            foreach (var x in chain)
                foreach (var f in x.GetFields(Flags))
                    if (IsSerialized(f)) result.Add(f);
            return result.ToArray();
        });

        public static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (f.Name.Contains("k__BackingField") && f.GetCustomAttribute<SerializeField>() == null) return false;
            bool serializeRef = f.GetCustomAttribute<SerializeReference>() != null;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && !serializeRef) return false;
            return serializeRef || IsSerializableType(f.FieldType);
        }

        public static bool IsSerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableElement(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableElement(t.GetGenericArguments()[0]);
            return IsSerializableElement(t);
        }
        static bool IsSerializableElement(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            if (t.IsGenericTypeDefinition || t.IsAbstract) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        /// <summary>Fills nulls as Unity's serializer does when an object is created.</summary>
        public static void InitDefaults(object obj) => InitDefaults(obj, 0);
        static void InitDefaults(object obj, int depth)
        {
            if (obj == null || depth > MaxDepth) return;
            foreach (var f in SerializedFields(obj.GetType()))
            {
                if (f.GetCustomAttribute<SerializeReference>() != null) continue;
                var t = f.FieldType;
                object v = f.GetValue(obj);
                if (v == null)
                {
                    v = DefaultFor(t, depth);
                    if (v != null) f.SetValue(obj, v);
                }
                else if (t.IsValueType && !t.IsPrimitive && !t.IsEnum && IsSerializableElement(t)) { InitDefaults(v, depth + 1); f.SetValue(obj, v); }
                else if (!t.IsValueType && !typeof(Object).IsAssignableFrom(t) && !(v is IList) && t != typeof(string))
                    InitDefaults(v, depth + 1);
            }
        }
        static object DefaultFor(Type t, int depth)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t) || t.IsValueType || t.IsAbstract) return null;
            if (depth >= MaxDepth) return null;
            var o = New(t);
            InitDefaults(o, depth + 1);
            return o;
        }

        /// <summary>A serialized object as Unity makes it: through its parameterless constructor, else with no constructor run (fields at their defaults).</summary>
        internal static object New(Type t) => t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
            ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        /// <summary>Copies the serialized fields of src into dst; UnityEngine.Object references go through remap.</summary>
        public static void CopyInto(object src, object dst, Func<Object, Object> remap)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CloneValue(f.GetValue(src), remap, 0));
        }

        /// <summary>
        /// Each [SerializeReference] object is copied again wherever it occurs, so two fields that
        /// share one object get separate copies; Unity keeps such shared references shared within
        /// an object.
        /// </summary>
        static object CloneValue(object v, Func<Object, Object> remap, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return remap(o);
                case string _: return v;
                case Array a:
                    {
                        var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), remap, depth + 1), i);
                        return copy;
                    }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var item in list) copy.Add(CloneValue(item, remap, depth + 1));
                        return copy;
                    }
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > MaxDepth) return v;
            if (!IsSerializableElement(t)) return v;
            object dst = t.IsValueType ? v : New(t);
            foreach (var f in SerializedFields(t))
                f.SetValue(dst, CloneValue(f.GetValue(v), remap, depth + 1));
            return dst;
        }
    }

    /// <summary>Object.Instantiate: clones GameObject hierarchies (references inside point at the clones) and assets.</summary>
    internal static class Cloner
    {
        public static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>();
            Engine.BeginLoad();
            GameObject clone;
            try
            {
                clone = CloneHierarchy(srcGo, map);
                clone.name = srcGo.name + "(Clone)";
                Func<Object, Object> remap = o => o != null && map.TryGetValue(o, out var n) ? n : o;
                foreach (var src in map.Keys) (src as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component sc && !(sc is Transform && sc.GetType() == typeof(Transform)))
                        Serializer.CopyInto(sc, pair.Value, remap);
                var t = clone.transform;
                if (parent != null)
                {
                    if (position.HasValue) { t.SetParent(parent, true); t.position = position.Value; t.rotation = rotation.Value; }
                    else t.SetParent(parent, worldSpace);
                }
                else if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            }
            finally { Engine.EndLoad(); }
            return original is GameObject ? clone : map[original];
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform.GetType(), true);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.tag = src.tag;
            go.layer = src.layer;
            var st = src.transform; var dt = go.transform;
            dt.m_LocalPosition = st.m_LocalPosition; dt.m_LocalRotation = st.m_LocalRotation; dt.m_LocalScale = st.m_LocalScale;
            map[src] = go;
            map[st] = dt;
            foreach (var c in src.components)
            {
                if (c is Transform || !Object.IsAlive(c)) continue;
                var nc = Engine.NewComponent(c.GetType());
                nc.m_GameObject = go;
                go.components.Add(nc);
                Engine.ComponentAdded(nc);
                map[c] = nc;
            }
            foreach (var ch in st.m_Children.ToArray())
            {
                var cc = CloneHierarchy(ch.gameObject, map);
                cc.transform.m_Parent = dt;
                dt.m_Children.Add(cc.transform);
            }
            return go;
        }

        static Object CloneAsset(Object original)
        {
            Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
            Serializer.CopyInto(original, copy, o => o);
            CopyAssetState(original, copy);
            copy.name = original.name + "(Clone)";
            Engine.AssetCreated(copy);
            return copy;
        }

        /// <summary>Hook for stand-in assets whose state is not in serialized fields.</summary>
        internal static event Action<Object, Object> AssetCloned;
        /// <summary>
        /// Only the state copied by AssetCloned handlers, such as Material's property table, gets
        /// past CopyInto for asset clones.
        /// </summary>
        static void CopyAssetState(Object from, Object to) => AssetCloned?.Invoke(from, to);
    }
}
