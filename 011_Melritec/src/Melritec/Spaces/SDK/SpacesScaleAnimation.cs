/*
 * Animates this object's local scale between a small and a big size along a smoothstep curve.
 * Start builds both target vectors, optionally keeping the original z. ScaleUp and ScaleDown each
 * start one coroutine from the current scale, so reversing mid-animation continues from the
 * present scale instead of jumping.
 */
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces.SDK
{
    public class SpacesScaleAnimation : MonoBehaviour
    {
        [SerializeField] private float animationTime = 0.3f;
        [SerializeField] private float bigScale = 1.2f;
        [SerializeField] private float smallScale = 1.0f;
        [SerializeField] private bool startScaledDown = true;
        [SerializeField] private bool scaleZ = true;

        private Vector3 small, big;
        private float originalZ;
        private bool isScalingDown, isScalingUp;

        private void Start()
        {
            originalZ = transform.localScale.z;
            if (scaleZ)
            {
                small = new Vector3(this.smallScale, this.smallScale, this.smallScale);
                big = new Vector3(this.bigScale, this.bigScale, this.bigScale);
            }
            else
            {
                small = new Vector3(this.smallScale, this.smallScale, originalZ);
                big = new Vector3(this.bigScale, this.bigScale, originalZ);
            }

            if (this.startScaledDown)
                transform.localScale = small;
        }

        /// <summary>
        /// Skips when already at the big size or already growing; when shrinking, StopAllCoroutines
        /// stops every coroutine on this component, not just the animation.
        /// </summary>
        public void ScaleUp()
        {
            if (Approximately(transform.localScale, this.big))
                return;

            if (isScalingUp)
                return;

            if (this.isScalingDown)
                StopAllCoroutines();

            isScalingDown = false;
            isScalingUp = true;
            StartCoroutine(ScalingAnimation(transform.localScale, this.big));
        }

        public void ScaleDown()
        {
            if (Approximately(transform.localScale, this.small))
                return;

            if (isScalingDown)
                return;

            if (this.isScalingUp)
                StopAllCoroutines();

            isScalingUp = false;
            isScalingDown = true;
            StartCoroutine(ScalingAnimation(transform.localScale, this.small));
        }

        private IEnumerator ScalingAnimation(Vector3 fromScale, Vector3 toScale)
        {
            float elapsedTime = 0f;

            while (elapsedTime < this.animationTime)
            {
                float t = elapsedTime / this.animationTime;
                // Smoothstep t²(3−2t): t=0.25 gives about 0.156 and t=0.5 gives 0.5, so the scale
                // eases in and out.
                float t_smooth = t * t * (3 - 2 * t);
                Vector3 currentScale = Vector3.Lerp(fromScale, toScale, t_smooth);
                if (!scaleZ)
                    currentScale.z = originalZ;
                transform.localScale = currentScale;
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // The loop exits before t reaches 1, so the target is set exactly here; with
            // animationTime 0 the loop is skipped and the scale jumps straight to the target.
            Vector3 finalScale = toScale;
            if (!scaleZ)
                finalScale.z = originalZ;
            transform.localScale = finalScale;
            isScalingDown = false;
            isScalingUp = false;
        }

        /// <summary>
        /// Compares component by component with Mathf.Approximately.
        /// </summary>
        private bool Approximately(Vector3 a, Vector3 b)
        {
            return Mathf.Approximately(a.x, b.x) && Mathf.Approximately(a.y, b.y) && Mathf.Approximately(a.z, b.z);
        }
    }
}
