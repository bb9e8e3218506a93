/*
 * A positioner is built once with an optional config and override values, then queried through
 * FindClearPosition. The search returns the first candidate whose sphere of checkRadius touches no
 * non-trigger collider on the chosen layers. If every candidate is blocked, it returns null.
 * Without a config, the distance falls back to 2 and the mask to every layer except layer 2.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Finds a clear follow position around a player location using three strategies:
    /// (1) 12 horizontal angles at the follow distance, (2) 12 angles at a closer
    /// distance, (3) in front of the player at half the distance and increasing heights.
    /// Each candidate is validated via Physics.OverlapSphere against the configured collision layers.
    /// </summary>
    internal sealed class ClaraSpawnPositioner
    {
        private const int AngleSamples = 12;
        private const float CloserDistanceFactor = 0.6f;
        private const float MinFallbackHeight = 0.5f;
        private const float MaxFallbackHeight = 2.0f;
        private const float FallbackHeightStep = 0.5f;
        private const float DefaultDistanceFallback = 2.0f;
        /// <summary>
        /// Bitmask with only bit 2 cleared, used when no config is given.
        /// </summary>
        private static readonly LayerMask DefaultCollisionMaskFallback = ~(1 << 2);

        private readonly ClaraAvatarConfig config;
        private readonly float overrideDistance;
        private readonly float heightOffset;
        private readonly float checkRadius;

        public ClaraSpawnPositioner(
            ClaraAvatarConfig config,
            float overrideDistance,
            float heightOffset,
            float checkRadius)
        {
            this.config = config;
            this.overrideDistance = overrideDistance;
            this.heightOffset = heightOffset;
            this.checkRadius = checkRadius;
        }

        public Vector3? FindClearPosition(Vector3 playerPos, Vector3 playerForward)
        {
            // A positive overrideDistance takes precedence; otherwise config.FollowDistance is
            // used, or 2 when there is no config.
            var distance = this.overrideDistance > 0f
                ? this.overrideDistance
                : (this.config != null ? this.config.FollowDistance : DefaultDistanceFallback);

            var layers = this.config != null ? this.config.CollisionLayers : DefaultCollisionMaskFallback;

            var forwardDir = playerForward;
            forwardDir.y = 0f;
            // A zero or near-vertical player forward has no horizontal direction, so world forward
            // is used.
            if (forwardDir.sqrMagnitude < 0.001f)
            {
                forwardDir = Vector3.forward;
            }
            else
            {
                forwardDir.Normalize();
            }

            // Atan2(x, z) gives yaw measured from +Z toward +X. This matches the Sin/Cos order in
            // TryAroundPlayer, so sample 0 lies straight in front of the player.
            var playerForwardAngle = Mathf.Atan2(forwardDir.x, forwardDir.z) * Mathf.Rad2Deg;

            var position = TryAroundPlayer(playerPos, distance, playerForwardAngle, layers);
            if (position.HasValue)
            {
                return position;
            }

            // The second ring uses 60% of the distance, for example 2 becomes 1.2.
            position = TryAroundPlayer(playerPos, distance * CloserDistanceFactor, playerForwardAngle, layers);
            if (position.HasValue)
            {
                return position;
            }

            return TryAbovePlayer(playerPos, forwardDir, distance, layers);
        }

        private Vector3? TryAroundPlayer(
            Vector3 playerPos,
            float distance,
            float startAngle,
            LayerMask layers)
        {
            // Twelve samples give 30 degree steps of increasing yaw, starting at the player's
            // front.
            var angleStep = 360f / AngleSamples;

            for (var i = 0; i < AngleSamples; i++)
            {
                var angle = (startAngle + i * angleStep) * Mathf.Deg2Rad;
                var offset = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                var testPosition = playerPos + offset * distance;
                // The height is replaced with the player's height plus heightOffset, not taken
                // from the ring point.
                testPosition.y = playerPos.y + this.heightOffset;

                if (IsClear(testPosition, layers))
                {
                    return testPosition;
                }
            }

            return null;
        }

        private Vector3? TryAbovePlayer(
            Vector3 playerPos,
            Vector3 forward,
            float distance,
            LayerMask layers)
        {
            // Tries heights 0.5, 1.0, 1.5 and 2.0 above the base height, all at one spot half the
            // distance in front. The local variable shadows the field, and both are added.
            for (var heightOffset = MinFallbackHeight; heightOffset <= MaxFallbackHeight; heightOffset += FallbackHeightStep)
            {
                var testPosition = playerPos + forward * (distance * 0.5f);
                testPosition.y = playerPos.y + this.heightOffset + heightOffset;

                if (IsClear(testPosition, layers))
                {
                    return testPosition;
                }
            }

            return null;
        }

        private bool IsClear(Vector3 position, LayerMask layers)
        {
            var colliders = Physics.OverlapSphere(
                position,
                this.checkRadius,
                layers,
                QueryTriggerInteraction.Ignore);
            // Clear means the overlap found no collider at all.
            return colliders.Length == 0;
        }
    }
}
