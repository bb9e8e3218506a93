/*
 * Copies bone rotations from one rig to another each frame, using the offsets stored in a
 * JointOffsets asset. At Start, PopulateRuntimeInfo resolves each stored bone-name pair to
 * Transforms under source and target and keeps only pairs where both bones are found. Update then
 * sets each target bone's world rotation to its source bone's rotation times the stored offset.
 * The asset is read only once, so entries added later are not picked up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    public class TransferJointRotation : MonoBehaviour
    {
        [System.Serializable]
        public class RuntimeJointOffset
        {
            public Transform sourceBone;
            public Transform targetBone;
            public Quaternion offset = Quaternion.identity;

            public RuntimeJointOffset(Transform source, Transform target, Quaternion offset)
            {
                sourceBone = source;
                targetBone = target;
                this.offset = offset;
            }
        }

        public JointOffsets jointOffsets;
        public Transform source;
        public Transform target;

        /// <summary>
        /// Filled once at Start; pairs with a missing bone are left out, so this list can be
        /// shorter than the asset's list.
        /// </summary>
        List<RuntimeJointOffset> runtimeJointOffsets = new List<RuntimeJointOffset>();

        void Start()
        {
            PopulateRuntimeInfo();
        }

        void Update()
        {
            TransferRotation();
        }

        void PopulateRuntimeInfo()
        {
            // Each lookup may walk the whole hierarchy, so this costs up to one full search per
            // stored name and is done once, not per frame.
            foreach (JointOffsets.JointOffset item in jointOffsets.jointOffsets)
            {
                GameObject sourceBoneObject = FindGameObjectInHierarchy(source, item.sourceBone);
                if (sourceBoneObject == null)
                {
                    continue;
                }
                GameObject targetBoneObject = FindGameObjectInHierarchy(target, item.targetBone);
                if (targetBoneObject == null)
                {
                    continue;
                }

                runtimeJointOffsets.Add(new RuntimeJointOffset(sourceBoneObject.transform, targetBoneObject.transform, item.offsetRotation));
            }
        }

        void TransferRotation()
        {
            // If either root is missing, a warning is logged on every frame and no bone is moved.
            if (target == null || source == null)
            {
                Debug.LogWarning("Joint rotation transfer: Target or source is missing.");
                return;
            }
            foreach (RuntimeJointOffset item in runtimeJointOffsets)
            {
                item.targetBone.rotation = item.sourceBone.rotation * item.offset;
            }
        }

        GameObject FindGameObjectInHierarchy(Transform parent, string nameToFind)
        {
            // Depth-first search that includes the starting Transform itself. With duplicate
            // names, the first match in child order wins, and null means no match anywhere below.
            if (parent.name == nameToFind)
            {
                return parent.gameObject;
            }

            for (int i = 0; i < parent.childCount; i++)
            {
                GameObject result = FindGameObjectInHierarchy(parent.GetChild(i), nameToFind);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }
    }
}
