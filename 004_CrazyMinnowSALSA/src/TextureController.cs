/*
 * Animates one material slot of a renderer by swapping its texture. A blend value from 0 to 1
 * picks a texture from an ordered frame list and writes it to the property named by
 * SalsaSettings.RenderPipelineTextureName. Turning off restores the first texture, or clears it
 * when isRestNull is set. Equality and identity follow the renderer alone, so controllers on
 * different slots of one renderer compare equal.
 */
using UnityEngine;

namespace CrazyMinnow.SALSA
{
    public class TextureController : Switcher
    {
        private readonly Renderer renderer;
        private readonly int materialIndex;
        private readonly Texture[] animationFrames;

        public TextureController
        (
            Renderer renderer,
            int materialIndex,
            Texture[] animationFrames,
            OnState onState,
            bool isRestNull = false
        )
        {
            this.renderer = renderer;
            this.materialIndex = materialIndex;
            this.animationFrames = animationFrames;
            this.onState = onState;
            this.isRestNull = isRestNull;
            // With five textures, each frame spans 0.2 of the blend range.
            frame = 1f / animationFrames.Length;
        }

        public override int GetID()
        {
            return renderer.GetInstanceID();
        }

        protected override void SetOn(float lerper)
        {
            // A lerper of 0.5 gives 0.5 / 0.2 = 2.5, which truncates to texture 2. A lerper of 1.0
            // gives 5, which is clamped to 4.
            var i = Mathf.Clamp((int)(lerper / frame), 0, animationFrames.Length - 1);
            // Writing through sharedMaterials edits the material asset itself, so every renderer
            // using that material shows the new texture.
            renderer.sharedMaterials[materialIndex].SetTexture(SalsaSettings.RenderPipelineTextureName, animationFrames[i]);
            currentDelta = lerper;
        }

        protected override void SetOff()
        {
            if (isRestNull)
                renderer.sharedMaterials[materialIndex].SetTexture(SalsaSettings.RenderPipelineTextureName, null);
            else
                renderer.sharedMaterials[materialIndex].SetTexture(SalsaSettings.RenderPipelineTextureName, animationFrames[0]);

            currentDelta = 0;
        }

        public override bool Equals(IExpressionController other)
        {
            var controller = other as TextureController;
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
            Debug.Log("Type of TextureController: " + renderer);
        }
    }
}
