// Stand-in for UnityEngine.ISerializationCallbackReceiver: scripts hear before their fields are copied (Instantiate) and after they were filled (load, Instantiate).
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
                    if (x is ISerializationCallbackReceiver r && Object.IsAlive(x))
                    {
                        try { r.OnAfterDeserialize(); } catch (System.Exception e) { Debug.LogException(e, x); }
                    }
            }
        }
    }
}
