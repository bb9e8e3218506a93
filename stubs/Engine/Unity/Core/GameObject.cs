// Stand-in for UnityEngine.GameObject: components, activation, tags and layers, Find.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal SceneData m_Scene;
        [NonSerialized] string m_Tag = "Untagged";
        [NonSerialized] int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components)
            : this(name, components != null && components.Any(t => t == typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), true)
        {
            foreach (var t in components ?? new Type[0])
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool register)
        {
            this.name = name;
            var tr = (Transform)Activator.CreateInstance(transformType, true);
            tr.m_GameObject = this;
            m_Transform = tr;
            components.Add(tr);
            m_Scene = SceneManager.ActiveSceneData;
            if (register) Engine.RegisterGameObject(this);
        }

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => IsAlive(this) && m_ActiveSelf && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and null or empty becomes Untagged. Unity throws for a
        /// tag that is not defined in the Tag Manager.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        /// <summary>
        /// Any int is stored here, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        public Scene scene => new Scene(m_Transform.root.gameObject.m_Scene);
        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Engine.HierarchyActivationChanged(this, was);
        }
        [Obsolete] public bool active { get => activeSelf; set => SetActive(value); }

        internal void MoveToScene(SceneData scene)
        {
            m_Scene = scene;
        }

        // ---- Components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType)) return null;
            if (componentType.IsAbstract || componentType.IsInterface || componentType.ContainsGenericParameters)
            {
                Debug.LogError($"Cannot add component of abstract type {componentType.Name} to {name}");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) return ReplaceTransform();
                return m_Transform;
            }
            if (componentType.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && typeof(Component).IsAssignableFrom(t) && GetComponent(t) == null)
                        AddComponent(Engine.ConcreteTypeFor(t));
            var c = Engine.NewComponent(componentType);
            c.m_GameObject = this;
            components.Add(c);
            Serializer.InitDefaults(c);
            Engine.ComponentAdded(c);
            return c;
        }

        RectTransform ReplaceTransform()
        {
            var old = m_Transform;
            var rt = new RectTransform { m_GameObject = this };
            rt.m_LocalPosition = old.m_LocalPosition; rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = rt; }
            foreach (var ch in old.m_Children) { ch.m_Parent = rt; rt.m_Children.Add(ch); }
            old.m_Children.Clear();
            components[components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.m_Destroyed = true;
            rt.m_Awoken = old.m_Awoken; rt.m_EnabledState = old.m_EnabledState;
            return rt;
        }

        static bool Matches(Component c, Type type) => IsAlive(c) && type.IsInstanceOfType(c);

        public T GetComponent<T>() { foreach (var c in components) if (c is T t && IsAlive(c)) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in components) if (Matches(c, type)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in components) if (IsAlive(c) && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => components.Where(c => Matches(c, type)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            // The object itself is always searched; only inactive children are skipped.
            yield return this;
            foreach (var ch in m_Transform.m_Children.ToArray())
                if (includeInactive || ch.gameObject.activeInHierarchy)
                    foreach (var g in ch.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndDescendants(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            foreach (var g in SelfAndAncestors(includeInactive)) { var c = g.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => SelfAndAncestors(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        // ---- Messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && IsAlive(mb)) any |= Messages.SendWithValue(mb, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options argument is ignored because each object is sent DontRequireReceiver. So
            // nothing is logged when no component along the chain has the method, unlike Unity
            // under RequireReceiver.
            foreach (var g in SelfAndAncestors(true).ToArray()) g.SendMessage(methodName, value, SendMessageOptions.DontRequireReceiver);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // As in SendMessageUpwards, the options argument is ignored and a missing receiver is
            // never reported.
            foreach (var g in SelfAndDescendants(false).ToArray()) g.SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        // ---- Find ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string trimmed = name.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string rootName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                foreach (var go in Engine.gameObjects.ToArray())
                {
                    if (!go.activeInHierarchy || go.m_Transform.m_Parent != null || go.name != rootName) continue;
                    if (slash < 0) return go;
                    var t = go.m_Transform.Find(trimmed.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (var go in Engine.gameObjects.ToArray())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// An undefined tag simply matches nothing here, while Unity throws for it.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.gameObjects.ToArray().FirstOrDefault(g => g.activeInHierarchy && g.CompareTag(tag));
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.gameObjects.ToArray().Where(g => g.activeInHierarchy && g.CompareTag(tag)).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type) => Engine.CreatePrimitive(type);
    }
}
