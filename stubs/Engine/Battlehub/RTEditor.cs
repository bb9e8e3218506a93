// Stand-in for the runtime editor (Battlehub.RTEditor): the editor with its active window, inspector descriptors and component editors, the window manager (windows as data), editor extensions, views and view models.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Battlehub.RTCommon;
using Battlehub.UIControls.DockPanels;
using UnityEngine;

namespace Battlehub.RTEditor
{
    public enum RuntimeWindowType { None, Game, Scene, Hierarchy, Project, Inspector, Console }

    public interface IRuntimeEditor : IRTE
    {
        void ActivateWindow(RuntimeWindowType windowType);
    }

    /// <summary>The editor with its windows: remembers the active window and the component editor the inspector shows.</summary>
    public partial class RuntimeEditor : RTEBase, IRuntimeEditor
    {
        public RuntimeWindowType ActiveWindowType { get; private set; }
        public ComponentEditor InspectedEditor { get; set; }

        public void ActivateWindow(RuntimeWindowType windowType) => ActiveWindowType = windowType;

        internal override void RegisterServices()
        {
            base.RegisterServices();
            IOC.Register<IRuntimeEditor>(this);
        }

        internal override void EngineDestroy()
        {
            base.EngineDestroy();
            IOC.Unregister<IRuntimeEditor>(this);
        }
    }

    public interface IComponentDescriptor
    {
        Type ComponentType { get; }
        PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter);
    }

    /// <summary>Says which members of a component the inspector shows.</summary>
    public abstract class ComponentDescriptorBase<TComponent> : IComponentDescriptor
    {
        public virtual Type ComponentType => typeof(TComponent);
        public virtual PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter) => new PropertyDescriptor[0];
    }

    /// <summary>One inspector row: a label, the edited components and the field, property or method it shows.</summary>
    public class PropertyDescriptor
    {
        public string Label;
        public object[] Targets;
        public MemberInfo MemberInfo;
        public string Tooltip;

        public PropertyDescriptor(string label, object[] targets, MemberInfo memberInfo, string tooltip = null)
        {
            Label = label; Targets = targets; MemberInfo = memberInfo; Tooltip = tooltip;
        }

        /// <summary>The value the inspector shows (of the first target), and the edit it makes (on every target).</summary>
        public object Value
        {
            get => MemberInfo is FieldInfo f ? f.GetValue(Targets[0]) : MemberInfo is PropertyInfo p ? p.GetValue(Targets[0]) : null;
            set { foreach (var t in Targets) { if (MemberInfo is FieldInfo f) f.SetValue(t, value); else if (MemberInfo is PropertyInfo p) p.SetValue(t, value); } }
        }

        /// <summary>The inspector's button for a method row: calls it on every target.</summary>
        public void Invoke() { foreach (var t in Targets) ((MethodInfo)MemberInfo).Invoke(t, null); }
    }

    /// <summary>The inspector's editor for components: the rows their descriptor gives.</summary>
    public class ComponentEditor
    {
        static readonly Dictionary<Type, IComponentDescriptor> descriptors = new Dictionary<Type, IComponentDescriptor>();

        public Component[] Components { get; }
        public PropertyDescriptor[] Properties { get; }

        public ComponentEditor(Component[] components)
        {
            Components = components;
            var descriptor = components.Length == 0 || components[0] == null ? null : DescriptorFor(components[0].GetType());
            Properties = descriptor?.GetProperties(this, null) ?? new PropertyDescriptor[0];
        }

        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        // The descriptors declared in the loaded assemblies (each assembly looked at once).
        static IComponentDescriptor DescriptorFor(Type componentType)
        {
            lock (descriptors)
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!scanned.Add(asm)) continue;
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types)
                        if (!t.IsAbstract && typeof(IComponentDescriptor).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                        {
                            var d = (IComponentDescriptor)Activator.CreateInstance(t);
                            descriptors[d.ComponentType] = d;
                        }
                }
                for (var t = componentType; t != null; t = t.BaseType)
                    if (descriptors.TryGetValue(t, out var d)) return d;
                return null;
            }
        }
    }

    public interface IWindowManager
    {
        bool RegisterWindow(string windowTypeName, string header, Sprite icon, GameObject prefab, bool isDialog, int maxWindows);
        Transform CreateWindow(string windowTypeName, bool isFree = true, RegionSplitType splitType = RegionSplitType.None, float flexibleSize = 0.3f);
        Transform CreatePopup(string windowTypeName, Vector2 position, bool canResize = false, float minWidth = 10, float minHeight = 10);
        void DestroyWindow(Transform content);
    }

    public static class IWindowManagerExt
    {
        public static bool RegisterWindow(this IWindowManager wm, string windowTypeName, string header, Sprite icon, GameObject prefab, bool isDialog, int maxWindows = -1)
            => wm.RegisterWindow(windowTypeName, header, icon, prefab, isDialog, maxWindows);
    }

    /// <summary>Windows as data: a window is an object named after its type, holding a copy of the registered prefab; a popup sits in a RegionPopupBehaviour.</summary>
    public partial class WindowManager : MonoBehaviour, IWindowManager
    {
        sealed class Registration { public string header; public GameObject prefab; public bool isDialog; public int maxWindows; }
        [NonSerialized] readonly Dictionary<string, Registration> registered = new Dictionary<string, Registration>();
        [NonSerialized] readonly List<Transform> windows = new List<Transform>();

        public IReadOnlyList<Transform> Windows { get { windows.RemoveAll(w => w == null); return windows; } }

        /// <summary>
        /// The icon is dropped in this stub, unlike the runtime editor, which shows it with the
        /// window's header.
        /// </summary>
        public bool RegisterWindow(string windowTypeName, string header, Sprite icon, GameObject prefab, bool isDialog, int maxWindows)
        {
            if (registered.ContainsKey(windowTypeName)) return false;
            registered[windowTypeName] = new Registration { header = header, prefab = prefab, isDialog = isDialog, maxWindows = maxWindows };
            return true;
        }

        /// <summary>
        /// In this stub isFree, splitType and flexibleSize are ignored and the window is simply
        /// made a child of the manager, unlike the runtime editor, which uses them to place the new
        /// window in its dock panels.
        /// </summary>
        public Transform CreateWindow(string windowTypeName, bool isFree = true, RegionSplitType splitType = RegionSplitType.None, float flexibleSize = 0.3f)
            => Create(windowTypeName, transform);

        /// <summary>
        /// In this stub canResize, minWidth and minHeight are ignored, unlike the runtime editor,
        /// where they set whether the popup can be resized and its smallest size.
        /// </summary>
        public Transform CreatePopup(string windowTypeName, Vector2 position, bool canResize = false, float minWidth = 10, float minHeight = 10)
        {
            var popup = new GameObject("Popup " + windowTypeName, typeof(RectTransform), typeof(RegionPopupBehaviour));
            popup.transform.SetParent(transform, false);
            ((RectTransform)popup.transform).anchoredPosition = position;
            var window = Create(windowTypeName, popup.transform);
            if (window == null) Destroy(popup);
            return window;
        }

        public void DestroyWindow(Transform content)
        {
            if (content == null) return;
            windows.Remove(content);
            var popup = content.parent != null ? content.parent.GetComponent<RegionPopupBehaviour>() : null;
            Destroy(popup != null ? popup.gameObject : content.gameObject);
        }

        Transform Create(string windowTypeName, Transform parent)
        {
            if (!registered.TryGetValue(windowTypeName, out var r))
            {
                Debug.LogWarning("Window " + windowTypeName + " is not registered");
                return null;
            }
            if (r.maxWindows >= 0 && Windows.Count(w => w.name == windowTypeName) >= r.maxWindows) return null;
            var window = r.prefab != null ? Instantiate(r.prefab, parent).transform : new GameObject(windowTypeName, typeof(RectTransform)).transform;
            if (r.prefab == null) window.SetParent(parent, false);
            window.name = windowTypeName;
            windows.Add(window);
            return window;
        }

        internal override void EngineAwake() => IOC.Register<IWindowManager>(this);
        internal override void EngineDestroy() => IOC.Unregister<IWindowManager>(this);
    }

    /// <summary>Adds to the editor: OnInit runs once the editor is there.</summary>
    public partial class EditorExtension : MonoBehaviour
    {
        [NonSerialized] bool initialized;
        protected virtual void OnInit() { }
        internal void Init() { if (initialized) return; initialized = true; OnInit(); }
        internal override void EngineAwake() { if (IOC.Resolve<IRTE>() != null) Init(); }
    }
}

namespace Battlehub.RTEditor.Views
{
    public partial class View : MonoBehaviour
    {
        protected virtual void Start() { }
    }
}

namespace Battlehub.RTEditor.ViewModels
{
    public partial class ViewModel : MonoBehaviour
    {
        protected virtual void Start() { }
    }
}
