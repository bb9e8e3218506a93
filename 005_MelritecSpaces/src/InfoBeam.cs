/*
 * Casts a ray along this object's forward axis each frame, stretches the beam to the hit distance
 * and asks any InfoObject that is hit to show its info.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class InfoBeam : MonoBehaviour
    {
        [SerializeField]
        private Transform LaserBeamTransform;

        [SerializeField]
        private Transform LaserBeam;

        [SerializeField]
        private Transform LaserBeamDot;

        [SerializeField]
        private bool hideWhenNotAimingAtObject = false;

        [SerializeField]
        private LayerMask raycastLayerMask;

        private Vector3 scale;

        protected void Update()
        {
            Ray ray = new Ray(transform.position, transform.forward);

            if (LaserBeamTransform && LaserBeamDot)
            {
                // Fallback beam length when nothing is hit.
                float RayDistance = 10000;
                
                if (Physics.Raycast(ray, out RaycastHit hit, RayDistance, raycastLayerMask))
                {
                    RayDistance = Vector3.Distance(hit.point, transform.position);

                    // Searches up the hierarchy from the hit collider, so a collider on any child
                    // of an InfoObject counts.
                    InfoObject info = hit.collider.gameObject.GetComponentInParent<InfoObject>();
                    
                    if (info != null)
                    {
                        info.ShowInfo();
                    }
                    else if (hideWhenNotAimingAtObject)
                    {
                        // A zero distance is the signal to hide the beam and dot below.
                        RayDistance = 0;
                    }
                }
                else if (hideWhenNotAimingAtObject)
                {
                    RayDistance = 0;
                }
                
                scale.x = LaserBeamTransform.localScale.x;
                scale.y = LaserBeamTransform.localScale.y;
                // Only the local z scale carries the length; x and y keep their current values,
                // e.g. a hit 2.5 units away gives z = 2.5.
                scale.z = RayDistance;
                LaserBeamTransform.localScale = scale;
                
                LaserBeam.gameObject.SetActive(RayDistance != 0);
                LaserBeamDot.gameObject.SetActive(RayDistance != 0);
            }
        }
    }
}
