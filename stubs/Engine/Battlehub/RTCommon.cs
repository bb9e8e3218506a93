// Stand-in for the runtime editor's common core (Battlehub.RTCommon): the service locator, an editor that holds the selection and the objects registered with it, and the per-object editor component.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Battlehub.RTCommon
{
    /// <summary>Services by type: the editor components register themselves when they wake.</summary>
    public static class IOC
    {
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        static IOC() { Engine.Resetting += services.Clear; }

        public static void Register<T>(T service) => services[typeof(T)] = service;
        public static void Unregister<T>(T service) { if (services.TryGetValue(typeof(T), out var s) && ReferenceEquals(s, service)) services.Remove(typeof(T)); }
        /// <summary>The registered service, or null when none (or a destroyed one) is registered.</summary>
        public static T Resolve<T>()
        {
            if (!services.TryGetValue(typeof(T), out var s)) return default;
            if (s is UnityEngine.Object o && o == null) { services.Remove(typeof(T)); return default; }
            return (T)s;
        }
    }

    public delegate void ObjectEvent(ExposeToEditor obj);

    public interface IRuntimeObjects
    {
        event ObjectEvent TransformChanged;
        event ObjectEvent MarkAsDestroyedChanged;
    }

    public interface IRuntimeSelection
    {
        UnityEngine.Object[] objects { get; set; }
        GameObject activeGameObject { get; }
    }

    public interface IRTE
    {
        bool IsInputFieldFocused { get; }
        IRuntimeSelection Selection { get; }
        IRuntimeObjects Object { get; }
        void RegisterCreatedObjects(GameObject[] go, bool select = true);
        void Delete(GameObject[] go);
    }

    /// <summary>The editor's objects service: raises the events the editor's tools cause.</summary>
    public class RuntimeObjects : IRuntimeObjects
    {
        public event ObjectEvent TransformChanged;
        public event ObjectEvent MarkAsDestroyedChanged;
        /// <summary>What the transform handles raise after moving, rotating or scaling an object.</summary>
        public void RaiseTransformChanged(ExposeToEditor obj) => TransformChanged?.Invoke(obj);
        internal void RaiseMarkAsDestroyedChanged(ExposeToEditor obj) => MarkAsDestroyedChanged?.Invoke(obj);
    }

    /// <summary>The selection: setting it calls Unselected on the objects that leave it and Selected on those that join it.</summary>
    public class RuntimeSelection : IRuntimeSelection
    {
        UnityEngine.Object[] current = new UnityEngine.Object[0];

        public GameObject activeGameObject => current.OfType<GameObject>().FirstOrDefault(g => g != null);
        public UnityEngine.Object[] objects
        {
            get => current;
            set
            {
                var old = current;
                current = value == null ? new UnityEngine.Object[0] : value.Where(o => o != null).Distinct().ToArray();
                foreach (var o in old) if (o is GameObject g && g != null && !current.Contains(g)) g.GetComponent<ExposeToEditor>()?.Unselected.Invoke(g.GetComponent<ExposeToEditor>());
                foreach (var o in current) if (o is GameObject g && !old.Contains(g)) g.GetComponent<ExposeToEditor>()?.Selected.Invoke(g.GetComponent<ExposeToEditor>());
            }
        }
    }

    /// <summary>The editor: holds the selection and the objects created in it, and registers itself as IRTE when it wakes.</summary>
    public partial class RTEBase : MonoBehaviour, IRTE
    {
        [NonSerialized] readonly RuntimeSelection selection = new RuntimeSelection();
        [NonSerialized] readonly RuntimeObjects objects = new RuntimeObjects();
        [NonSerialized] readonly List<GameObject> created = new List<GameObject>();

        public IRuntimeSelection Selection => selection;
        public IRuntimeObjects Object => objects;
        /// <summary>The objects registered as created in the editor (and not deleted since).</summary>
        public IReadOnlyList<GameObject> CreatedObjects { get { created.RemoveAll(g => g == null); return created; } }

        /// <summary>True while an input field holds the keyboard focus.</summary>
        public bool IsInputFieldFocused
        {
            get
            {
                var go = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (go == null) return false;
                var tmp = go.GetComponent<TMPro.TMP_InputField>();
                var field = go.GetComponent<UnityEngine.UI.InputField>();
                return (tmp != null && tmp.isFocused) || (field != null && field.isFocused);
            }
        }

        public void RegisterCreatedObjects(GameObject[] go, bool select = true)
        {
            foreach (var g in go) if (g != null && !created.Contains(g)) created.Add(g);
            if (select) selection.objects = go;
        }

        /// <summary>Takes the objects out of the editor: out of the selection and the created objects.</summary>
        public void Delete(GameObject[] go)
        {
            if (selection.objects.Any(o => go.Contains(o))) selection.objects = selection.objects.Where(o => !go.Contains(o)).ToArray();
            created.RemoveAll(g => g == null || go.Contains(g));
        }

        internal void RaiseMarkAsDestroyed(ExposeToEditor obj) => objects.RaiseMarkAsDestroyedChanged(obj);

        internal override void EngineAwake()
        {
            RegisterServices();
            foreach (var ext in FindObjectsOfType<Battlehub.RTEditor.EditorExtension>(true)) ext.Init();
        }

        internal override void EngineDestroy() { IOC.Unregister<IRTE>(this); }

        internal virtual void RegisterServices() => IOC.Register<IRTE>(this);
    }

    /// <summary>The editor's scene camera.</summary>
    public partial class RTECamera : MonoBehaviour
    {
        public Camera Camera => GetComponent<Camera>();
    }

    [Serializable] public class ExposeToEditorUnityEvent : UnityEvent<ExposeToEditor> { }

    /// <summary>Makes its object editable: selection events, and the editor's delete (MarkAsDestroyed).</summary>
    public partial class ExposeToEditor : MonoBehaviour
    {
        public ExposeToEditorUnityEvent Selected = new ExposeToEditorUnityEvent();
        public ExposeToEditorUnityEvent Unselected = new ExposeToEditorUnityEvent();
        [NonSerialized] bool markAsDestroyed;

        /// <summary>The editor's delete: hides the object and raises the objects service's MarkAsDestroyedChanged.</summary>
        public bool MarkAsDestroyed
        {
            get => markAsDestroyed;
            set
            {
                if (markAsDestroyed == value) return;
                markAsDestroyed = value;
                gameObject.SetActive(!value);
                (IOC.Resolve<IRTE>() as RTEBase)?.RaiseMarkAsDestroyed(this);
            }
        }

        /// <summary>The inspector's editor for the component, built anew from its descriptor (null when it has none).</summary>
        public Battlehub.RTEditor.ComponentEditor ReloadComponentEditor(Component component, bool force)
        {
            var editor = new Battlehub.RTEditor.ComponentEditor(new[] { component });
            if (IOC.Resolve<Battlehub.RTEditor.IRuntimeEditor>() is Battlehub.RTEditor.RuntimeEditor rte) rte.InspectedEditor = editor;
            return editor;
        }
    }
}
