/*
 * Provides stateless helpers that adjust Clara's movement target each call. AdjustPathAroundPlayer
 * shifts the target sideways when the player stands near the straight line to it. AvoidObstacles
 * sphere-casts toward the target and updates a slowdown factor that the caller owns and passes by
 * ref. When an obstacle is closer than the avoidance distance, AvoidObstacles replaces the target
 * with a step toward a clear direction found by FindAlternativePath. Every cast uses the same
 * sphere radius and the config's collision layers, and ignores trigger colliders.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Obstacle detection, slowdown computation, and alternative-path finding
    /// for Clara's horizontal navigation. Also includes the player-pathing
    /// redirect that keeps Clara off the target vector when the player is
    /// between her and the destination.
    /// </summary>
    internal static class ClaraObstacleAvoidance
    {
        /// <summary>
        /// Radius of every sphere cast here, so each cast tests the volume Clara would sweep rather
        /// than a thin ray.
        /// </summary>
        private const float ClaraColliderRadius = 0.3f;
        /// <summary>
        /// Multiplied by Time.deltaTime to form the Lerp factor on a clear path; at 60 fps each
        /// frame closes about 8% of the remaining gap back to 1.
        /// </summary>
        private const float SlowdownRecoveryRate = 5f;
        private const float ProjectionEpsilon = 0.001f;
        private const float PathLookaheadEpsilon = 0.1f;
        private const float AvoidancePadding = 0.2f;
        /// <summary>
        /// Scales PersonalSpaceRadius into the distance the path must keep from the player; a
        /// radius of 1 means the path must stay 1.5 away.
        /// </summary>
        private const float PlayerAvoidanceMargin = 1.5f;

        public static Vector3 AdjustPathAroundPlayer(
            Vector3 currentPos,
            Vector3 targetPosition,
            Vector3 playerPos,
            ClaraAvatarConfig config)
        {
            // Player and target are flattened to Clara's height so the distances and projection
            // below are purely horizontal.
            var playerPosFlat = new Vector3(playerPos.x, currentPos.y, playerPos.z);
            var targetFlat = new Vector3(targetPosition.x, currentPos.y, targetPosition.z);

            var toPlayer = playerPosFlat - currentPos;
            var distToTarget = (targetFlat - currentPos).magnitude;

            // Within 0.1 of the target there is no meaningful path direction to test, so the
            // target is kept.
            if (distToTarget < PathLookaheadEpsilon)
            {
                return targetPosition;
            }

            var pathDir = (targetFlat - currentPos).normalized;
            var projection = Vector3.Dot(toPlayer, pathDir);

            // A player behind Clara (projection ≤ 0) or past the target along the path does not
            // block it. Example: with the target 5 away and the player 6 ahead along the path, the
            // projection is 6 and nothing changes.
            if (projection <= 0f || projection >= distToTarget)
            {
                return targetPosition;
            }

            var closestPointOnPath = currentPos + pathDir * projection;
            // This is the perpendicular distance from the player to the path line, measured at the
            // closest point between Clara and the target.
            var distFromPathToPlayer = (playerPosFlat - closestPointOnPath).magnitude;
            var avoidanceRadius = config.PersonalSpaceRadius * PlayerAvoidanceMargin;

            if (distFromPathToPlayer >= avoidanceRadius)
            {
                return targetPosition;
            }

            // Crossing up with pathDir gives the horizontal perpendicular. side picks the
            // perpendicular pointing away from the player. If the player lies exactly on the path,
            // toPlayerPerp normalizes to zero, the dot is 0, and side becomes 1.
            var perpDir = Vector3.Cross(Vector3.up, pathDir).normalized;
            var toPlayerPerp = (playerPosFlat - closestPointOnPath).normalized;
            var side = Vector3.Dot(perpDir, toPlayerPerp) > 0f ? -1f : 1f;

            // The offset just clears the avoidance circle plus padding. Example: a radius of 1.5
            // with the player 0.5 off the path gives 1.5 - 0.5 + 0.2 = 1.2 sideways.
            var avoidOffset = perpDir * side * (avoidanceRadius - distFromPathToPlayer + AvoidancePadding);

            if (config.DebugMode)
            {
                Debug.Log($"[ClaraObstacleAvoidance] Pathing around player, offset: {avoidOffset.magnitude:F2}");
            }

            // The offset is horizontal and added to the original target, so the target keeps its
            // own y.
            return targetPosition + avoidOffset;
        }

        public static Vector3 AvoidObstacles(
            Vector3 currentPos,
            Vector3 targetPosition,
            ClaraAvatarConfig config,
            Transform playerTarget,
            ref float obstacleSlowdown)
        {
            var moveDirection = targetPosition - currentPos;
            var distanceToTarget = moveDirection.magnitude;

            // Closer than 0.01 there is nothing to cast toward, so full speed is restored.
            if (distanceToTarget < 0.01f)
            {
                obstacleSlowdown = 1f;
                return targetPosition;
            }

            var direction = moveDirection.normalized;
            // The cast goes no further than the target or the detection range, whichever is
            // shorter.
            var castDistance = Mathf.Min(distanceToTarget, config.CollisionDetectionRange);

            if (!Physics.SphereCast(
                    currentPos,
                    ClaraColliderRadius,
                    direction,
                    out var hit,
                    castDistance,
                    config.CollisionLayers,
                    QueryTriggerInteraction.Ignore))
            {
                // With no hit, the slowdown eases back toward 1 instead of jumping, so speed
                // recovers gradually.
                obstacleSlowdown = Mathf.Lerp(obstacleSlowdown, 1f, Time.deltaTime * SlowdownRecoveryRate);
                return targetPosition;
            }

            // A hit on the player, or on any child transform of the player, is not treated as an
            // obstacle, and full speed is kept.
            if (playerTarget != null && (hit.transform == playerTarget || hit.transform.IsChildOf(playerTarget)))
            {
                obstacleSlowdown = 1f;
                return targetPosition;
            }

            var distanceToObstacle = hit.distance;
            // Unlike the recovery path, the slowdown is set directly, so it drops at once when a
            // hit appears.
            obstacleSlowdown = ComputeSlowdown(distanceToObstacle, config);

            // Inside the avoidance distance ComputeSlowdown has already returned 0. Clara takes a
            // sidestep toward a clear candidate or, if none is clear, holds her current position.
            if (distanceToObstacle < config.ObstacleAvoidanceDistance)
            {
                var alternative = FindAlternativePath(currentPos, direction, config);
                if (alternative != Vector3.zero)
                {
                    return alternative;
                }

                return currentPos;
            }

            if (config.DebugMode && obstacleSlowdown < 0.9f)
            {
                Debug.Log($"[ClaraObstacleAvoidance] Obstacle: {hit.collider.name}, slowdown: {obstacleSlowdown:F2}");
            }

            return targetPosition;
        }

        /// <summary>
        /// Tries eight directions in a fixed order: sideways, up, forward diagonals, raised
        /// sideways, then straight back. It returns a point one ObstacleAvoidanceDistance along the
        /// first direction whose full detection-range cast is clear, or Vector3.zero when none is
        /// clear.
        /// </summary>
        public static Vector3 FindAlternativePath(
            Vector3 currentPos,
            Vector3 blockedDirection,
            ClaraAvatarConfig config)
        {
            var castDistance = config.CollisionDetectionRange;
            var step = config.ObstacleAvoidanceDistance;

            var right = Vector3.Cross(Vector3.up, blockedDirection).normalized;
            var left = -right;

            var candidates = new[]
            {
                right,
                left,
                Vector3.up,
                (blockedDirection + right).normalized,
                (blockedDirection + left).normalized,
                (right + Vector3.up).normalized,
                (left + Vector3.up).normalized,
                -blockedDirection
            };

            for (var i = 0; i < candidates.Length; i++)
            {
                if (IsClearInDirection(currentPos, candidates[i], castDistance, config))
                {
                    // The step length is ObstacleAvoidanceDistance, not the cast length, so the
                    // point stays inside the checked corridor whenever that distance does not
                    // exceed CollisionDetectionRange.
                    return currentPos + candidates[i] * step;
                }
            }

            return Vector3.zero;
        }

        private static bool IsClearInDirection(
            Vector3 origin,
            Vector3 direction,
            float distance,
            ClaraAvatarConfig config)
        {
            return !Physics.SphereCast(
                origin,
                ClaraColliderRadius,
                direction,
                out _,
                distance,
                config.CollisionLayers,
                QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Maps obstacle distance linearly onto 0..1 between ObstacleAvoidanceDistance and
        /// CollisionDetectionRange. Example: avoidance 1 and range 3 with a hit at 2 give (2 - 1) /
        /// 2 = 0.5.
        /// </summary>
        private static float ComputeSlowdown(float distanceToObstacle, ClaraAvatarConfig config)
        {
            if (distanceToObstacle < config.ObstacleAvoidanceDistance)
            {
                return 0f;
            }

            var range = config.CollisionDetectionRange - config.ObstacleAvoidanceDistance;
            // A range of zero or less would divide by zero or invert the scale, so it yields a
            // full stop.
            if (range <= 0f)
            {
                return 0f;
            }

            var t = (distanceToObstacle - config.ObstacleAvoidanceDistance) / range;
            return Mathf.Clamp01(t);
        }
    }
}
