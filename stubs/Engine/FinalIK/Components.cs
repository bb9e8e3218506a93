// Stand-in for the IK library's components (RootMotion.FinalIK): IK components holding their solver, the VR body's bone references, calibration, twist relaxer and rotation limits, as data; nothing is solved, a hinge limits its joint's angle.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>An IK component: while enabled its solver raises its update events each frame (before the scripts' LateUpdate).</summary>
    public abstract partial class IK : MonoBehaviour
    {
        public abstract IKSolver GetIKSolver();
        void Tick() { if (this == null) Engine.PreLateUpdate -= Tick; else if (isActiveAndEnabled) GetIKSolver().Update(); }
        internal override void EngineEnable() => Engine.PreLateUpdate += Tick;
        internal override void EngineDisable() => Engine.PreLateUpdate -= Tick;
        internal override void EngineDestroy() => Engine.PreLateUpdate -= Tick;
    }

    public partial class ArmIK : IK
    {
        public IKSolverArm solver = new IKSolverArm();
        public override IKSolver GetIKSolver() => solver;
    }

    public partial class AimIK : IK
    {
        public IKSolverAim solver = new IKSolverAim();
        public override IKSolver GetIKSolver() => solver;
    }

    public partial class LookAtIK : IK
    {
        public IKSolverLookAt solver = new IKSolverLookAt();
        public override IKSolver GetIKSolver() => solver;
    }

    public partial class VRIK : IK
    {
        [Serializable]
        public partial class References
        {
            public Transform root, pelvis, spine, chest, neck, head;
            public Transform leftShoulder, leftUpperArm, leftForearm, leftHand;
            public Transform rightShoulder, rightUpperArm, rightForearm, rightHand;
            public Transform leftThigh, leftCalf, leftFoot, leftToes;
            public Transform rightThigh, rightCalf, rightFoot, rightToes;
        }

        public References references = new References();
        public IKSolverVR solver = new IKSolverVR();
        public override IKSolver GetIKSolver() => solver;

        /// <summary>Fills the references from the humanoid bones of the Animator on this object or below.</summary>
        public void AutoDetectReferences()
        {
            var animator = GetComponentInChildren<Animator>(true);
            Transform B(HumanBodyBones b) => animator != null ? animator.GetBoneTransform(b) : null;
            var r = references;
            r.root = transform;
            r.pelvis = B(HumanBodyBones.Hips); r.spine = B(HumanBodyBones.Spine); r.chest = B(HumanBodyBones.Chest);
            r.neck = B(HumanBodyBones.Neck); r.head = B(HumanBodyBones.Head);
            r.leftShoulder = B(HumanBodyBones.LeftShoulder); r.leftUpperArm = B(HumanBodyBones.LeftUpperArm);
            r.leftForearm = B(HumanBodyBones.LeftLowerArm); r.leftHand = B(HumanBodyBones.LeftHand);
            r.rightShoulder = B(HumanBodyBones.RightShoulder); r.rightUpperArm = B(HumanBodyBones.RightUpperArm);
            r.rightForearm = B(HumanBodyBones.RightLowerArm); r.rightHand = B(HumanBodyBones.RightHand);
            r.leftThigh = B(HumanBodyBones.LeftUpperLeg); r.leftCalf = B(HumanBodyBones.LeftLowerLeg);
            r.leftFoot = B(HumanBodyBones.LeftFoot); r.leftToes = B(HumanBodyBones.LeftToes);
            r.rightThigh = B(HumanBodyBones.RightUpperLeg); r.rightCalf = B(HumanBodyBones.RightLowerLeg);
            r.rightFoot = B(HumanBodyBones.RightFoot); r.rightToes = B(HumanBodyBones.RightToes);
        }
    }

    public static class VRIKCalibrator
    {
        /// <summary>Makes the head and hand anchors the body's targets (no pose is measured or scaled).</summary>
        public static void Calibrate(VRIK ik, Transform centerEyeAnchor, Transform leftHandAnchor, Transform rightHandAnchor,
            Vector3 centerEyePositionOffset, Vector3 centerEyeRotationOffset, Vector3 handPositionOffset, Vector3 handRotationOffset, float scaleMlp = 1f)
        {
            ik.solver.spine.headTarget = centerEyeAnchor;
            ik.solver.leftArm.target = leftHandAnchor;
            ik.solver.rightArm.target = rightHandAnchor;
        }
    }

    public partial class TwistRelaxer : MonoBehaviour
    {
        public IK ik;
        public TwistSolver[] twistSolvers = new TwistSolver[0];
    }

    /// <summary>A joint's rotation limit: Apply puts the local rotation within the limit (relative to the default local rotation); true when it changed it.</summary>
    public abstract partial class RotationLimit : MonoBehaviour
    {
        public Vector3 axis = Vector3.forward;
        public Quaternion defaultLocalRotation = Quaternion.identity;

        public bool Apply()
        {
            var relative = Quaternion.Inverse(defaultLocalRotation) * transform.localRotation;
            var limited = LimitRotation(relative);
            if (Quaternion.Angle(limited, relative) < 1e-4f) return false;
            transform.localRotation = defaultLocalRotation * limited;
            return true;
        }

        /// <summary>The limited rotation; only a hinge limits here, the others keep it.</summary>
        protected virtual Quaternion LimitRotation(Quaternion rotation) => rotation;
    }

    public partial class RotationLimitSpline : RotationLimit
    {
        public AnimationCurve spline = new AnimationCurve();
        public float twistLimit = 180f;
    }

    public partial class RotationLimitHinge : RotationLimit
    {
        public bool useLimits = true;
        public float min = -45f;
        public float max = 90f;
        public float zeroAxisDisplayOffset;

        /// <summary>Turns about the axis only (the swing off it is removed), by an angle within min..max when limits are used.</summary>
        protected override Quaternion LimitRotation(Quaternion rotation)
        {
            var hinge = Quaternion.FromToRotation(rotation * axis, axis) * rotation;
            hinge.ToAngleAxis(out float angle, out Vector3 turnAxis);
            if (angle > 180f) angle -= 360f;
            if (Vector3.Dot(turnAxis, axis) < 0) angle = -angle;
            if (useLimits) angle = Mathf.Clamp(angle, min, max);
            return Quaternion.AngleAxis(angle, axis);
        }
    }

    public partial class RotationLimitPolygonal : RotationLimit
    {
        [Serializable] public class LimitPoint { public Vector3 point; public float tangentWeight = 1f; }
        [Serializable] public class ReachCone { public Vector3[] tetrahedron = new Vector3[0]; public float volume; public Vector3 S, B; }
        public float twistLimit = 180f;
        public int smoothIterations;
        public LimitPoint[] points = new LimitPoint[0];
        public Vector3[] P = new Vector3[0];
        public ReachCone[] reachCones = new ReachCone[0];
    }
}
