// Stand-in for UnityEngine.ISerializationCallbackReceiver: scripts hear before their fields are copied (Instantiate) and after they were filled (load, Instantiate).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public static partial class Engine
    {
        /// <summary>Objects of a finished load were "deserialized": their callbacks run before Awake.</summary>
        static void AfterDeserialize(IEnumerable<Object> loaded)
        {
            foreach (var o in loaded)
            {
                var targets = o is Transform t && Object.IsAlive(t) ? t.gameObject.components.ToArray() : new[] { o };
                foreach (var x in targets)
                    if (Object.IsAlive(x)) AfterDeserialize(x, x, 0);
            }
        }

        /// <summary>OnAfterDeserialize on every serialized value that hears it, nested [Serializable] ones (also in lists) first.</summary>
        static void AfterDeserialize(object o, Object owner, int depth)
        {
            if (depth < Serializer.MaxDepth)
                foreach (var f in Serializer.SerializedFields(o.GetType()))
                {
                    var v = f.GetValue(o);
                    if (v is IList items) { foreach (var item in items) if (Nested(item)) AfterDeserialize(item, owner, depth + 1); }
                    else if (Nested(v)) { AfterDeserialize(v, owner, depth + 1); if (v.GetType().IsValueType) f.SetValue(o, v); }
                }
            if (o is ISerializationCallbackReceiver r)
            {
                try { r.OnAfterDeserialize(); } catch (System.Exception e) { Debug.LogException(e, owner); }
            }
        }
        static bool Nested(object v) => v != null && !(v is Object) && !(v is string) && !v.GetType().IsPrimitive && !v.GetType().IsEnum;
    }
}
