// Stand-in for UnityEngine.Gizmos icons: scene-view drawing does nothing here.
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static void DrawIcon(Vector3 center, string name, bool allowScaling) { }
    }
}
