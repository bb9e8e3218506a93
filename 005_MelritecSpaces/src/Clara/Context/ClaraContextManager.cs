/*
 * On Awake, when autoCreateComponents is set, gives this GameObject one of each of seven Clara
 * context components it is missing and logs each addition in debug mode. ClaraFeatureGate is
 * checked and added first.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Central coordinator for Clara's context awareness system.
    /// Manages communication between spatial objects and Clara AI.
    /// </summary>
    [AddComponentMenu("Clara/Context Manager")]
    public class ClaraContextManager : MonoBehaviour
    {
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;
        
        [Header("Auto-Create Missing Components")]
        [SerializeField, Tooltip("Automatically add missing singleton components on Awake")]
        private bool autoCreateComponents = true;
        
        private void Awake()
        {
            if (autoCreateComponents)
            {
                EnsureComponentExists<ClaraFeatureGate>();
                EnsureComponentExists<ClaraContextBuilder>();
                EnsureComponentExists<ClaraUserContextProvider>();
                EnsureComponentExists<ClaraStepTracker>();
                EnsureComponentExists<ClaraFocusTracker>();
                EnsureComponentExists<ClaraEventStream>();
                EnsureComponentExists<ClaraConversationHistory>();
            }
        }
        
        /// <summary>
        /// Adding a component to an active GameObject runs that component's Awake and OnEnable
        /// during this call, so each one can register its singleton instance before the next type
        /// is checked.
        /// </summary>
        private void EnsureComponentExists<T>() where T : Component
        {
            // Only check on this GameObject - singletons can be on other GameObjects
            if (GetComponent<T>() == null)
            {
                this.gameObject.AddComponent<T>();
                if (debugMode)
                {
                    Debug.Log($"[ClaraContextManager] Added missing component: {typeof(T).Name}");
                }
            }
        }
    }
}
