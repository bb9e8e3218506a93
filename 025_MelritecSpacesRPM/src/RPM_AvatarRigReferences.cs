/*
 * Finds and caches five bones of an avatar rig by fixed name, so other code can ask for the hands,
 * head and toe bases without walking the hierarchy each time. Each getter searches from this
 * object's transform with OVRExtensions.FindChildRecursive only while its cached field is null,
 * and otherwise returns the cached Transform.
 */
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    public class RPM_AvatarRigReferences : MonoBehaviour
    {
        private const string leftHandName = "LeftHand";
        /// <summary>
        /// Cache for GetLeftHand; it stays null until an access finds a match.
        /// </summary>
        private Transform leftHand;
        public Transform GetLeftHand
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed Transform, so a bone
                // removed from the rig is searched for again. A name that is never found leaves
                // the field null, and the search repeats on every access.
                if (leftHand == null)
                {
                    leftHand = OVRExtensions.FindChildRecursive(gameObject.transform, leftHandName);
                }
                return leftHand;
            }
        }
        private const string rightHandName = "RightHand";
        private Transform rightHand;
        public Transform GetRightHand
        {
            get
            {
                if (rightHand == null)
                {
                    rightHand = OVRExtensions.FindChildRecursive(gameObject.transform, rightHandName);
                }
                return rightHand;
            }
        }
        private const string headName = "Head";
        private Transform head;
        public Transform GetHead
        {
            get
            {
                if (head == null)
                {
                    head = OVRExtensions.FindChildRecursive(gameObject.transform, headName);
                }
                return head;
            }
        }
        private const string rightToeName = "RightToeBase";
        private Transform rightToe;
        public Transform GetRightToe
        {
            get
            {
                if (rightToe == null)
                {
                    rightToe = OVRExtensions.FindChildRecursive(gameObject.transform, rightToeName);
                }
                return rightToe;
            }
        }
        private const string leftToeName = "LeftToeBase";
        private Transform leftToe;
        public Transform GetLeftToe
        {
            get
            {
                if (leftToe == null)
                {
                    leftToe = OVRExtensions.FindChildRecursive(gameObject.transform, leftToeName);
                }
                return leftToe;
            }
        }
    }
}
