// Stand-in for the render pipeline settings: QualitySettings/GraphicsSettings name the pipeline asset (URP's UniversalRenderPipelineAsset, with its render scale); nothing is rendered.
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public abstract partial class RenderPipelineAsset : ScriptableObject { }

    public static partial class GraphicsSettings
    {
        static RenderPipelineAsset defaultPipeline;

        /// <summary>The project's pipeline: a URP asset unless code sets another.</summary>
        public static RenderPipelineAsset defaultRenderPipeline
        {
            get { if (defaultPipeline == null) defaultPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>(); return defaultPipeline; }
            set => defaultPipeline = value;
        }

        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] float m_RenderScale = 1f;
        /// <summary>Kept within 0.1–2, as the pipeline allows.</summary>
        public float renderScale { get => m_RenderScale; set => m_RenderScale = Mathf.Clamp(value, 0.1f, 2f); }
    }
}

namespace UnityEngine
{
    public static partial class QualitySettings
    {
        static RenderPipelineAsset pipeline;
        /// <summary>The current quality level's pipeline override; none unless code sets one.</summary>
        public static RenderPipelineAsset renderPipeline { get => pipeline; set => pipeline = value; }
    }
}
