/*
 * Animates a UI Image by swapping sprites. A blend value from 0 to 1 picks a sprite from an
 * ordered frame list, and turning off shows the first sprite or clears it when isRestNull is set.
 * Identity, equality and GetObject all follow the Image component.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CrazyMinnow.SALSA
{
    public class UguiController : Switcher
    {
        private readonly Image renderer;
        private readonly Sprite[] animationFrames;

        public UguiController
        (
            Image renderer,
            Sprite[] animationFrames,
            OnState onState,
            bool isRestNull = false
        )
        {
            this.renderer = renderer;
            this.animationFrames = animationFrames;
            this.onState = onState;
            this.isRestNull = isRestNull;
            // Three sprites give a frame size of about 0.333.
            frame = 1f / animationFrames.Length;
        }

        public override int GetID()
        {
            return renderer.GetInstanceID();
        }

        protected override void SetOn(float lerper)
        {
            // A lerper of 0.7 yields about 2.1, which selects sprite 2. Values at or past 1 clamp
            // to the last sprite.
            var i = Mathf.Clamp((int)(lerper / frame), 0, animationFrames.Length - 1);
            renderer.sprite = animationFrames[i];
            currentDelta = lerper;
        }

        protected override void SetOff()
        {
            if (isRestNull)
                renderer.sprite = null;
            else
                renderer.sprite = animationFrames[0];

            // currentDelta goes back to 0 whenever the image is switched off, matching the lerper
            // value SetOn stores.
            currentDelta = 0;
        }

        public override bool Equals(IExpressionController other)
        {
            var controller = other as UguiController;
            return controller != null && renderer == controller.renderer;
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
            Debug.Log("Type of UguiController: " + renderer);
        }
    }
}
