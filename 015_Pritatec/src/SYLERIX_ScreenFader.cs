/*
 * Abstract base for a screen fader. The first instance to wake registers itself as the static
 * Instance and clears it when destroyed, while later instances stay unregistered. Subclasses
 * supply the actual fading.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// This is singleton game object, setting variable you see fits the expectation.
    /// </summary>
    public abstract class SYLERIX_ScreenFader : MonoBehaviour
    {
        public static SYLERIX_ScreenFader Instance { get; private set; }

        public float fadeDuration = 1.0f;

        protected virtual void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public abstract void FadeIn();
        public abstract void FadeOut();
        public abstract void SetFadeLevel(float level);
        public abstract float GetFadeTime();
    }
}
