/*
 * Extends the base avatar load callback to rig the loaded avatar for VR with FinalIK's VRIK. It
 * disables the Animator, adds and tunes a VRIK solver, and calibrates it to the head and hand
 * anchors. It then scales the arms and hands and adds stretch curves, forearm twist relaxing and
 * locomotion settings. Setup_VRIK runs the same setup on an avatar the caller already has. Update
 * watches the head anchor and resets the solver when the anchor jumps, so the body snaps to the
 * new spot instead of being dragged there.
 */
using UnityEngine;
using RootMotion.FinalIK;

namespace Melritec.Spaces.RPM.AvatarIK
{
	public class LoadRPMAvatarIK : LoadRPMAvatar
	{
		[Space]
		[Tooltip("Fixed scale of the avatar.")]
		public float fixedScale = 0.013f;
		[Tooltip("Scale of upper arm bones.")]
		public float armScale = 1f;
		[Tooltip("Hand bone scale.")]
		public float handScale = 0.9f;

		[Header("Limb Stretching")]
		[Tooltip("Stretch arms by this value when target is at arm's length.")]
		public float armStretchRest = 0.05f;
		[Tooltip("Maximum arm stretch")]
		public float armStretchMax = 0.25f;
		[Tooltip("Stretch legs by this value when target is at leg's length.")]
		public float legStretchRest = 0.05f;
		[Tooltip("Maximum leg stretch")]
		public float legStretchMax = 0.2f;

		public Avatar animatorAvatar;

		[Header("VRIK Calibration")]
		public Transform centerEyeAnchor;
		public Vector3 headAnchorPositionOffset;
		public Vector2 headAnchorRotationOffset;

		[Space]
		public Transform leftHandAnchor;
		public Transform rightHandAnchor;
		public Vector3 handAnchorPositionOffset;
		public Vector3 handAnchorRotationOffset;

		private VRIK ik;

		public void Setup_VRIK(GameObject avatar, float targetSize = 0f)
		{
			AvatarLoadedCallback(avatar,targetSize);
		}

		protected override void AvatarLoadedCallback(GameObject avatar, float targetSize = 0f)
		{
			base.AvatarLoadedCallback(avatar, targetSize);

			// Setup VRIK
			Animator animator = avatar.GetComponentInChildren<Animator>();
			// Disabled so that only VRIK writes the bone pose.
			animator.enabled = false;
			ik = animator.gameObject.AddComponent<VRIK>();
			ik.AutoDetectReferences();
			ik.references.neck = null;

			Quaternion calfForward = Quaternion.Euler(-1f, 0, 0);
			ik.references.leftCalf.localRotation = calfForward;
			ik.references.rightCalf.localRotation = calfForward;

			// some adjustements for RPM models
			ik.solver.leftArm.wristToPalmAxis = Vector3.up;
			ik.solver.leftArm.palmToThumbAxis = Vector3.right;
			ik.solver.rightArm.wristToPalmAxis = Vector3.up;
			// The right thumb axis is negated to mirror the left hand.
			ik.solver.rightArm.palmToThumbAxis = -Vector3.right;

			ik.solver.plantFeet = false;
			ik.solver.spine.headClampWeight = 0.3f;
			ik.solver.spine.maintainPelvisPosition = 0.2f;
			ik.solver.spine.bodyPosStiffness = 0.1f;
			ik.solver.spine.bodyRotStiffness = 0;
			ik.solver.spine.neckStiffness = 0.1f;

			// Calibration runs after the solver tuning and before limb scaling and stretch curves.
			// targetSize is passed through unchanged from the load call.
			VRIKCalibrator.Calibrate(ik, centerEyeAnchor, leftHandAnchor, rightHandAnchor, headAnchorPositionOffset, headAnchorRotationOffset, handAnchorPositionOffset, handAnchorRotationOffset, targetSize);

			// arm and hand scaling
			Vector3 scale = Vector3.one * armScale;
			ik.references.leftUpperArm.localScale = scale;
			ik.references.rightUpperArm.localScale = scale;

			scale = Vector3.one * handScale;
			ik.references.leftHand.localScale = scale;
			ik.references.rightHand.localScale = scale;

			// Make sure skinned mesh renderers update even when not on screen
			foreach (SkinnedMeshRenderer renderer in avatar.GetComponentsInChildren<SkinnedMeshRenderer>())
			{
				// Skinning keeps following the IK pose even while the renderer is off screen.
				renderer.updateWhenOffscreen = true;
			}

			// Limb stretching
			AnimationCurve stretch = MakeStretchCurve(legStretchRest, legStretchMax);
			ik.solver.leftLeg.stretchCurve = stretch;
			ik.solver.rightLeg.stretchCurve = stretch;

			stretch = MakeStretchCurve(armStretchRest, armStretchMax);
			ik.solver.leftArm.stretchCurve = stretch;
			ik.solver.rightArm.stretchCurve = stretch;

			// TwistRelaxer
			TwistRelaxer twistRelaxer = ik.gameObject.AddComponent<TwistRelaxer>();
			twistRelaxer.ik = ik;
			twistRelaxer.twistSolvers = new TwistSolver[2];
			twistRelaxer.twistSolvers[0] = MakeTwistSolver(ik.references.leftForearm, ik.references.leftUpperArm, ik.references.leftHand);
			twistRelaxer.twistSolvers[1] = MakeTwistSolver(ik.references.rightForearm, ik.references.rightUpperArm, ik.references.rightHand);
			// Each solver is initiated only after its transform, parent and child have been
			// assigned.
			foreach (TwistSolver solver in twistRelaxer.twistSolvers) solver.Initiate();

			// Locomotion
			ik.solver.locomotion.footDistance = 0.1f;
			ik.solver.locomotion.stepThreshold = 0.13f;
			ik.solver.locomotion.offset = new Vector3(0, 0, -0.05f);
		}

		/// <summary>
		/// Builds one twist solver for a forearm, with the upper arm as parent and the hand as its
		/// only child.
		/// </summary>
		TwistSolver MakeTwistSolver(Transform transform, Transform parent, Transform child)
		{
			TwistSolver solver = new TwistSolver();
			solver.transform = transform;
			solver.parent = parent;
			solver.children = new Transform[] { child };
			return solver;
		}

		/// <summary>
		/// Three keys: no stretch at 0, restStretch at 1 and maxStretch at 1.3. With the arm
		/// defaults the curve reads 0.05 at 1 and 0.25 at 1.3.
		/// </summary>
		AnimationCurve MakeStretchCurve(float restStretch, float maxStretch)
		{
			Keyframe[] keyframes = new Keyframe[3];
			keyframes[0] = new Keyframe(0, 0);
			keyframes[1] = new Keyframe(1, restStretch);
			keyframes[2] = new Keyframe(1.3f, maxStretch);

			return new AnimationCurve(keyframes);
		}

		private Vector3 lastHeadPosition;

		public void Update()
        {
			if (centerEyeAnchor != null)
			{
				// Detect teleport
				if (Vector3.SqrMagnitude(centerEyeAnchor.position - lastHeadPosition) > 1)
				{
					Debug.Log("Teleport detected! Reset solver.");
					if(ik!=null && ik.solver!=null)ik.solver.Reset(); // Teleport character to the target
				}
				lastHeadPosition = centerEyeAnchor.position;
			}
		}
    }
}
