// Stand-in for UnityEngine.ScriptableObject: CreateInstance runs Awake and OnEnable (deferred inside a load).
using System;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        [NonSerialized] internal bool m_Enabled;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(string className)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                foreach (var t in SafeTypes(asm))
                    if ((t.Name == className || t.FullName == className) && typeof(ScriptableObject).IsAssignableFrom(t)) return CreateInstance(t);
            Debug.LogError($"Instance of {className} couldn't be created because there is no script with that name.");
            return null;
        }
        static Type[] SafeTypes(System.Reflection.Assembly a)
        {
            try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError($"Instance of {type?.Name} couldn't be created because it is abstract or not a ScriptableObject.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Serializer.InitDefaults(so);
            Engine.AssetCreated(so);
            return so;
        }
        /// <summary>
        /// SetDirty does nothing here, whereas in Unity it marks the object as changed so the
        /// editor saves it.
        /// </summary>
        public void SetDirty() { }
    }
}
