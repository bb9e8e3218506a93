/*
 * Adapts OVRScreenFade to the SYLERIX_ScreenFader interface so shared fade calls drive the Oculus
 * fader. Awake caches the required sibling component, and each override forwards to it.
 */
using System.Reflection;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

namespace Pritatec
{
    [RequireComponent(typeof(OVRScreenFade))]
    public class SYLERIX_Oculus_ScreenFader : SYLERIX_ScreenFader
    {
        private OVRScreenFade ovrScreenFade;

        protected override void Awake()
        {
            base.Awake();

            ovrScreenFade = GetComponent<OVRScreenFade>();
        }

        public override void FadeIn()
        {
            // Only FadeIn checks for a missing component; the other overrides use it directly.
            if (ovrScreenFade == null)
            {
                return;
            }

            // The fade-in is triggered by invoking OVRScreenFade's non-public
            // OnLevelFinishedLoading(int) through reflection, with 0 as the argument. If no such
            // method exists, GetMethod returns null and the call throws.
            typeof(OVRScreenFade)
                .GetMethod("OnLevelFinishedLoading", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null)
                .Invoke(ovrScreenFade, new object[] { 0 });
        }

        public override void FadeOut()
        {
            ovrScreenFade.FadeOut();
        }

        public override void SetFadeLevel(float level)
        {
            ovrScreenFade.SetFadeLevel(level);
        }

        public override float GetFadeTime()
        {
            return ovrScreenFade.fadeTime;
        }
    }
}
