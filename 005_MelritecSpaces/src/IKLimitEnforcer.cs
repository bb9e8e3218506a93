/*
 * Applies a rotation limit after each arm IK solve, blending between the solved and the limited
 * rotation by limitStrength.
 */
using UnityEngine;
using RootMotion.FinalIK;
namespace Melritec.Spaces
{
    [RequireComponent(typeof(RotationLimit))]
    public class IKLimitEnforcer : MonoBehaviour
    {
        public float limitStrength = 1.0f; 

        private RotationLimit rotationLimit;
        private ArmIK ik;

        void Start()
        {
            rotationLimit = GetComponent<RotationLimit>();
            ik = GetComponentInParent<ArmIK>();
            rotationLimit.enabled = false;
        }

        void OnEnable()
        {
            if(rotationLimit == null || ik == null)
            {
                // Unity calls OnEnable before Start, so the missing references are fetched here
                // before subscribing.
                Start();
            }
            ik.GetIKSolver().OnPostUpdate += ApplyLimit;
        }

        void OnDisable()
        {
            if (ik != null)
            {
                ik.GetIKSolver().OnPostUpdate -= ApplyLimit;
            }
        }

        private void ApplyLimit()
        {
            if (limitStrength <= 0)
            {
                return;
            }
            Quaternion originalRotation = transform.rotation;
            rotationLimit.Apply();
            Quaternion limitedRotation = transform.rotation;
            // Slerp clamps limitStrength to 1, and 0.5 leaves the bone halfway between the solved
            // and the limited rotation.
            transform.rotation = Quaternion.Slerp(originalRotation, limitedRotation, limitStrength);
        }
    }
}
