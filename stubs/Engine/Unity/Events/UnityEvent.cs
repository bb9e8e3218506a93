// Stand-in for UnityEngine.Events: UnityEvent with 0–4 arguments, runtime listeners and persistent (scene-wired) listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum PersistentListenerMode { EventDefined = 0, Void = 1, Object = 2, Int = 3, Float = 4, String = 5, Bool = 6 }
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    [Serializable]
    public partial class ArgumentCache
    {
        [SerializeField] internal Object m_ObjectArgument;
        [SerializeField] internal int m_IntArgument;
        [SerializeField] internal float m_FloatArgument;
        [SerializeField] internal string m_StringArgument;
        [SerializeField] internal bool m_BoolArgument;
    }

    [Serializable]
    internal class PersistentCall
    {
        [SerializeField] internal Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal PersistentListenerMode m_Mode;
        [SerializeField] internal ArgumentCache m_Arguments = new ArgumentCache();
        [SerializeField] internal UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;
    }

    [Serializable]
    public abstract partial class UnityEventBase
    {
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] readonly List<Delegate> m_Runtime = new List<Delegate>();

        protected abstract Type[] ArgumentTypes { get; }

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public Object GetPersistentTarget(int index) => m_PersistentCalls[index].m_Target;
        public string GetPersistentMethodName(int index) => m_PersistentCalls[index].m_MethodName;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index].m_CallState = state;
        public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls[index].m_CallState;
        public void RemoveAllListeners() => m_Runtime.Clear();

        /// <summary>
        /// Adds a listener as the scene editor would: target's method by name, called with the event's own arguments
        /// when its parameters match them, with no arguments when it has none, or with the given static argument.
        /// </summary>
        public void AddPersistentListener(Object target, string methodName, object staticArgument = null)
        {
            var call = new PersistentCall { m_Target = target, m_MethodName = methodName };
            var m = FindMethod(target.GetType(), methodName, staticArgument, out call.m_Mode);
            if (m == null) throw new ArgumentException($"{target.GetType().Name} has no method {methodName} that this event can call");
            switch (call.m_Mode)
            {
                case PersistentListenerMode.Int: call.m_Arguments.m_IntArgument = Convert.ToInt32(staticArgument); break;
                case PersistentListenerMode.Float: call.m_Arguments.m_FloatArgument = Convert.ToSingle(staticArgument); break;
                case PersistentListenerMode.String: call.m_Arguments.m_StringArgument = (string)staticArgument; break;
                case PersistentListenerMode.Bool: call.m_Arguments.m_BoolArgument = Convert.ToBoolean(staticArgument); break;
                case PersistentListenerMode.Object: call.m_Arguments.m_ObjectArgument = (Object)staticArgument; break;
            }
            m_PersistentCalls.Add(call);
        }

        MethodInfo FindMethod(Type type, string name, object staticArgument, out PersistentListenerMode mode)
        {
            // These flags miss private methods declared on base classes; Unity searches up the
            // base types and finds them.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var methods = type.GetMethods(flags).Where(x => x.Name == name && !x.IsGenericMethodDefinition).ToArray();
            var args = ArgumentTypes;
            if (staticArgument == null)
            {
                foreach (var m in methods)
                {
                    var ps = m.GetParameters();
                    if (args.Length > 0 && ps.Length == args.Length && ps.Select((p, i) => p.ParameterType.IsAssignableFrom(args[i])).All(x => x)) { mode = PersistentListenerMode.EventDefined; return m; }
                }
                foreach (var m in methods) if (m.GetParameters().Length == 0) { mode = PersistentListenerMode.Void; return m; }
            }
            else
            {
                foreach (var m in methods)
                {
                    var ps = m.GetParameters();
                    if (ps.Length != 1) continue;
                    var pt = ps[0].ParameterType;
                    if (pt == typeof(int)) { mode = PersistentListenerMode.Int; return m; }
                    if (pt == typeof(float)) { mode = PersistentListenerMode.Float; return m; }
                    if (pt == typeof(string)) { mode = PersistentListenerMode.String; return m; }
                    if (pt == typeof(bool)) { mode = PersistentListenerMode.Bool; return m; }
                    if (typeof(Object).IsAssignableFrom(pt) && pt.IsInstanceOfType(staticArgument)) { mode = PersistentListenerMode.Object; return m; }
                }
            }
            mode = PersistentListenerMode.Void;
            return null;
        }

        protected void AddCall(Delegate d) { if (d != null) m_Runtime.Add(d); }
        /// <summary>
        /// Only the last matching entry is removed; Unity's RemoveListener removes every runtime
        /// call with the same target and method.
        /// </summary>
        protected void RemoveCall(Delegate d) { int i = m_Runtime.LastIndexOf(d); if (i >= 0) m_Runtime.RemoveAt(i); }

        protected void InvokeAll(object[] args)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                if (call.m_CallState == UnityEventCallState.Off || !Object.IsAlive(call.m_Target)) continue;
                var m = FindMethod(call.m_Target.GetType(), call.m_MethodName, StaticArgument(call), out _);
                if (m == null) continue;
                object[] callArgs = call.m_Mode == PersistentListenerMode.EventDefined ? args
                    : call.m_Mode == PersistentListenerMode.Void ? new object[0] : new[] { StaticArgument(call) };
                try { m.Invoke(call.m_Target, callArgs); }
                catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            }
            foreach (var d in m_Runtime.ToArray()) InvokeRuntime(d, args);
        }
        protected abstract void InvokeRuntime(Delegate d, object[] args);

        static object StaticArgument(PersistentCall c)
        {
            switch (c.m_Mode)
            {
                case PersistentListenerMode.Int: return c.m_Arguments.m_IntArgument;
                case PersistentListenerMode.Float: return c.m_Arguments.m_FloatArgument;
                case PersistentListenerMode.String: return c.m_Arguments.m_StringArgument ?? "";
                case PersistentListenerMode.Bool: return c.m_Arguments.m_BoolArgument;
                case PersistentListenerMode.Object: return c.m_Arguments.m_ObjectArgument;
                default: return null;
            }
        }
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        protected override Type[] ArgumentTypes => Type.EmptyTypes;
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() => InvokeAll(new object[0]);
        protected override void InvokeRuntime(Delegate d, object[] args) => ((UnityAction)d)();
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        protected override Type[] ArgumentTypes => new[] { typeof(T0) };
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
        protected override void InvokeRuntime(Delegate d, object[] a) => ((UnityAction<T0>)d)((T0)a[0]);
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        protected override Type[] ArgumentTypes => new[] { typeof(T0), typeof(T1) };
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(new object[] { arg0, arg1 });
        protected override void InvokeRuntime(Delegate d, object[] a) => ((UnityAction<T0, T1>)d)((T0)a[0], (T1)a[1]);
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        protected override Type[] ArgumentTypes => new[] { typeof(T0), typeof(T1), typeof(T2) };
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(new object[] { arg0, arg1, arg2 });
        protected override void InvokeRuntime(Delegate d, object[] a) => ((UnityAction<T0, T1, T2>)d)((T0)a[0], (T1)a[1], (T2)a[2]);
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        protected override Type[] ArgumentTypes => new[] { typeof(T0), typeof(T1), typeof(T2), typeof(T3) };
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) => InvokeAll(new object[] { arg0, arg1, arg2, arg3 });
        protected override void InvokeRuntime(Delegate d, object[] a) => ((UnityAction<T0, T1, T2, T3>)d)((T0)a[0], (T1)a[1], (T2)a[2], (T3)a[3]);
    }
}
