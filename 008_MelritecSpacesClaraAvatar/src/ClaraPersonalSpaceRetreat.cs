/*
 * Decides, on each call, whether Clara is inside one or more players' personal-space radius and
 * where she should retreat, returning both in a Result. Only horizontal distance counts, while the
 * height difference is carried into the target so Clara keeps her vertical offset from the player.
 * Both evaluation methods share two fields: whether Clara was in a bump zone on the previous call,
 * so a bump fires only on entry, and the time of the last bump for the cooldown. Initialize seeds
 * both fields, so a player already inside BumpRadius does not cause a bump right away.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Detects invasion of the player's personal-space sphere (or any of
    /// several) and computes the push-back target. Also tracks the bump-
    /// gesture trigger (entering BumpRadius without leaving the outer
    /// PersonalSpaceRadius first) and rate-limits it with a cooldown.
    /// Callers own the retreat state machine; this class only evaluates
    /// whether retreat is needed and where to go.
    /// </summary>
    internal sealed class ClaraPersonalSpaceRetreat
    {
        /// <summary>
        /// A default Result means no retreat and no bump; each group of fields is filled only when
        /// its condition holds. BumpDirection is 0, 1 or 2 when BumpTriggered is set.
        /// </summary>
        public struct Result
        {
            public bool IsRetreating;
            public Vector3 Target;
            public Vector3 AnchorDirection;
            public bool BumpTriggered;
            public int BumpDirection;
        }

        /// <summary>
        /// Retreat targets are placed this far beyond PersonalSpaceRadius. The IsPosition checks
        /// widen the radius by the same margin and use a strict &lt;, so a target exactly on that
        /// boundary does not count as inside.
        /// </summary>
        private const float RetreatBuffer = 0.3f;
        private const float MultiPlayerCheckBuffer = 0.3f;
        /// <summary>
        /// Minimum seconds between bumps, compared against Time.time.
        /// </summary>
        private const float BumpCooldown = 1.5f;

        private bool wasInBumpZone;
        private float lastBumpTime;

        /// <summary>
        /// Reset per-player state on target change. Does not trigger anything.
        /// </summary>
        public void Initialize(float distanceToPlayer, ClaraAvatarConfig config)
        {
            this.wasInBumpZone = config != null && distanceToPlayer < config.BumpRadius;
            // Stamping the current time means no bump can fire for BumpCooldown seconds after
            // Initialize.
            this.lastBumpTime = Time.time;
        }

        /// <summary>
        /// Single-player evaluation.
        /// </summary>
        public Result EvaluateSinglePlayer(Vector3 claraPos, Vector3 playerPos, ClaraAvatarConfig config)
        {
            var toClara = claraPos - playerPos;
            // The height difference is saved before flattening so the target can restore Clara's
            // height relative to the player.
            var yDiff = toClara.y;
            toClara.y = 0f;
            var distance = toClara.magnitude;

            var inPersonalSpace = distance < config.PersonalSpaceRadius;
            var inBumpZone = distance < config.BumpRadius;

            var result = new Result();

            // A bump needs a transition into the zone and an expired cooldown. Because &&
            // short-circuits, the cooldown is consumed only on a real entry.
            if (inBumpZone && !this.wasInBumpZone && this.TryConsumeBumpCooldown())
            {
                result.BumpTriggered = true;
                result.BumpDirection = PickBumpDirection();
            }

            // This is updated whether or not the bump fired. Staying inside while on cooldown
            // never fires later; Clara must leave the zone and re-enter.
            this.wasInBumpZone = inBumpZone;

            if (!inPersonalSpace)
            {
                return result;
            }

            // Within 0.01 of the player horizontally there is no usable away direction, so a
            // random horizontal one is chosen.
            var pushDir = distance > 0.01f ? toClara.normalized : RandomHorizontalDirection();
            var retreatDist = config.PersonalSpaceRadius + RetreatBuffer;

            // The target is measured from the player. Example: with radius 1 and Clara 0.4 away,
            // the target lies 1.3 from the player on the same line.
            var target = playerPos + pushDir * retreatDist;
            target.y = playerPos.y + yDiff;

            if (config.DebugMode)
            {
                Debug.Log($"[ClaraPersonalSpaceRetreat] Personal space invaded! Distance: {distance:F2}, retreating to {retreatDist:F2}");
            }

            result.IsRetreating = true;
            result.Target = target;
            result.AnchorDirection = pushDir;
            return result;
        }

        /// <summary>
        /// Multi-player evaluation: picks the nearest invader and optionally
        /// scores the retreat position against all player personal spaces.
        /// </summary>
        public Result EvaluateMultiPlayer(
            Vector3 claraPos,
            IReadOnlyList<Transform> playerTargets,
            ClaraAvatarConfig config,
            bool isStationaryMode,
            Vector3 homePosition)
        {
            var nearestDistance = float.MaxValue;
            var nearestPlayerPos = Vector3.zero;
            var hasInvader = false;
            var invaderCount = 0;
            var inAnyBumpZone = false;

            for (var i = 0; i < playerTargets.Count; i++)
            {
                var target = playerTargets[i];
                if (target == null)
                {
                    continue;
                }

                Vector3 playerPos;
                // A transform whose position access throws MissingReferenceException is skipped
                // like a null entry.
                try
                {
                    playerPos = target.position;
                }
                catch (MissingReferenceException)
                {
                    continue;
                }

                var toClara = claraPos - playerPos;
                toClara.y = 0f;
                var distance = toClara.magnitude;

                // The bump check accepts any player, while the retreat follows only the nearest
                // invader; invaderCount counts every player inside the radius.
                if (distance < config.BumpRadius)
                {
                    inAnyBumpZone = true;
                }

                if (distance < config.PersonalSpaceRadius)
                {
                    invaderCount++;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestPlayerPos = playerPos;
                        hasInvader = true;
                    }
                }
            }

            var result = new Result();

            if (inAnyBumpZone && !this.wasInBumpZone && this.TryConsumeBumpCooldown())
            {
                result.BumpTriggered = true;
                result.BumpDirection = PickBumpDirection();
            }

            this.wasInBumpZone = inAnyBumpZone;

            if (!hasInvader)
            {
                return result;
            }

            // yDiff is taken against the nearest invader, so the target keeps Clara's height
            // offset from that player.
            var yDiff = claraPos.y - nearestPlayerPos.y;
            var retreatDist = config.PersonalSpaceRadius + RetreatBuffer;

            Vector3 pushDir;
            // With two or more invaders in stationary mode, Clara heads toward home instead of
            // away from one player. If she is within 0.01 of home, world forward is used.
            if (invaderCount > 1 && isStationaryMode)
            {
                var homeDelta = homePosition - claraPos;
                homeDelta.y = 0f;
                pushDir = homeDelta.magnitude > 0.01f ? homeDelta.normalized : Vector3.forward;
            }
            else
            {
                var direction = claraPos - nearestPlayerPos;
                direction.y = 0f;
                pushDir = direction.magnitude > 0.01f ? direction.normalized : RandomHorizontalDirection();
            }

            // Unlike the single-player case, the target is measured from Clara's own position.
            // With radius 1 she moves 1.3 along pushDir from where she stands.
            var retreatTarget = claraPos + pushDir * retreatDist;
            retreatTarget.y = nearestPlayerPos.y + yDiff;

            // If the proposed target lands in any player's buffered personal space, no retreat is
            // reported, but any bump information is still returned.
            if (IsPositionInAnyPlayerPersonalSpace(retreatTarget, playerTargets, config))
            {
                return result;
            }

            if (config.DebugMode)
            {
                Debug.Log($"[ClaraPersonalSpaceRetreat] Multi-player personal space invaded! Nearest: {nearestDistance:F2}, invaders: {invaderCount}");
            }

            result.IsRetreating = true;
            result.Target = retreatTarget;
            result.AnchorDirection = pushDir;

            return result;
        }

        /// <summary>
        /// Tests horizontal distance against every usable player with radius PersonalSpaceRadius +
        /// RetreatBuffer. A null list, an empty list or only destroyed entries yield false.
        /// </summary>
        public static bool IsPositionInAnyPlayerPersonalSpace(
            Vector3 position,
            IReadOnlyList<Transform> playerTargets,
            ClaraAvatarConfig config)
        {
            var bufferedRadius = config.PersonalSpaceRadius + RetreatBuffer;

            if (playerTargets != null)
            {
                for (var i = 0; i < playerTargets.Count; i++)
                {
                    var target = playerTargets[i];
                    if (target == null)
                    {
                        continue;
                    }

                    try
                    {
                        var delta = position - target.position;
                        delta.y = 0f;
                        if (delta.magnitude < bufferedRadius)
                        {
                            return true;
                        }
                    }
                    catch (MissingReferenceException)
                    {
                    }
                }
            }

            return false;
        }

        public static bool IsPositionInPersonalSpace(
            Vector3 position,
            Transform player,
            ClaraAvatarConfig config)
        {
            // A null player gives false before the buffered check runs.
            if (player == null)
            {
                return false;
            }

            var bufferedRadius = config.PersonalSpaceRadius + RetreatBuffer;
            var delta = position - player.position;
            delta.y = 0f;
            return delta.magnitude < bufferedRadius;
        }

        /// <summary>
        /// Returns true and stamps the time only when at least BumpCooldown seconds have passed; a
        /// false result leaves the timestamp unchanged.
        /// </summary>
        private bool TryConsumeBumpCooldown()
        {
            if (Time.time - this.lastBumpTime < BumpCooldown)
            {
                return false;
            }

            this.lastBumpTime = Time.time;
            return true;
        }

        private static int PickBumpDirection()
        {
            return UnityEngine.Random.Range(0, 3);
        }

        private static Vector3 RandomHorizontalDirection()
        {
            // A uniform random yaw gives a unit vector in the horizontal plane.
            var angle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }
    }
}
