// Stand-in for the legacy input helpers' TrackedPoseDriver (UnityEngine.SpatialTracking): which pose drives the transform and how; with no XR device nothing moves it.
namespace UnityEngine.SpatialTracking
{
    public partial class TrackedPoseDriver : MonoBehaviour
    {
        public enum TrackedPose { LeftEye, RightEye, Center, Head, LeftPose, RightPose, ColorCamera, RemotePose }
        public enum TrackingType { RotationAndPosition, RotationOnly, PositionOnly }

        [SerializeField] TrackedPose m_PoseSource = TrackedPose.Center;
        [SerializeField] TrackingType m_TrackingType = TrackingType.RotationAndPosition;

        public TrackedPose poseSource { get => m_PoseSource; set => m_PoseSource = value; }
        public TrackingType trackingType { get => m_TrackingType; set => m_TrackingType = value; }
    }
}
