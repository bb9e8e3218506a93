/*
 * Makes an avatar's finger bones follow a tracked VR hand by copying world rotations through a
 * per-bone offset. Each BoneTether pairs a bone name in the VR hand rig with one in the avatar
 * rig, and the hand field picks either the left or the right list of fifteen. AssignBones must run
 * first to resolve both Transforms and record their starting local rotations. CalculateWorldOffset
 * then restores that pose, captures the offsets and sets isSetup, after which Update applies the
 * offsets every frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    public class RPM_HandAnimationTransfer : MonoBehaviour
    {
        [System.Serializable]
        public class BoneTether
        {
            /// <summary>
            /// These are properties, so Unity does not serialize them with the class. They are
            /// filled at run time by AssignBones and CalculateWorldOffset, while the name and
            /// start-rotation fields are set in advance.
            /// </summary>
            public Transform Source { get; set; }
            public Transform Target { get; set; }
            public Quaternion Offset { get; set; }

            public string sourceBoneName = "";
            public string targetBoneName = "";
            public Quaternion sourceStartRot = Quaternion.identity;
            public Quaternion targetStartRot = Quaternion.identity;

            public BoneTether(string source, string target)
            {
                sourceBoneName = source;
                targetBoneName = target;
            }
        }
        public enum HAND { Left, Right }

        /// <summary>
        /// If this changes after setup, Update switches to the other list, whose bones were never
        /// assigned.
        /// </summary>
        public HAND hand;
        List<BoneTether> LeftHandBoneTethers = new List<BoneTether>
        {
            new BoneTether("hands:b_l_index1", "LeftHandIndex1"),
            new BoneTether("hands:b_l_index2", "LeftHandIndex2"),
            new BoneTether("hands:b_l_index3", "LeftHandIndex3"),
            new BoneTether("hands:b_l_middle1", "LeftHandMiddle1"),
            new BoneTether("hands:b_l_middle2", "LeftHandMiddle2"),
            new BoneTether("hands:b_l_middle3", "LeftHandMiddle3"),
            new BoneTether("hands:b_l_pinky1", "LeftHandPinky1"),
            new BoneTether("hands:b_l_pinky2", "LeftHandPinky2"),
            new BoneTether("hands:b_l_pinky3", "LeftHandPinky3"),
            new BoneTether("hands:b_l_ring1", "LeftHandRing1"),
            new BoneTether("hands:b_l_ring2", "LeftHandRing2"),
            new BoneTether("hands:b_l_ring3", "LeftHandRing3"),
            new BoneTether("hands:b_l_thumb1", "LeftHandThumb1"),
            new BoneTether("hands:b_l_thumb2", "LeftHandThumb2"),
            new BoneTether("hands:b_l_thumb3", "LeftHandThumb3"),
        };
        List<BoneTether> RightHandBoneTethers = new List<BoneTether>
        {
            new BoneTether("hands:b_r_index1", "RightHandIndex1"),
            new BoneTether("hands:b_r_index2", "RightHandIndex2"),
            new BoneTether("hands:b_r_index3", "RightHandIndex3"),
            new BoneTether("hands:b_r_middle1", "RightHandMiddle1"),
            new BoneTether("hands:b_r_middle2", "RightHandMiddle2"),
            new BoneTether("hands:b_r_middle3", "RightHandMiddle3"),
            new BoneTether("hands:b_r_pinky1", "RightHandPinky1"),
            new BoneTether("hands:b_r_pinky2", "RightHandPinky2"),
            new BoneTether("hands:b_r_pinky3", "RightHandPinky3"),
            new BoneTether("hands:b_r_ring1", "RightHandRing1"),
            new BoneTether("hands:b_r_ring2", "RightHandRing2"),
            new BoneTether("hands:b_r_ring3", "RightHandRing3"),
            new BoneTether("hands:b_r_thumb1", "RightHandThumb1"),
            new BoneTether("hands:b_r_thumb2", "RightHandThumb2"),
            new BoneTether("hands:b_r_thumb3", "RightHandThumb3")
        };

        /// <summary>
        /// Stays false until CalculateWorldOffset finishes, so Update does nothing before offsets
        /// exist.
        /// </summary>
        bool isSetup;
        private void Update()
        {
            if (!isSetup)
            {
                return;
            }
            TransferRotation(hand == HAND.Left ? LeftHandBoneTethers : RightHandBoneTethers);

        }

        public void AssignBones(GameObject avatar, GameObject vrHand)
        {
            List<BoneTether> boneTethers = hand == HAND.Left ? LeftHandBoneTethers : RightHandBoneTethers;

            // Every name must resolve under the given root, because the next line reads the found
            // bone's rotation.
            foreach (var item in boneTethers)
            {
                item.Source = OVRExtensions.FindChildRecursive(vrHand.transform, item.sourceBoneName);
                // Recorded as the neutral pose that CalculateWorldOffset restores.
                item.sourceStartRot = item.Source.localRotation;
            }
            foreach (var item in boneTethers)
            {
                item.Target = OVRExtensions.FindChildRecursive(avatar.transform, item.targetBoneName);
                item.targetStartRot = item.Target.localRotation;
            }
        }
        public void CalculateWorldOffset()
        {
            List<BoneTether> boneTethers = hand == HAND.Left ? LeftHandBoneTethers : RightHandBoneTethers;

            foreach (var tether in boneTethers)
            {
                // All bones are reset before any offset is read because a bone's world rotation
                // depends on its parents' local rotations. Resetting and measuring one bone at a
                // time could read a child against a parent that has not yet been reset.
                tether.Source.localRotation = tether.sourceStartRot;
                tether.Target.localRotation = tether.targetStartRot;
            }
            foreach (BoneTether boneTether in boneTethers)
            {
                // Chosen so that Source.rotation * Offset equals Target.rotation at the start
                // pose. For example, if the avatar bone starts turned 90° around Y relative to the
                // tracked bone's frame, Offset is that 90° turn and is kept whatever the tracked
                // bone does afterwards.
                boneTether.Offset = Quaternion.Inverse(boneTether.Source.rotation) * boneTether.Target.rotation;
            }
            isSetup = true;
        }
        void TransferRotation(List<BoneTether> boneTethers)
        {
            foreach (BoneTether boneTether in boneTethers)
            {
                // This sets the world rotation, so the avatar bone follows the tracked bone's
                // absolute orientation rather than just its local rotation.
                boneTether.Target.rotation = boneTether.Source.rotation * boneTether.Offset;
            }
        }

        Quaternion ConvertRotationSpace(Quaternion sourceRot)
        {
            return Quaternion.Euler(-sourceRot.eulerAngles.z, -sourceRot.eulerAngles.x, sourceRot.eulerAngles.y);
        }
    }
}
