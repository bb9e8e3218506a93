// Stand-in for the IK library's solvers (RootMotion.FinalIK): their settings and targets as data; IK is not solved, but each frame a solver raises its update events.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    /// <summary>A solver's settings and its update events (raised each frame by its component; no pose is computed).</summary>
    [Serializable]
    public partial class IKSolver
    {
        public delegate void UpdateDelegate();
        public float IKPositionWeight = 1f;
        public Vector3 IKPosition;
        public UpdateDelegate OnPreUpdate;
        public UpdateDelegate OnPostUpdate;

        internal void Update() { OnPreUpdate?.Invoke(); OnPostUpdate?.Invoke(); }
        /// <summary>Starts the solver afresh from the current pose (after a teleport); nothing is kept here to reset.</summary>
        public void Reset() { }
    }

    [Serializable]
    public partial class IKSolverHeuristic : IKSolver
    {
        public Transform target;
    }

    [Serializable] public partial class IKSolverAim : IKSolverHeuristic { }

    [Serializable]
    public partial class IKSolverLookAt : IKSolver
    {
        public Transform target;
    }

    [Serializable]
    public partial class IKSolverVR : IKSolver
    {
        public bool plantFeet = true;
        public Spine spine = new Spine();
        public Arm leftArm = new Arm();
        public Arm rightArm = new Arm();
        public Leg leftLeg = new Leg();
        public Leg rightLeg = new Leg();
        public Locomotion locomotion = new Locomotion();

        [Serializable]
        public partial class Spine
        {
            public Transform headTarget;
            public float headClampWeight = 0.6f;
            public float maintainPelvisPosition = 0.2f;
            public float bodyPosStiffness = 0.55f;
            public float bodyRotStiffness = 0.1f;
            public float neckStiffness = 0.2f;
        }

        [Serializable]
        public partial class Arm
        {
            public enum ShoulderRotationMode { YawPitch, FromTo }
            public Transform target;
            public float positionWeight = 1f;
            public float rotationWeight = 1f;
            public ShoulderRotationMode shoulderRotationMode;
            public float shoulderRotationWeight = 1f;
            public float shoulderTwistWeight = 1f;
            public float shoulderYawOffset;
            public float shoulderPitchOffset;
            public Vector3 wristToPalmAxis;
            public Vector3 palmToThumbAxis;
            public AnimationCurve stretchCurve = new AnimationCurve();
        }

        [Serializable]
        public partial class Leg
        {
            public Transform target;
            public AnimationCurve stretchCurve = new AnimationCurve();
        }

        [Serializable]
        public partial class Locomotion
        {
            public float footDistance = 0.3f;
            public float stepThreshold = 0.4f;
            public Vector3 offset;
        }
    }

    /// <summary>One arm: the chain it was given (chest, shoulder, upper arm, forearm, hand, root) and the arm settings.</summary>
    [Serializable]
    public partial class IKSolverArm : IKSolver
    {
        public float IKRotationWeight = 1f;
        public IKSolverVR.Arm arm = new IKSolverVR.Arm();
        [NonSerialized] public Transform[] chain = new Transform[0];

        public bool SetChain(Transform chest, Transform shoulder, Transform upperArm, Transform forearm, Transform hand, Transform root)
        {
            chain = new[] { chest, shoulder, upperArm, forearm, hand, root };
            return Array.TrueForAll(chain, t => t != null);
        }
    }

    /// <summary>Settings of a twist relaxer's solver.</summary>
    [Serializable]
    public partial class TwistSolver
    {
        public Transform transform;
        public Transform parent;
        public Transform[] children = new Transform[0];
        public bool Initiated { get; private set; }
        public void Initiate() => Initiated = transform != null;
    }
}
