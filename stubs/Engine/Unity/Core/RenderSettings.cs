// Stand-in for UnityEngine.RenderSettings: the scene's skybox material (nothing is rendered).
namespace UnityEngine
{
    public static class RenderSettings
    {
        static RenderSettings() { Engine.Resetting += () => skybox = null; }
        public static Material skybox { get; set; }
    }
}
