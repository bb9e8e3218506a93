/*
 * Places this object on the sphere collider's surface at the point facing the target, oriented
 * outward along that direction.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class HandTargetPositioner : MonoBehaviour
    {
        public GameObject target;
        public SphereCollider sphereCollider;

        private void Update()
        {
            PositionHandTargetOnSphere();
        }
        private void PositionHandTargetOnSphere()
        {
            if (sphereCollider == null || target == null)
            {
                return;
            }
            Vector3 directionToTarget = (target.transform.position - sphereCollider.transform.position).normalized;
            // Only the local x scale is applied: radius 0.5 with scale x 2 puts the point 1 unit
            // from the centre.
            float radius = sphereCollider.radius * sphereCollider.transform.localScale.x;
            Vector3 scaledDirection = directionToTarget * radius;
            Vector3 intersectionPoint = sphereCollider.transform.position + scaledDirection;
            transform.position = intersectionPoint;
            transform.rotation = Quaternion.LookRotation(directionToTarget);
        }
    }
}
