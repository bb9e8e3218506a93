/*
 * Watches Clara's progress at fixed intervals and, once she has been stalled long enough, picks a
 * teleport position near the player. Every 0.5 s of accumulated frame time it compares her
 * position with the previous check. If she has a target or is blocked but moved under 0.1, the
 * interval is added to a stuck timer. When that timer reaches config.StuckTimeout, the search
 * tries 16 angles at follow distance, then 16 just outside personal space, then points above the
 * player. As a last resort it uses the player's own position, so a search result always has
 * Teleported set. Reset clears both timers and the reference position together.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Tracks whether Clara is making forward progress and, when she's been
    /// stuck for the configured timeout, finds a clear teleport target around
    /// or above the player.
    /// </summary>
    internal sealed class ClaraStuckTeleporter
    {
        /// <summary>
        /// The default value, with Teleported false, means no action is needed.
        /// </summary>
        public struct TeleportResult
        {
            public bool Teleported;
            public Vector3 Position;
            public Vector3 AnchorDirection;
        }

        private const float StuckDistanceThreshold = 0.1f;
        private const float StuckCheckInterval = 0.5f;
        private const float TeleportSearchRadius = 0.35f;
        /// <summary>
        /// Sixteen samples give 22.5 degree steps around the player.
        /// </summary>
        private const int TeleportAngleSamples = 16;
        private const float CloserDistanceFactor = 0.5f;
        private const float MinAboveHeight = 1.5f;
        private const float MaxAboveHeight = 3.0f;
        private const float AboveHeightStep = 0.5f;

        private float stuckTimer;
        private float stuckCheckTimer;
        private Vector3 lastProgressPosition;

        public void Reset(Vector3 position)
        {
            this.stuckTimer = 0f;
            this.stuckCheckTimer = 0f;
            this.lastProgressPosition = position;
        }

        /// <summary>
        /// Runs the same search as a timeout does, without touching any stuck-tracking field.
        /// </summary>
        public TeleportResult FindClearTarget(Vector3 playerPosition, Vector3 playerForward, ClaraAvatarConfig config)
        {
            return FindClearTeleportTarget(playerPosition, playerForward, config);
        }

        /// <summary>
        /// Evaluate whether Clara is stuck this frame. Returns a TeleportResult
        /// with Teleported=true when the stuck timeout is reached; the caller
        /// should then reposition Clara.
        /// </summary>
        public TeleportResult CheckAndTeleport(
            Vector3 currentPosition,
            Vector3 targetPosition,
            Vector3 playerPosition,
            Vector3 playerForward,
            ClaraAvatarConfig config,
            bool isInView,
            float obstacleSlowdown)
        {
            // Time builds up from Time.deltaTime, so evaluation runs at most once per interval and
            // frames in between return no teleport.
            this.stuckCheckTimer += Time.deltaTime;
            if (this.stuckCheckTimer < StuckCheckInterval)
            {
                return default;
            }

            this.stuckCheckTimer = 0f;

            var distToPlayer = Vector3.Distance(currentPosition, playerPosition);
            var repositionDistance = config.FollowDistance * config.RepositionDistanceMultiplier;

            // Being visible and within FollowDistance * RepositionDistanceMultiplier counts as
            // fine, and time spent there never adds to being stuck. Example: follow 2 with
            // multiplier 3 gives 6.
            if (isInView && distToPlayer < repositionDistance)
            {
                this.stuckTimer = 0f;
                this.lastProgressPosition = currentPosition;
                return default;
            }

            var progressMade = Vector3.Distance(currentPosition, this.lastProgressPosition);
            // Being more than 0.3 from the target means Clara still wants to move, and a slowdown
            // below 0.5 means an obstacle is close ahead.
            var hasTarget = Vector3.Distance(currentPosition, targetPosition) > 0.3f;
            var isBlocked = obstacleSlowdown < 0.5f;

            if ((hasTarget || isBlocked) && progressMade < StuckDistanceThreshold)
            {
                // The interval is added rather than real time. With StuckTimeout 3, six
                // consecutive stalled checks (about 3 s) trigger a teleport.
                this.stuckTimer += StuckCheckInterval;

                if (config.DebugMode)
                {
                    Debug.Log($"[ClaraStuckTeleporter] Possibly stuck. Timer: {this.stuckTimer:F1}s, inView: {isInView}, distToPlayer: {distToPlayer:F2}");
                }

                if (this.stuckTimer >= config.StuckTimeout)
                {
                    var teleport = FindClearTeleportTarget(playerPosition, playerForward, config);

                    if (config.DebugMode)
                    {
                        Debug.Log($"[ClaraStuckTeleporter] Stuck timeout reached — teleporting.");
                    }

                    this.stuckTimer = 0f;
                    // The destination becomes the progress reference, so the next check measures
                    // movement from there.
                    this.lastProgressPosition = teleport.Position;
                    return teleport;
                }
            }
            else
            {
                if (this.stuckTimer > 0 && config.DebugMode)
                {
                    Debug.Log($"[ClaraStuckTeleporter] No longer stuck. Progress: {progressMade:F3}");
                }

                // A single interval with enough movement and no wish to move clears the whole
                // accumulated timer.
                this.stuckTimer = 0f;
            }

            // The reference moves at every check, so progress is measured per interval and not
            // cumulatively.
            this.lastProgressPosition = currentPosition;
            return default;
        }

        private static TeleportResult FindClearTeleportTarget(
            Vector3 playerPos,
            Vector3 playerForward,
            ClaraAvatarConfig config)
        {
            var forwardDir = playerForward;
            forwardDir.y = 0f;
            // A zero or vertical forward falls back to world forward, as in the spawn search.
            forwardDir = forwardDir.sqrMagnitude > 0.001f ? forwardDir.normalized : Vector3.forward;

            var playerForwardAngle = Mathf.Atan2(forwardDir.x, forwardDir.z) * Mathf.Rad2Deg;

            if (TryAroundPlayer(playerPos, config.FollowDistance, playerForwardAngle, config, out var result))
            {
                return result;
            }

            // The second ring sits 0.5 beyond PersonalSpaceRadius, for example 1.5 for a radius of
            // 1.
            var closerDistance = config.PersonalSpaceRadius + 0.5f;
            if (TryAroundPlayer(playerPos, closerDistance, playerForwardAngle, config, out result))
            {
                return result;
            }

            // Tries heights 1.5, 2.0, 2.5 and 3.0 directly above the player.
            for (var heightOffset = MinAboveHeight; heightOffset <= MaxAboveHeight; heightOffset += AboveHeightStep)
            {
                var testPosition = playerPos + Vector3.up * heightOffset;
                if (IsClear(testPosition, config))
                {
                    Debug.Log($"[ClaraStuckTeleporter] Teleporting above player at height {heightOffset:F1}m");
                    return new TeleportResult
                    {
                        Teleported = true,
                        Position = testPosition,
                        AnchorDirection = Vector3.up
                    };
                }
            }

            Debug.LogWarning("[ClaraStuckTeleporter] No clear position found! Teleporting to player position.");
            // Even when nothing is clear, the result still reports a teleport, to the player's
            // position, facing the player's forward.
            return new TeleportResult
            {
                Teleported = true,
                Position = playerPos,
                AnchorDirection = forwardDir
            };
        }

        private static bool TryAroundPlayer(
            Vector3 playerPos,
            float distance,
            float startAngle,
            ClaraAvatarConfig config,
            out TeleportResult result)
        {
            var angleStep = 360f / TeleportAngleSamples;

            for (var i = 0; i < TeleportAngleSamples; i++)
            {
                var angle = (startAngle + i * angleStep) * Mathf.Deg2Rad;
                var offset = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                var testPosition = playerPos + offset * distance;
                // Candidates keep the player's height, and AnchorDirection is the unit offset from
                // the player to the chosen point.
                testPosition.y = playerPos.y;

                if (IsClear(testPosition, config))
                {
                    Debug.Log($"[ClaraStuckTeleporter] Teleported to clear position at angle {startAngle + i * angleStep:F0}°");
                    result = new TeleportResult
                    {
                        Teleported = true,
                        Position = testPosition,
                        AnchorDirection = offset
                    };
                    return true;
                }
            }

            result = default;
            return false;
        }

        private static bool IsClear(Vector3 position, ClaraAvatarConfig config)
        {
            var colliders = Physics.OverlapSphere(
                position,
                TeleportSearchRadius,
                config.CollisionLayers,
                QueryTriggerInteraction.Ignore);
            // The point is clear only if a 0.35 sphere touches no non-trigger collider on the
            // configured layers.
            return colliders.Length == 0;
        }
    }
}
