/*
 * Reports whether the object stands on ground by testing a sphere just below its position against
 * the ground layers.
 */
using UnityEngine;

namespace ReadyPlayerMe.Samples
{
    public class GroundCheck : MonoBehaviour
    {
        [Tooltip("Useful for rough ground")]
        [SerializeField]
        private float groundedOffset = -0.22f;

        [Tooltip("The radius of the grounded check")]
        [SerializeField]
        private float groundRadius = 0.28f;

        [Tooltip("Defines which layers to check for collisions (Should be different from player layer)")]
        [SerializeField]
        private LayerMask groundMask;

        public bool IsGrounded()
        {
            Vector3 position = transform.position;
            // Example: at y = 1 with the defaults, a sphere of radius 0.28 is tested at y = 0.78.
            return Physics.CheckSphere(new Vector3(position.x, position.y + groundedOffset, position.z), groundRadius, groundMask);
        }
    }
}
