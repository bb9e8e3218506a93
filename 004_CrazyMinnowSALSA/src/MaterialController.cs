/*
 * Animates a renderer by swapping whole materials. A blend value from 0 to 1 picks one material
 * from an ordered frame list, and turning off either restores the first frame or clears the
 * material when isRestNull is set. GetID, GetObject and Equals all tie the controller to its
 * renderer's identity.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class MaterialController : Switcher
    {
        private readonly Renderer renderer;
        private readonly Material[] animationFrames;

        public MaterialController
        (
            Renderer renderer,
            Material[] animationFrames,
            OnState onState,
            bool isRestNull = false
        )
        {
            this.renderer = renderer;
            this.animationFrames = animationFrames;
            this.onState = onState;
            this.isRestNull = isRestNull;
            // Each frame covers an equal share of the 0 to 1 range, so four materials give a frame
            // size of 0.25.
            frame = 1f / animationFrames.Length;
        }

        public override int GetID()
        {
            return renderer.GetInstanceID();
        }

        protected override void SetOn(float lerper)
        {
            // A lerper of 0.6 gives 0.6 / 0.25 = 2.4, which truncates to frame 2. A lerper of 1.0
            // gives 4, which is clamped to the last index, 3.
            var i = Mathf.Clamp((int)(lerper / frame), 0, animationFrames.Length - 1);
            renderer.sharedMaterial = animationFrames[i];
            currentDelta = lerper;
        }

        protected override void SetOff()
        {
            if (isRestNull)
                renderer.sharedMaterial = null;
            else
                renderer.sharedMaterial = animationFrames[0];

            currentDelta = 0;
        }

        public override GameObject GetObject()
        {
            return renderer.gameObject;
        }

        public override bool HasInvalidController()
        {
            return renderer == null;
        }

        public override void LogType()
        {
            Debug.Log("Type of MaterialController: " + renderer);
        }

        public override bool Equals(IExpressionController other)
        {
            var controller = other as MaterialController;
            return controller != null && renderer == controller.renderer;
        }
    }
}
