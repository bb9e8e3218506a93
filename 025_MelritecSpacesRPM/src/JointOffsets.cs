/*
 * Asset, created from the Spaces/JointOffsets menu, that stores pairs of bone names with one
 * rotation offset each. Clear and Add edit the list, and TransferJointRotation reads it at Start
 * to link bones by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    [CreateAssetMenu(fileName = "JointOffsets", menuName = "Spaces/JointOffsets", order = 1)]
    public class JointOffsets : ScriptableObject
    {
        public List<JointOffset> jointOffsets = new List<JointOffset>();

        [System.Serializable]
        public class JointOffset
        {
            public string sourceBone = "";
            public string targetBone = "";
            /// <summary>
            /// TransferJointRotation applies it as sourceRotation * offset to get the target bone's
            /// world rotation.
            /// </summary>
            public Quaternion offsetRotation;

            public JointOffset(string source, string target, Quaternion offset)
            {
                sourceBone = source;
                targetBone = target;
                offsetRotation = offset;
            }
        }

        public void Clear()
        {
            jointOffsets.Clear();
        }

        public void Add(string source, string target, Quaternion offset)
        {
            jointOffsets.Add(new JointOffset(source, target, offset));
        }
    }
}
