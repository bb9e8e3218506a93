/*
 * Asset holding the tuning values shared by the Clara behaviours. It is created from the Create
 * menu, assigned to the avatar, and handed to each component in Start. Each value is a private
 * serialized field exposed through a read-only property, so runtime code can read it but not
 * change it. Distances are in Unity units and times in seconds, and the initializers are the
 * starting values of a newly created asset.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Configuration for Clara avatar behaviors.
    /// </summary>
    [CreateAssetMenu(fileName = "ClaraAvatarConfig", menuName = "Clara/Avatar Configuration")]
    public class ClaraAvatarConfig : ScriptableObject
    {
        [Header("Follow Behavior")]
        [Tooltip("Height offset from the player's eye level (e.g., to align Clara's head with the player's gaze)")]
        [SerializeField] private float preferredHeightOffset;
        public float PreferredHeightOffset => preferredHeightOffset;
        [Tooltip("Base distance from player")]
        [SerializeField] private float followDistance = 2f;
        public float FollowDistance => followDistance;
        [Tooltip("Smooth damp time for position")]
        [SerializeField] private float followSmoothTime = 0.3f;
        public float FollowSmoothTime => followSmoothTime;
        [Tooltip("Maximum movement speed")]
        [SerializeField] private float maxFollowSpeed = 5f;
        public float MaxFollowSpeed => maxFollowSpeed;

        [Header("Reposition Behavior")]
        [Tooltip("Distance multiplier before Clara follows (e.g., 1.5 = follows when player is 1.5x follow distance away)")]
        [SerializeField] private float repositionDistanceMultiplier = 1.5f;
        public float RepositionDistanceMultiplier => repositionDistanceMultiplier;
        [Tooltip("Distance multiplier beyond which Clara teleports back to the player instead of catching up (e.g., 4 = teleport at 4x follow distance)")]
        [SerializeField] private float maxFollowDistanceMultiplier = 4f;
        public float MaxFollowDistanceMultiplier => maxFollowDistanceMultiplier;

        [Tooltip("Distance from the player beyond which a pinned Clara switches herself off (stays off until re-enabled)")]
        [SerializeField] private float pinnedAutoHideDistance = 10f;
        public float PinnedAutoHideDistance => pinnedAutoHideDistance;
        [Tooltip("Seconds Clara must be out of view before she repositions into view")]
        [SerializeField] private float outOfViewDuration = 3f;
        public float OutOfViewDuration => outOfViewDuration;
        [Tooltip("Viewport margin for 'in view' check. 0 = edge of view (~70°), higher values = tighter cone (Clara repositions sooner when you look away)")]
        [Range(-0.2f, 0.3f)]
        [SerializeField] private float viewportMargin = 0.05f;
        public float ViewportMargin => viewportMargin;

        [Header("Collision Avoidance")]
        [Tooltip("Distance at which Clara starts slowing down for obstacles")]
        [SerializeField] private float collisionDetectionRange = 1.5f;
        public float CollisionDetectionRange => collisionDetectionRange;
        [Tooltip("Minimum distance Clara keeps from obstacles")]
        [SerializeField] private float obstacleAvoidanceDistance = 0.5f;
        public float ObstacleAvoidanceDistance => obstacleAvoidanceDistance;

        [Tooltip("Minimum distance Clara keeps from the player (personal space)")]
        [SerializeField] private float personalSpaceRadius = 1f;
        public float PersonalSpaceRadius => personalSpaceRadius;
        [Tooltip("Speed at which Clara moves away when player invades personal space")]
        [SerializeField] private float personalSpaceRetreatSpeed = 2f;
        public float PersonalSpaceRetreatSpeed => personalSpaceRetreatSpeed;
        [Tooltip("Distance at which Clara plays the bump/hit animation (should be smaller than personal space)")]
        [SerializeField] private float bumpRadius = 0.5f;
        public float BumpRadius => bumpRadius;
        [Tooltip("Layer mask for collision detection (default: everything except Ignore Raycast)")]
        [SerializeField] private LayerMask collisionLayers = ~(1 << 2);
        public LayerMask CollisionLayers => collisionLayers;
        [Tooltip("Time Clara must be stuck before teleporting to a clear position")]
        [SerializeField] private float stuckTimeout = 2f;
        public float StuckTimeout => stuckTimeout;

        [Header("Hover Motion")]
        [Tooltip("Vertical bobbing amplitude (0 to disable)")]
        [SerializeField] private float hoverAmplitude = 0.08f;
        public float HoverAmplitude => hoverAmplitude;
        [Tooltip("Bobbing frequency (cycles per second)")]
        [SerializeField] private float hoverFrequency = 0.8f;
        public float HoverFrequency => hoverFrequency;
        [Tooltip("Perlin noise scale for organic drift (0 to disable)")]
        [SerializeField] private float hoverNoiseScale = 0.15f;
        public float HoverNoiseScale => hoverNoiseScale;

        [Header("Attention")]
        [Tooltip("Rotation smooth time")]
        [SerializeField] private float attentionSmoothTime = 0.15f;
        public float AttentionSmoothTime => attentionSmoothTime;
        [Tooltip("Idle sway amplitude in degrees (0 to disable)")]
        [SerializeField] private float idleSwayAmplitude = 5f;
        public float IdleSwayAmplitude => idleSwayAmplitude;
        [Tooltip("Idle sway frequency")]
        [SerializeField] private float idleSwayFrequency = 0.3f;
        public float IdleSwayFrequency => idleSwayFrequency;
        [Tooltip("Angle (degrees) player can be off Clara's forward before she notices")]
        [Range(0f, 120f)]
        [SerializeField] private float attentionAngleThreshold = 60f;
        public float AttentionAngleThreshold => attentionAngleThreshold;
        [Tooltip("Seconds player must be outside Clara's attention angle before she turns to look")]
        [SerializeField] private float playerOutOfViewDuration = 2f;
        public float PlayerOutOfViewDuration => playerOutOfViewDuration;
        [Tooltip("Distance player must move before Clara turns to look")]
        [SerializeField] private float attentionDistanceThreshold = 1.5f;
        public float AttentionDistanceThreshold => attentionDistanceThreshold;

        [Header("Animation")]
        [Tooltip("Speed (m/s) that maps to 1.0 in the animator blend tree. Lower = more responsive animations at slow speeds.")]
        [SerializeField] private float animationSpeedNormalization = 5f;
        public float AnimationSpeedNormalization => animationSpeedNormalization;
        [Header("Idle Animations")]
        [Tooltip("Minimum time (seconds) of inactivity before playing a random idle animation")]
        [SerializeField] private float idleAnimationMinTime = 30f;
        public float IdleAnimationMinTime => idleAnimationMinTime;
        [SerializeField]
        [Tooltip("Maximum time (seconds) of inactivity before playing a random idle animation")]
        private float idleAnimationMaxTime = 60f;
        public float IdleAnimationMaxTime => idleAnimationMaxTime;
        [Tooltip("Maximum duration (seconds) an idle animation can play before being stopped")]
        [SerializeField] private float idleAnimationMaxDuration = 15f;
        public float IdleAnimationMaxDuration => idleAnimationMaxDuration;

        [Header("Grab Behavior")]
        [Tooltip("Seconds Clara stays in place after being released before resuming follow behavior")]
        [SerializeField] private float grabResumeDelay = 3f;
        public float GrabResumeDelay => grabResumeDelay;

        [Header("Debug")]
        [SerializeField] private bool debugMode;
        public bool DebugMode => debugMode;
        [SerializeField] private bool drawGizmos = true;
        public bool DrawGizmos => drawGizmos;
    }
}
