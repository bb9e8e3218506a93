using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Also runs in the editor so the body follows the head without entering play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class BodyMovement : MonoBehaviour
    {
        /// <summary>
        /// Distance between neck and head tracking position, usually CenterEyeAnchor
        /// </summary>
        [Tooltip("Distance between neck and head tracking position, usually CenterEyeAnchor")]
        public Vector3 neckModel = new Vector3(0f, -0.25f, -0.1f);
        
        /// <summary>
        /// Distance between neck and body pivot
        /// </summary>
        [Tooltip("Distance between neck and body pivot")]
        public float heightOffset = 0.3f;

        public Transform headAnchor;

        /// <summary>
        /// Runs in LateUpdate so the head anchor has already been moved this frame.
        /// </summary>
        void LateUpdate()
        {
            // neckModel is in head-local space, so it turns with the head, e.g. 0.25 below and 0.1
            // behind the eyes.
            var headPos = headAnchor.transform.TransformPoint(neckModel);
            transform.position = headPos + Vector3.down * heightOffset;

            var yawOnly = headAnchor.transform.rotation.eulerAngles;
            // Keeps only yaw so the body stays upright when the head pitches or rolls.
            yawOnly.x = yawOnly.z = 0;
            transform.rotation = Quaternion.Euler(yawOnly);
        }
    }
}
