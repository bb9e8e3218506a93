// Stand-in for UnityEngine.Gizmos spheres (editor drawing; nothing is drawn).
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }
}
