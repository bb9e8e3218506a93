using UnityEngine;

namespace Melritec.Spaces.Utils
{
    /// <summary>
    /// Base of the app's managers of which one instance is in use. The first instance that wakes
    /// registers itself. A later one while it still exists is a copy from a reloaded scene: the
    /// registered instance (which its subclass keeps across loads, e.g. LocalPlayer) keeps its
    /// state and the copy's object is destroyed. Managers that are not kept across loads go
    /// with their scene, and the reloaded scene's instance takes their place.
    /// </summary>
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        private static T _instance;

        /// <summary>The registered instance; before it woke, the one in the scene; else null.</summary>
        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }
                return _instance;
            }
        }

        protected virtual void Awake()
        {
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = (T)this;
        }
    }
}
