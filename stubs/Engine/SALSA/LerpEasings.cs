// Stand-in for the expression library's easing curves: the eased share (0..1) of a transition's progress.
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public static partial class LerpEasings
    {
        public enum EasingType { CubicOut, SineInOut }

        /// <summary>The eased value of progress t (clamped to 0..1); 0 at 0 and 1 at 1 for every curve.</summary>
        public static float Ease(EasingType easing, float t)
        {
            t = Mathf.Clamp01(t);
            switch (easing)
            {
                case EasingType.CubicOut: return 1f - (1f - t) * (1f - t) * (1f - t);
                case EasingType.SineInOut: return (1f - Mathf.Cos(Mathf.PI * t)) / 2f;
                default: return t;
            }
        }
    }
}
