// Stand-in for UnityEngine.SpatialTracking's TrackedPoseDriver: which device pose drives a transform and what of it (no device moves it here).
namespace UnityEngine.SpatialTracking
{
    public class TrackedPoseDriver : MonoBehaviour
    {
        public enum TrackedPose { LeftEye, RightEye, Center, Head, LeftPose, RightPose, ColorCamera }
        public enum TrackingType { RotationAndPosition, RotationOnly, PositionOnly }

        [SerializeField] TrackedPose m_PoseSource = TrackedPose.Center;
        [SerializeField] TrackingType m_TrackingType;

        public TrackedPose poseSource { get => m_PoseSource; set => m_PoseSource = value; }
        public TrackingType trackingType { get => m_TrackingType; set => m_TrackingType = value; }
    }
}
