// Stand-in for Cursor.SetCursor (nothing is drawn), Rigidbody's mass-distribution resets and ParticleSystem.isEmitting.
namespace UnityEngine
{
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static partial class Cursor
    {
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public partial class Rigidbody
    {
        /// <summary>
        /// Unity works out both values from the colliders. This stub sets the center of mass to
        /// zero and leaves the inertia tensor unchanged.
        /// </summary>
        public void ResetCenterOfMass() { centerOfMass = Vector3.zero; }
        public void ResetInertiaTensor() { }
    }

    public sealed partial class ParticleSystem
    {
        public bool isEmitting => playing;
    }
}
