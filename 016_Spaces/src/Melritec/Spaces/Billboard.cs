namespace Melritec.Spaces
{
    using UnityEngine;

    /// <summary>
    /// Turns the object each frame so its forward axis points away from the camera, which suits
    /// quads and text that would otherwise show their back.
    /// </summary>
    public class Billboard : MonoBehaviour
    {
        public bool keepVertical;

        void Update()
        {
            // Make the object face the camera, but maintain the original 'up' direction
            if (Camera.main != null && !keepVertical)
            {
                // Looking at the point mirrored through this object makes forward face away from
                // the camera.
                transform.LookAt(2 * transform.position - Camera.main.transform.position); // Look at camera, inverted
            }
            else if (Camera.main != null && keepVertical)
            {
                // Passing world up keeps the object upright while still turning it.
                transform.LookAt(2 * transform.position - Camera.main.transform.position, Vector3.up); // Look at camera, inverted
            }
        }
    }
}
