// Stand-in for LineRenderer.generateLightingData (a setting kept; nothing is drawn).
namespace UnityEngine
{
    public sealed partial class LineRenderer
    {
        [SerializeField] bool m_GenerateLightingData;
        public bool generateLightingData { get => m_GenerateLightingData; set => m_GenerateLightingData = value; }
    }
}
