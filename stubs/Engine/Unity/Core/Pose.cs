// Stand-in for UnityEngine.Pose: a position and a rotation.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public static Pose identity => new Pose(Vector3.zero, Quaternion.identity);
    }
}
