// Stand-in engine internals: finds and calls Unity messages (Awake, Update, OnTriggerEnter…) on scripts by name.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> cache = new ConcurrentDictionary<(Type, string, int), MethodInfo>();

        /// <summary>The most derived method of that name taking argCount parameters (or -1: any count), searched up to the engine's base classes.</summary>
        public static MethodInfo Find(Type type, string name, int argCount)
        {
            return cache.GetOrAdd((type, name, argCount), key =>
            {
                for (var t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (var m in t.GetMethods(Flags))
                    {
                        if (m.Name != key.Item2 || m.IsGenericMethodDefinition) continue;
                        if (key.Item3 >= 0 && m.GetParameters().Length != key.Item3) continue;
                        return m;
                    }
                }
                return null;
            });
        }

        public static bool Has(Object target, string name) => Find(target.GetType(), name, 0) != null;

        /// <summary>Calls a message; exceptions are logged as Unity does and the loop goes on. IEnumerator results run as coroutines.</summary>
        public static bool Call(Object target, string name, params object[] args)
        {
            var m = Find(target.GetType(), name, args.Length);
            if (m == null) return false;
            Invoke(target, m, args);
            return true;
        }

        internal static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                var result = m.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb && m.ReturnType == typeof(IEnumerator))
                    Coroutines.Start(mb, routine, m.Name);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            return null;
        }

        public static bool SendWithValue(MonoBehaviour target, string name, object value)
        {
            var m = Find(target.GetType(), name, 1);
            if (m != null && (value == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
            {
                Invoke(target, m, new[] { value });
                return true;
            }
            m = Find(target.GetType(), name, 0);
            if (m == null) return false;
            Invoke(target, m, new object[0]);
            return true;
        }

        public static IEnumerator CallForCoroutine(MonoBehaviour target, string name, object value)
        {
            var m = value == null ? Find(target.GetType(), name, 0) ?? Find(target.GetType(), name, 1) : Find(target.GetType(), name, 1);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                Debug.LogError($"Coroutine '{name}' couldn't be started!");
                return null;
            }
            try { return (IEnumerator)m.Invoke(target, m.GetParameters().Length == 0 ? new object[0] : new[] { value }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); return null; }
        }
    }
}
