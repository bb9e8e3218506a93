// Stand-in for the engine's creation of component instances: a script whose only constructors take arguments is made without running one of them (its engine base is set up as usual), as the engine does.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class Engine
    {
        internal static Component NewComponent(Type t)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (t.GetConstructor(all, null, Type.EmptyTypes, null) != null) return (Component)Activator.CreateInstance(t, true);
            var c = RuntimeHelpers.GetUninitializedObject(t);
            for (var b = t.BaseType; b != null; b = b.BaseType)
            {
                var ctor = b.GetConstructor(all, null, Type.EmptyTypes, null);
                if (ctor != null) { ctor.Invoke(c, null); break; }
            }
            return (Component)c;
        }
    }
}
