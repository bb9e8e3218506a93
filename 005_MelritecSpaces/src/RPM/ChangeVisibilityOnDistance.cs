using UnityEngine;

namespace Melritec.Spaces.RPM
{
    /// <summary>
    /// Shows the VR controller hand only while the avatar's hand cannot follow it: its renderers
    /// are on while the two hands are more than maxDistance apart, and off otherwise. Checked after
    /// the IK has posed the avatar.
    /// </summary>
    public class ChangeVisibilityOnDistance : MonoBehaviour
    {
        public Transform vrHand;
        public Transform avatarHand;
        [SerializeField] private float maxDistance = 0.1f;

        private void LateUpdate()
        {
            if (vrHand == null || avatarHand == null)
                return;

            bool showVRHand = Vector3.Distance(vrHand.position, avatarHand.position) > maxDistance;
            foreach (var renderer in vrHand.GetComponentsInChildren<Renderer>())
                renderer.enabled = showVRHand;
        }
    }
}
