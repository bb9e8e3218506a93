using UnityEngine;

namespace Melritec.Spaces.Utils
{
    /// <summary>
    /// Base of components of which the loaded scene has one active instance at a time, while
    /// other instances may wait inactive (the player rigs: only the active rig counts).
    /// Instance is the active one, or null when none is active; nothing is created,
    /// destroyed or kept across scene loads here.
    /// </summary>
    public abstract class SceneSingleton<T> : MonoBehaviour where T : SceneSingleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                // The cached instance is kept only while it is active and enabled; otherwise the
                // active one is looked up again.
                if (_instance == null || !_instance.isActiveAndEnabled)
                {
                    _instance = FindObjectOfType<T>();
                }
                return _instance;
            }
        }
    }
}
