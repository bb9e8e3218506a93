// Stand-in for the humanoid pose API: the muscle set here is the eyes only (down-up within ±10°, in-out within ±20° of the eye bone's rest), read from the Animator's eye bones.
using System;

namespace UnityEngine
{
    public partial struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static partial class HumanTrait
    {
        public static readonly string[] MuscleName = { "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out" };
        public static int MuscleCount => MuscleName.Length;
    }

    public partial class HumanPoseHandler : IDisposable
    {
        readonly Transform root;
        public HumanPoseHandler(Avatar avatar, Transform root) { this.root = root; }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            humanPose.bodyPosition = root.position;
            humanPose.bodyRotation = root.rotation;
            if (humanPose.muscles == null || humanPose.muscles.Length != HumanTrait.MuscleCount) humanPose.muscles = new float[HumanTrait.MuscleCount];
            var animator = root.GetComponent<Animator>();
            Eye(animator != null ? animator.GetBoneTransform(HumanBodyBones.LeftEye) : null, 1, humanPose.muscles, 0);
            Eye(animator != null ? animator.GetBoneTransform(HumanBodyBones.RightEye) : null, -1, humanPose.muscles, 2);
        }

        // Up is positive (a negative pitch), in is towards the nose (right for the left eye).
        static void Eye(Transform eye, float inward, float[] muscles, int at)
        {
            if (eye == null) { muscles[at] = muscles[at + 1] = 0; return; }
            Vector3 e = eye.localEulerAngles;
            float pitch = Mathf.DeltaAngle(0, e.x), yaw = Mathf.DeltaAngle(0, e.y);
            muscles[at] = Mathf.Clamp(-pitch / 10f, -1f, 1f);
            muscles[at + 1] = Mathf.Clamp(inward * yaw / 20f, -1f, 1f);
        }

        public void Dispose() { }
    }
}
