// Stand-in for UnityEngine.Gizmos: editor drawing; the colour is kept, nothing is drawn.
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
