/*
 * SetWanted takes a wanted pointer-lock state and returns without acting on it.
 */
namespace Melritec.Spaces
{
    public static class SpacesWebGLPointerLock
    {
        public static void SetWanted(bool value) { }
    }
}
