using System;
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.SDK;

namespace Melritec.Spaces.Clara.Avatar
{
    [RequireComponent(typeof(ClaraHoverMotion))]
    public class ClaraFollowBehavior : MonoBehaviour
    {
        /// <summary>
        /// Current velocity of the agent in world space.
        /// </summary>
        public Vector3 Velocity => currentVelocity;

        /// <summary>
        /// Current speed of the agent (magnitude of velocity).
        /// </summary>
        public float Speed => currentVelocity.magnitude;

        /// <summary>
        /// Raised whenever a bump is detected while retreating.
        /// Receives the coarse bump direction (see
        /// <see cref="ClaraPersonalSpaceRetreat.Result.BumpDirection"/>).
        /// The consumer should invoke <see cref="PlayBumpEffects"/> to trigger
        /// the animation and audio associated with the bump.
        /// </summary>
        public event Action<int> OnBumpTriggered;

        public Transform Target => playerTracker.SingleTarget;
        /// <summary>
        /// The position of the transform this component moves.
        /// When no move target is set, falls back to this component's own transform.
        /// </summary>
        public Vector3 WorldPosition => moveTransform != null ? moveTransform.position : transform.position;

        /// <summary>
        /// Whether the player is currently being looked at.
        /// </summary>
        public bool IsInView => isInView;

        /// <summary>
        /// Whether stationary mode is active.
        /// </summary>
        public bool IsStationaryMode => isStationaryMode;

        /// <summary>
        /// While true, Clara holds her current position and does not follow,
        /// retreat, react to bumps, or run obstacle avoidance.
        /// </summary>
        public bool IsPinned
        {
            get => isPinned;
            set
            {
                // Ignores redundant sets so the log fires only on real changes.
                if (isPinned == value) return;
                isPinned = value;
                Log($"Pinned: {isPinned}");
            }
        }

        /// <summary>
        /// Overrides which transform the follow behavior moves. When set,
        /// the behavior drives this transform instead of its own, and reads
        /// position/rotation from it rather than from its own. Pass null to
        /// revert to moving its own transform.
        /// </summary>
        public void SetMoveTarget(Transform target)
        {
            moveTransform = target;
        }
        #region Public Interface

        /// <summary>
        /// Set the configuration for this follow behavior.
        /// </summary>
        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
            this.config = avatarConfig;
        }

        /// <summary>
        /// Set the single player target Clara avoids bumping into.
        /// </summary>
        public void SetPlayerTarget(Transform target)
        {
            playerTracker.SetSingle(target);
        }

        /// <summary>
        /// Replace the set of player targets Clara avoids bumping into.
        /// </summary>
        public void SetPlayerTargets(List<Transform> targets)
        {
            playerTracker.SetMultiple(targets);
            // A null list is passed to the tracker but not logged.
            if (targets != null)
            {
                Log($"SetPlayerTargets: {targets.Count} player(s)");
            }
        }

        /// <summary>
        /// Like <see cref="SetPlayerTargets"/> but blends to the new list
        /// instead of snapping to it the instant a player joins or leaves.
        /// </summary>
        public void SmoothPlayerListChange(List<Transform> newTargets)
        {
            playerTracker.SmoothChange(newTargets);
            Log($"SmoothPlayerListChange: blending to {(newTargets != null ? newTargets.Count : 0)} player(s)");
        }

        /// <summary>
        /// Clear any multi-target list and revert to the single target set via
        /// <see cref="SetPlayerTarget"/>.
        /// </summary>
        public void ClearPlayerTargets()
        {
            playerTracker.Clear();
            Log("ClearPlayerTargets: reverted to single target");
        }

        /// <summary>
        /// Reset the anchor to current position (used after grab release).
        /// </summary>
        public void ResetAnchorToCurrent()
        {
            anchorPosition = MovementPosition;
            currentVelocity = Vector3.zero;
            stuckTeleporter.Reset(MovementPosition);
            obstacleSlowdown = 1f;

            if (HasPlayerTarget)
            {
                Vector3 offset = MovementPosition - PlayerPosition;
                offset.y = 0;
                // Keeps the previous direction when Clara is on top of the player, avoiding a zero
                // direction.
                if (offset.sqrMagnitude > 0.001f)
                {
                    anchorDirection = offset.normalized;
                }
                // The retreat evaluator is re-seeded with the current horizontal distance so it
                // does not react to the jump.
                personalSpaceRetreat.Initialize(offset.magnitude, config);
            }

            Log($"Anchor reset to {anchorPosition}");
        }

        /// <summary>
        /// Pause movement while being grabbed.
        /// </summary>
        public void PauseForGrab()
        {
            isGrabPaused = true;
            // A zero timer is the "held" state in HandleGrabPause. Only a positive delay from
            // ResumeAfterGrab counts down and unpauses.
            grabResumeTimer = 0f; // Stay paused until ResumeAfterGrab is called
            currentVelocity = Vector3.zero;
        }

        /// <summary>
        /// Resume movement after grab with delay.
        /// </summary>
        public void ResumeAfterGrab(float delay)
        {
            grabResumeTimer = delay;
            if (delay <= 0f && isGrabPaused)
            {
                isGrabPaused = false;
                ResetAnchorToCurrent();
            }
        }

        /// <summary>
        /// Enable stationary mode - Clara stays in a fixed spot and slides
        /// to stay in front of whoever is engaging her (active speaker if
        /// already attending one, otherwise the nearest player).
        /// The leash radius is the maximum sideways offset from the home position.
        /// </summary>
        public void SetStationaryMode(Vector3 homePosition, Quaternion homeRotation, float leashRadius = 1f)
        {
            Log($"SetStationaryMode called: home={homePosition}, leash={leashRadius}");

            isStationaryMode = true;
            stationaryHomePosition = homePosition;
            stationaryHomeRotation = homeRotation;
            stationaryLeashRadius = leashRadius;

            // Snap straight to the home position so Clara appears there
            // immediately rather than following at the SmoothDamp rate.
            anchorPosition = homePosition;
            // Writes straight to the transform, bypassing MoveToTarget, so no leash clamp or
            // personal-space projection is applied on this frame.
            MovementPosition = homePosition;
            MovementRotation = homeRotation;

            // Marks startup done so LateUpdate does not overwrite the snapped anchor with
            // InitializePosition.
            initialized = true;
            startupDelayComplete = true;

            if (HasPlayerTarget)
            {
                Vector3 offset = MovementPosition - PlayerPosition;
                offset.y = 0;
                personalSpaceRetreat.Initialize(offset.magnitude, config);
            }

            Log($"Stationary mode enabled. Home: {homePosition}, Leash radius: {leashRadius}m");
        }

        /// <summary>
        /// Disable stationary mode and return to normal following.
        /// </summary>
        public void DisableStationaryMode()
        {
            isStationaryMode = false;
            Log("Stationary mode disabled");
        }

        /// <summary>
        /// Continuously reposition Clara to stand <paramref name="beyondOffset"/> metres past
        /// <paramref name="target"/> along the player→target direction.
        /// </summary>
        public void SetPointingReposition(Transform target, float beyondOffset)
        {
            pointingRepositionTarget = target;
            pointingBeyondOffset = beyondOffset;
        }

        /// <summary>
        /// Clear the pointing reposition target and resume normal anchor-based following.
        /// </summary>
        public void ClearPointingReposition()
        {
            pointingRepositionTarget = null;
        }

        /// <summary>
        /// Play the bump sound at this avatar's position and the bump animation.
        /// Call this from an <see cref="OnBumpTriggered"/> handler; when no
        /// handler is subscribed it is called automatically.
        /// </summary>
        public void PlayBumpEffects(int direction)
        {
            // Play bump sound
            if (bumpSound != null)
            {
                AudioSource.PlayClipAtPoint(bumpSound, transform.position, bumpVolume);
            }

            // Play animation
            animationController?.PlayHitAnimation(direction);
        }
        #endregion

        #region Private Fields

        [SerializeField]
        private float bumpVolume = 1f;

        [Header("Bump Audio")]
        [SerializeField] private AudioClip bumpSound;

        [Header("Startup")]
        [Tooltip("Delay in seconds before Clara starts following after scene load")]
        [SerializeField] private float startupDelay = 1.5f;

        private readonly ClaraFollowPlayerTracker playerTracker = new ClaraFollowPlayerTracker();
        private readonly ClaraPersonalSpaceRetreat personalSpaceRetreat = new ClaraPersonalSpaceRetreat();
        private readonly ClaraStuckTeleporter stuckTeleporter = new ClaraStuckTeleporter();
        private ClaraAvatarConfig config;
        private float enableTime;
        private bool startupDelayComplete;

        // Components
        private ClaraHoverMotion hoverMotion;
        private ClaraAttentionController attentionController;
        private ClaraAnimationController animationController;
        private ClaraAvatar claraAvatar;

        // Position state
        private Vector3 currentVelocity;
        private Vector3 anchorPosition;
        private Vector3 anchorDirection; // Direction from player to anchor
        private bool initialized;

        // View tracking
        private float timeOutOfView;
        private bool isInView;

        // Hover offset variation
        private float noiseOffsetX;
        private float noiseOffsetZ;
        private float offsetVariationTimer;
        private float obstacleSlowdown = 1f;

        // Grab pause state
        private bool isGrabPaused;
        private float grabResumeTimer;

        // Pinned state — see IsPinned public property.
        private bool isPinned;

        // Stationary mode state
        private bool isStationaryMode;
        private Vector3 stationaryHomePosition;
        private Quaternion stationaryHomeRotation;
        private float stationaryLeashRadius = 1.0f;

        // When non-null, the component moves and reads position/rotation
        // from this transform instead of its own — see SetMoveTarget.
        private Transform moveTransform;

        // Pointing-reposition state — see SetPointingReposition.
        private Transform pointingRepositionTarget;
        private float pointingBeyondOffset;

        // Throttled debug logging (avoid spamming every frame)
        private float debugLogTimer;
        private const int CircleSegmentsCoarse = 16;
        private const int CircleSegmentsMedium = 24;
        private const int CircleSegmentsFine = 32;
        #endregion

        #region Movement Target Accessors

        private Vector3 PlayerPosition => playerTracker.GetPosition();

        private Vector3 PlayerForward => playerTracker.GetForward();

        private bool HasPlayerTarget => playerTracker.HasTarget;

        private Vector3 MovementPosition
        {
            get => moveTransform != null ? moveTransform.position : transform.position;
            set
            {
                if (moveTransform != null)
                {
                    moveTransform.position = value;
                }
                else
                {
                    transform.position = value;
                }
            }
        }

        private Quaternion MovementRotation
        {
            get => moveTransform != null ? moveTransform.rotation : transform.rotation;
            set
            {
                if (moveTransform != null)
                {
                    moveTransform.rotation = value;
                }
                else
                {
                    transform.rotation = value;
                }
            }
        }
        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            hoverMotion = GetComponent<ClaraHoverMotion>();
            attentionController = GetComponent<ClaraAttentionController>();
            animationController = GetComponent<ClaraAnimationController>();
            claraAvatar = GetComponent<ClaraAvatar>();
        }

        private void OnEnable()
        {
            // Forces re-initialization and a fresh startup delay each time the component is
            // enabled.
            initialized = false;
            startupDelayComplete = false;
            enableTime = Time.time;
            currentVelocity = Vector3.zero;
            // Pinning does not survive a disable and re-enable. The grab pause and stationary mode
            // are not reset here.
            isPinned = false;
        }

        private void Start()
        {
            // Initialize noise offsets for varied movement patterns
            noiseOffsetX = UnityEngine.Random.Range(0f, 100f);
            noiseOffsetZ = UnityEngine.Random.Range(0f, 100f);
        }

        void LateUpdate()
        {
            debugLogTimer -= Time.deltaTime;

            // Order is significant. Grab pause is checked before the startup delay, so a grab
            // during startup still freezes movement. Config and target are checked before
            // initializing, because InitializePosition reads both.
            if (HandleGrabPause()) return;
            if (!HasFinishedStartupDelay()) return;

            if (!HasPlayerTarget)
            {
                LogThrottled("LateUpdate: no player target");
                return;
            }
            if (config == null)
            {
                LogThrottled("LateUpdate: config is null");
                return;
            }

            if (!initialized)
            {
                Log("LateUpdate: initializing position");
                // The first ready frame only captures the anchor and does not move, so Clara
                // starts from wherever she was placed.
                InitializePosition();
                initialized = true;
                return;
            }

            // Refreshed before both modes so the tracker's last-known position is current for this
            // frame.
            playerTracker.RefreshLastKnownPosition();

            if (isStationaryMode)
            {
                UpdateStationaryMode();
                return;
            }

            // Advance offset variation timer
            offsetVariationTimer += Time.deltaTime * 0.5f;

            // While pinned, Clara holds whatever position she was last at and
            // only applies the hover bob — no retreat, obstacle avoidance,
            // anchor updates, or stuck teleports.
            if (isPinned)
            {
                // Pinned holds the existing anchor. Only noise and hover are added, and the
                // retreat speed is never used.
                MoveToTarget(CalculateTargetPosition(), false);
                return;
            }

            // Pointing reposition overrides the normal anchor-based follow and
            // skips retreat/obstacle logic.
            if (HasPointingReposition)
            {
                UpdatePointingReposition(PlayerPosition.y + config.PreferredHeightOffset);
                return;
            }

            // Check personal space retreat first (higher priority than following)
            ClaraPersonalSpaceRetreat.Result retreatResult = EvaluateRetreatAndApplyBump();
            if (retreatResult.IsRetreating)
            {
                // During retreat the anchor follows the retreat target, so when retreat ends,
                // normal following resumes from the retreated spot.
                anchorPosition = retreatResult.Target;
                anchorDirection = retreatResult.AnchorDirection;
            }
            else
            {
                // Update anchor position based on movement/view logic
                UpdateAnchorIfNeeded();
            }

            // Calculate and apply target position
            Vector3 targetPosition;

            if (retreatResult.IsRetreating)
            {
                // During retreat, use direct target without hover noise for faster, cleaner movement
                targetPosition = retreatResult.Target;
                if (hoverMotion != null)
                {
                    // No Perlin noise is added here, only the vertical hover, so the retreat path
                    // stays direct.
                    targetPosition += hoverMotion.GetHoverOffset();
                }
            }
            else
            {
                targetPosition = CalculateTargetPosition();

                // Bend the target around the player's personal space so the
                // path does not pass through it.
                targetPosition = ClaraObstacleAvoidance.AdjustPathAroundPlayer(
                    MovementPosition, targetPosition, PlayerPosition, config);
            }

            // Check for obstacles and adjust position if needed (always check during retreat)
            targetPosition = ClaraObstacleAvoidance.AvoidObstacles(
                MovementPosition, targetPosition, config, playerTracker.SingleTarget, ref obstacleSlowdown);

            MoveToTarget(targetPosition, retreatResult.IsRetreating);

            // Stuck detection
            ApplyStuckTeleportIfNeeded(targetPosition);
        }

        # region Grab Delay Management

        /// <summary>
        /// Check if movement should be paused due to grab.
        /// </summary>
        /// <returns>True if paused.</returns>
        private bool HandleGrabPause()
        {
            if (!isGrabPaused) return false;

            // Still paused - count down the grab resume timer
            if (grabResumeTimer > 0f)
            {
                grabResumeTimer -= Time.deltaTime;
                if (grabResumeTimer <= 0f)
                {
                    isGrabPaused = false;
                    // Takes the released spot as the new anchor so Clara does not glide back to
                    // where she was grabbed from.
                    ResetAnchorToCurrent();
                }
            }

            return true;
        }

        /// <summary>
        /// Tick the startup delay timer. Returns false while the delay is still
        /// running; once it elapses it flips the flag and returns true so callers
        /// can proceed on the same frame.
        /// </summary>
        private bool HasFinishedStartupDelay()
        {
            if (startupDelayComplete) return true;
            // Measured from OnEnable, so disabling and re-enabling restarts the delay.
            if (Time.time - enableTime < startupDelay) return false;

            startupDelayComplete = true;
            return true;
        }

        # endregion

        #endregion

        #region Position Calculation

        private void InitializePosition()
        {
            // Use player's actual position as starting point
            Vector3 currentPlayerPos = PlayerPosition;
            playerTracker.RefreshLastKnownPosition();

            // Clara's current position becomes the initial anchor
            anchorPosition = MovementPosition;

            // Calculate direction from player to Clara for maintaining that offset
            Vector3 offset = MovementPosition - currentPlayerPos;
            offset.y = 0; // Keep height consistent

            // Avoids normalizing a near-zero offset when Clara starts on top of the player. In
            // that case the player's forward picks the direction.
            if (offset.sqrMagnitude > 0.001f)
            {
                anchorDirection = offset.normalized;
            }
            else
            {
                // Fallback: use player's forward direction
                Vector3 playerForward = PlayerForward;
                playerForward.y = 0;
                playerForward.Normalize();
                // A player looking straight up or down has no horizontal forward. Normalize leaves
                // a near-zero vector, so world forward is used.
                if (playerForward.sqrMagnitude < 0.001f)
                {
                    playerForward = Vector3.forward;
                }

                // Right side offset
                Vector3 rightSide = Vector3.Cross(Vector3.up, playerForward).normalized;
                // Default placement is in front of the player and slightly to the right (30% of
                // the right vector before normalizing, about 17° off center).
                anchorDirection = (playerForward + (rightSide * 0.3f)).normalized;
            }

            stuckTeleporter.Reset(MovementPosition);

            // Find the initial distance to player
            personalSpaceRetreat.Initialize(offset.magnitude, config);

            Log($"Initialized anchor at {anchorPosition}");
        }

        private void UpdateStationaryMode()
        {
            offsetVariationTimer += Time.deltaTime * 0.5f;

            // Pointing reposition also applies in stationary mode.
            if (HasPointingReposition)
            {
                UpdatePointingReposition(stationaryHomePosition.y);
                return;
            }

            // Check personal space retreat first
            ClaraPersonalSpaceRetreat.Result retreatResult = EvaluateRetreatAndApplyBump();

            Vector3 targetPosition;

            if (retreatResult.IsRetreating)
            {
                // During retreat, clamp target to leash radius
                Vector3 clampedRetreat = ClampToLeashRadius(retreatResult.Target);
                anchorPosition = clampedRetreat;
                anchorDirection = retreatResult.AnchorDirection;

                targetPosition = clampedRetreat;
                if (hoverMotion != null)
                {
                    targetPosition += hoverMotion.GetHoverOffset();
                }
            }
            else
            {
                // Calculate where we'd like to be based on who Clara is facing
                // right now: the active speaker if she's already attending
                // someone specific, otherwise the nearest player.
                targetPosition = CalculateStationaryFollowPosition();
            }

            // No obstacle slowdown in stationary mode.
            obstacleSlowdown = 1f;

            // Move towards target
            // Always use retreat speed if retreating, regardless of stationary mode
            MoveToTarget(targetPosition, retreatResult.IsRetreating);
        }

        /// <summary>
        /// In stationary mode, Clara's position along the home-anchored leash
        /// is driven by how far the engaged player is from home, projected
        /// along the home→engagement direction and clamped to the leash radius.
        ///
        /// If home itself, or the resulting ideal position, lies inside a
        /// player's personal space, the anchor is left unchanged.
        /// </summary>
        private Vector3 CalculateStationaryFollowPosition()
        {
            Vector3 displacement = GetStationaryEngagementPosition() - stationaryHomePosition;
            displacement.y = 0;

            float actualDistance = displacement.magnitude;

            // When home itself is inside someone's personal space, the anchor is left where it is
            // and only noise and hover are added. MoveToTarget still projects each frame's
            // position out of the bubble.
            if (IsHomeInsideAnyPersonalSpace())
            {
                return CalculateTargetPosition();
            }

            // Fraction of the way along the home -> engagement line, clamped to 0..1.
            float followFraction = Mathf.Clamp01(actualDistance / (stationaryLeashRadius * 2f));

            // Scale the leash radius by that fraction and project it along
            // the engagement direction.
            float sideLength = stationaryLeashRadius * followFraction;
            // A zero displacement (player exactly above home) normalizes to zero, so the ideal
            // position collapses onto home.
            Vector3 dirToSpeaker = displacement.normalized;

            Vector3 idealPosition = stationaryHomePosition + (dirToSpeaker * sideLength);
            idealPosition.y = stationaryHomePosition.y;

            // The ideal position is tested before clamping. It can never exceed the leash anyway,
            // because the fraction is at most 1.
            if (IsIdealInsideAnyPersonalSpace(idealPosition))
            {
                return CalculateTargetPosition();
            }

            // Otherwise, move the anchor to the ideal position, clamped to the leash radius.
            anchorPosition = ClampToLeashRadius(idealPosition);
            return CalculateTargetPosition();
        }

        /// <summary>
        /// The position Clara should be facing/leaning toward in stationary
        /// mode. If she's already attending a specific player (active
        /// speaker), treat that player as the point to be engaged;
        /// otherwise fall back to the nearest player.
        /// </summary>
        private Vector3 GetStationaryEngagementPosition()
        {
            if (attentionController != null)
            {
                Transform activeSpeaker = attentionController.ActiveSpeaker;
                if (activeSpeaker != null)
                {
                    return activeSpeaker.position;
                }
            }

            return PlayerPosition;
        }

        /// <summary>
        /// Whether the home position itself falls inside any player's
        /// personal space bubble.
        /// </summary>
        private bool IsHomeInsideAnyPersonalSpace()
        {
            if (playerTracker.MultiTargets != null)
            {
                return ClaraPersonalSpaceRetreat.IsPositionInAnyPlayerPersonalSpace(
                    stationaryHomePosition, playerTracker.MultiTargets, config);
            }

            return ClaraPersonalSpaceRetreat.IsPositionInPersonalSpace(
                stationaryHomePosition, playerTracker.SingleTarget, config);
        }

        /// <summary>
        /// Whether the ideal (un-clamped) leash position falls inside any
        /// player's personal space bubble.
        /// </summary>
        private bool IsIdealInsideAnyPersonalSpace(Vector3 idealPosition)
        {
            if (playerTracker.MultiTargets != null)
            {
                return ClaraPersonalSpaceRetreat.IsPositionInAnyPlayerPersonalSpace(
                    idealPosition, playerTracker.MultiTargets, config);
            }

            return ClaraPersonalSpaceRetreat.IsPositionInPersonalSpace(
                idealPosition, playerTracker.SingleTarget, config);
        }

        /// <summary>
        /// Pushes a position out of every player's horizontal personal-space
        /// circle so Clara never rests overlapping a player in stationary mode.
        /// </summary>
        private Vector3 ProjectOutOfPlayerPersonalSpace(Vector3 position)
        {
            float radius = config.PersonalSpaceRadius;

            if (playerTracker.MultiTargets != null)
            {
                for (int i = 0; i < playerTracker.MultiTargets.Count; i++)
                {
                    Transform target = playerTracker.MultiTargets[i];
                    if (target == null) continue;
                    // Destroyed Unity objects can pass the null check above and still throw when
                    // their transform is read. Skipping them keeps one departed player from
                    // stopping the others from being processed.
                    try
                    {
                        position = PushOutOfBubble(position, target.position, radius);
                    }
                    catch (MissingReferenceException)
                    {
                        // A target can be destroyed between frames even when
                        // not literally null, so touching its transform
                        // would throw rather than return null.
                    }
                }
            }
            else
            {
                if (playerTracker.SingleTarget != null)
                {
                    position = PushOutOfBubble(position, playerTracker.SingleTarget.position, radius);
                }
            }

            return position;
        }

        /// <summary>
        /// Pushes <paramref name="position"/> radially out of the horizontal
        /// personal-space circle centered at <paramref name="playerPos"/>,
        /// used by <see cref="ProjectOutOfPlayerPersonalSpace"/>. If the
        /// position happens to be exactly at the circle's center (zero
        /// horizontal distance — vertical-only offset), the push direction
        /// falls back to world +X relative to the player so the projected
        /// position still lands cleanly outside the circle.
        /// </summary>
        private static Vector3 PushOutOfBubble(Vector3 position, Vector3 playerPos, float radius)
        {
            Vector3 offset = position - playerPos;
            float originalY = offset.y;
            offset.y = 0f;

            float distance = offset.magnitude;
            if (distance >= radius)
            {
                return position;
            }

            // Below the threshold the horizontal direction is undefined, so world +X is used. The
            // extra 0.001 places the result just outside the radius, so a later check with >=
            // treats it as clear. With a radius of 0.6 the point lands 0.601 m from the player.
            Vector3 pushDir = distance > 0.0001f ? offset / distance : Vector3.right;
            Vector3 projected = playerPos + (pushDir * (radius + 0.001f));
            // Restores the original height above the player so only horizontal placement changes.
            projected.y = playerPos.y + originalY;
            return projected;
        }

        /// <summary>
        /// Clamp a position so its horizontal distance from the home
        /// position never exceeds the leash radius.
        /// </summary>
        private Vector3 ClampToLeashRadius(Vector3 position)
        {
            Vector3 fromHome = position - stationaryHomePosition;
            // The clamp is horizontal only. A clamped result also snaps to home height, while an
            // unclamped one keeps its own height.
            fromHome.y = 0;  // Only clamp horizontal distance

            if (fromHome.magnitude > stationaryLeashRadius)
            {
                fromHome = fromHome.normalized * stationaryLeashRadius;
                position = stationaryHomePosition + fromHome;
                position.y = stationaryHomePosition.y;
            }

            return position;
        }

        /// <summary>
        /// Tracks whether Clara is in the player's view and moves the anchor
        /// when it is too far from the player or Clara has been out of view
        /// for too long. Teleports when the anchor is far beyond reach.
        /// </summary>
        private void UpdateAnchorIfNeeded()
        {
            Vector3 playerPos = PlayerPosition;

            isInView = CheckIfInView();
            if (isInView)
            {
                timeOutOfView = 0f;
            }
            else
            {
                timeOutOfView += Time.deltaTime;
            }

            Vector3 toPlayer = playerPos - anchorPosition;
            toPlayer.y = 0;
            float distanceFromPlayer = toPlayer.magnitude;
            float repositionThreshold = config.FollowDistance * config.RepositionDistanceMultiplier;
            float teleportThreshold = config.FollowDistance * config.MaxFollowDistanceMultiplier;

            // The teleport check runs before the reposition checks, so a far-off anchor is snapped
            // near the player instead of being slid there.
            if (distanceFromPlayer > teleportThreshold)
            {
                TeleportToPlayer(playerPos, distanceFromPlayer, teleportThreshold);
                return;
            }

            bool shouldReposition = false;
            bool repositionIntoView = false;

            // Distance has priority over view: when both are exceeded the anchor moves toward the
            // player, not into view.
            if (distanceFromPlayer > repositionThreshold)
            {
                shouldReposition = true;
            }
            else if (timeOutOfView > config.OutOfViewDuration)
            {
                shouldReposition = true;
                repositionIntoView = true;
            }

            if (!shouldReposition) return;

            if (repositionIntoView)
            {
                RepositionIntoView(playerPos);
            }
            else
            {
                RepositionTowardPlayer(playerPos, toPlayer.normalized);
            }

            // Resetting here means that after an into-view move, the full out-of-view duration
            // must pass again before the next one.
            timeOutOfView = 0f;

            if (attentionController != null)
            {
                // Look time scales with the smoothing. A follow smooth time of 0.5 s gives 2.0 s
                // of looking at the player while Clara glides to the new anchor.
                float lookDuration = config.FollowSmoothTime * 3f + 0.5f;
                attentionController.LookAtPlayer(lookDuration);
            }
        }

        /// <summary>
        /// Whether Clara lies within the player's horizontal field of view,
        /// narrowed by the configured viewport margin.
        /// </summary>
        private bool CheckIfInView()
        {
            if (!HasPlayerTarget) return false;

            Vector3 toClara = MovementPosition - PlayerPosition;
            toClara.y = 0;

            // Standing on the player horizontally counts as in view, so the out-of-view timer does
            // not grow while Clara overlaps them.
            if (toClara.sqrMagnitude < 0.001f)
            {
                return true;
            }

            Vector3 playerForward = PlayerForward;
            playerForward.y = 0;
            playerForward.Normalize();

            // Behind the player
            if (Vector3.Dot(playerForward, toClara.normalized) < 0f)
            {
                return false;
            }

            // Horizontal half-angle of 70° shrunk by the viewport margin. A margin of 0.2 gives
            // 56°, so Clara counts as in view only within 56° of the player's flat forward.
            float halfViewAngle = 70f * (1f - config.ViewportMargin);
            return Vector3.Angle(playerForward, toClara.normalized) < halfViewAngle;
        }

        /// <summary>
        /// Reposition Clara when the player has gone too far out of view. This
        /// moves the anchor in front of the player rather than teleporting;
        /// Clara then moves there gradually. The teleport is reserved for the
        /// catch-up path in <see cref="UpdateAnchorIfNeeded"/>.
        /// </summary>
        private void RepositionIntoView(Vector3 playerPos)
        {
            // Position Clara in front of the player based on their forward direction
            Vector3 playerForward = PlayerForward;
            playerForward.y = 0;
            playerForward.Normalize();

            // Same fallback as in InitializePosition for a vertical or zero player forward.
            if (playerForward.sqrMagnitude < 0.001f)
            {
                playerForward = Vector3.forward;
            }

            // Offset to the right of the player's forward (slightly off-center)
            Vector3 rightSide = Vector3.Cross(Vector3.up, playerForward).normalized;
            anchorDirection = (playerForward + (rightSide * 0.3f)).normalized;
            anchorPosition = playerPos + anchorDirection * config.FollowDistance;
            anchorPosition.y = playerPos.y + config.PreferredHeightOffset;
        }

        /// <summary>
        /// Hard teleport: Clara is beyond <c>MaxFollowDistanceMultiplier</c> times
        /// the follow distance from the player. Unlike
        /// <see cref="RepositionIntoView"/>, which merely moves the anchor and
        /// relies on gradual movement to close the gap, this snaps her to a
        /// clear position near the player.
        /// </summary>
        private void TeleportToPlayer(Vector3 playerPos, float distanceFromPlayer, float teleportThreshold)
        {
            ClaraStuckTeleporter.TeleportResult teleport =
                stuckTeleporter.FindClearTarget(playerPos, PlayerForward, config);

            // The anchor and position are set together, and velocity is cleared, so SmoothDamp
            // starts at rest at the new spot.
            MovementPosition = teleport.Position;
            anchorPosition = teleport.Position;
            anchorDirection = teleport.AnchorDirection;
            currentVelocity = Vector3.zero;
            obstacleSlowdown = 1f;
            timeOutOfView = 0f;

            // Restarts stuck tracking from the new spot so the jump itself is not measured as
            // movement.
            stuckTeleporter.Reset(teleport.Position);

            if (attentionController != null)
            {
                attentionController.LookAtPlayer(1f);
            }

            Log($"Too far from player ({distanceFromPlayer:F1}m > {teleportThreshold:F1}m) — teleporting to {teleport.Position}");
        }

        private void RepositionTowardPlayer(Vector3 playerPos, Vector3 directionToPlayer)
        {
            // Gradually reposition to be closer to the player's forward direction
            Vector3 targetDirection = -directionToPlayer;
            // Blends 30% toward the side opposite the player each time it fires, so the anchor
            // swings around gradually instead of jumping.
            anchorDirection = Vector3.Lerp(anchorDirection, targetDirection, 0.3f).normalized;
            anchorPosition = playerPos + anchorDirection * config.FollowDistance;
            // The anchor height follows the player plus the preferred offset, regardless of the
            // height Clara had.
            anchorPosition.y = playerPos.y + config.PreferredHeightOffset;
        }

        private Vector3 CalculateTargetPosition()
        {
            Vector3 targetPosition = anchorPosition;

            // Add subtle horizontal variation using Perlin noise
            if (config.HoverNoiseScale > 0f)
            {
                // Perlin output is in 0..1. Subtracting 0.5 centers it, so each axis drifts within
                // ±HoverNoiseScale/2. A scale of 0.2 gives ±0.1 m.
                float noiseX = (Mathf.PerlinNoise(offsetVariationTimer + noiseOffsetX, 0f) - 0.5f) * config.HoverNoiseScale;
                // The two axes sample different rows of the noise field so X and Z drift
                // independently.
                float noiseZ = (Mathf.PerlinNoise(0f, offsetVariationTimer + noiseOffsetZ) - 0.5f) * config.HoverNoiseScale;

                targetPosition.x += noiseX;
                targetPosition.z += noiseZ;
            }

            // Add hover motion (Y-axis oscillation)
            if (hoverMotion != null)
            {
                targetPosition += hoverMotion.GetHoverOffset();
            }

            return targetPosition;
        }

        private void MoveToTarget(Vector3 targetPosition, bool isRetreating)
        {
            // Retreat uses 30% of the follow smooth time and a separate speed cap, so backing off
            // is quicker. With a follow smooth time of 0.5 s, retreat damps over 0.15 s.
            float smoothTime = isRetreating ? config.FollowSmoothTime * 0.3f : config.FollowSmoothTime;
            // Obstacle slowdown scales the cap in both cases. It is 1 when there is no obstacle,
            // and it is reset to 1 after teleports and in stationary mode.
            float maxSpeed = (isRetreating ? config.PersonalSpaceRetreatSpeed : config.MaxFollowSpeed) * obstacleSlowdown;

            // SmoothDamp carries currentVelocity across frames. Every path that jumps position
            // (teleport, anchor reset, grab pause) zeroes it, so stale momentum does not fling
            // Clara.
            Vector3 newPosition = Vector3.SmoothDamp(
                MovementPosition,
                targetPosition,
                ref currentVelocity,
                smoothTime,
                maxSpeed
            );

            // In stationary mode, keep each frame's position out of players'
            // personal space, then re-clamp to the leash radius since the
            // projection can push a position past it.
            if (isStationaryMode)
            {
                // Order matters here. Projecting out of a bubble can push the position past the
                // leash, so the clamp comes last. The leash therefore wins over personal space
                // when the two conflict.
                newPosition = ProjectOutOfPlayerPersonalSpace(newPosition);
                newPosition = ClampToLeashRadius(newPosition);
            }

            MovementPosition = newPosition;
        }

        /// <summary>
        /// True when a reposition target has been latched via SetPointingReposition.
        /// </summary>
        private bool HasPointingReposition => pointingRepositionTarget != null;

        /// <summary>
        /// Computes where Clara should anchor while pointing at <c>pointingRepositionTarget</c>:
        /// the target's position projected outward along the player→target direction by
        /// <c>pointingBeyondOffset</c>. Falls back to Clara's current position if the
        /// direction degenerates to zero length.
        /// </summary>
        private Vector3 ComputePointingRepositionAnchor(float anchorY)
        {
            Vector3 playerPos = PlayerPosition;
            Vector3 targetPos = pointingRepositionTarget.position;

            Vector3 direction = targetPos - playerPos;
            direction.y = 0;
            // If the pointed-at target is horizontally on the player, no outward direction exists,
            // so Clara stays put.
            if (direction.sqrMagnitude < 0.0001f) return MovementPosition;
            direction.Normalize();

            Vector3 anchor = targetPos + (direction * pointingBeyondOffset);
            // Height comes from the caller: player height plus the preferred offset in normal
            // mode, home height in stationary mode.
            anchor.y = anchorY;
            return anchor;
        }

        /// <summary>
        /// Drives Clara's pointing-reposition follow path — shared by normal and stationary
        /// mode. Resolves the anchor, updates the cached direction, then moves via the shared
        /// <see cref="MoveToTarget"/> path (skipping retreat/obstacle logic).
        /// </summary>
        private void UpdatePointingReposition(float anchorY)
        {
            anchorPosition = ComputePointingRepositionAnchor(anchorY);
            Vector3 anchorOffset = anchorPosition - PlayerPosition;
            anchorOffset.y = 0;
            // The cached direction keeps its previous value when the anchor is on the player, so
            // it never becomes zero.
            if (anchorOffset.sqrMagnitude > 0.0001f)
            {
                anchorDirection = anchorOffset.normalized;
            }
            Vector3 targetPosition = CalculateTargetPosition();
            obstacleSlowdown = 1f;
            MoveToTarget(targetPosition, false);
        }

        /// <summary>
        /// Runs personal-space retreat against the current player (or the full
        /// multi-target list when one is set), and fires <see cref="OnBumpTriggered"/> when the
        /// evaluator reports a bump, or plays the bump effects when nobody is subscribed.
        /// Returns the evaluator's result unchanged.
        /// </summary>
        private ClaraPersonalSpaceRetreat.Result EvaluateRetreatAndApplyBump()
        {
            ClaraPersonalSpaceRetreat.Result result;
            // An empty multi-target list falls back to the single-player evaluation against the
            // tracker's position.
            if (playerTracker.MultiTargets != null && playerTracker.MultiTargets.Count > 0)
            {
                result = personalSpaceRetreat.EvaluateMultiPlayer(
                    MovementPosition, playerTracker.MultiTargets, config,
                    isStationaryMode, stationaryHomePosition);
            }
            else
            {
                result = personalSpaceRetreat.EvaluateSinglePlayer(
                    MovementPosition, PlayerPosition, config);
            }

            if (result.BumpTriggered)
            {
                // When a handler is subscribed, the handler must call PlayBumpEffects itself.
                // Otherwise no sound or animation plays for the bump.
                if (OnBumpTriggered != null)
                {
                    OnBumpTriggered(result.BumpDirection);
                }
                else
                {
                    PlayBumpEffects(result.BumpDirection);
                }

                if (config.DebugMode)
                {
                    // Directions are 0 front, 1 left, 2 right. Anything else logs as "?".
                    string dirName = result.BumpDirection == 0 ? "front" :
                                     result.BumpDirection == 1 ? "left" :
                                     result.BumpDirection == 2 ? "right" : "?";
                    Log($"Bump detected! Direction: {dirName} ({result.BumpDirection})");
                }
            }

            return result;
        }

        /// <summary>
        /// Runs stuck detection and applies the teleport result (if any) to
        /// both the current position and the anchor. No-op when the detector
        /// doesn't teleport this frame.
        /// </summary>
        private void ApplyStuckTeleportIfNeeded(Vector3 targetPosition)
        {
            ClaraStuckTeleporter.TeleportResult stuckResult = stuckTeleporter.CheckAndTeleport(
                MovementPosition, targetPosition, PlayerPosition, PlayerForward, config,
                isInView, obstacleSlowdown);

            // When nothing teleports, the anchor and velocity are left untouched.
            if (!stuckResult.Teleported)
            {
                return;
            }

            // The anchor moves with the teleport. Otherwise Clara would immediately glide back to
            // the old anchor.
            MovementPosition = stuckResult.Position;
            anchorPosition = stuckResult.Position;
            anchorDirection = stuckResult.AnchorDirection;
            currentVelocity = Vector3.zero;
            obstacleSlowdown = 1f;

            if (attentionController != null)
            {
                attentionController.LookAtPlayer(1f);
            }
        }

        #endregion

        #region Helpers

        private void Log(string message)
        {
            if (config != null && config.DebugMode)
            {
                Debug.Log($"[ClaraFollowBehavior] {message}");
            }
        }

        private void LogThrottled(string message)
        {
            if (debugLogTimer > 0f) return;
            Debug.Log($"[ClaraFollowBehavior] {message}");
            // Unconditional log, unlike Log, so missing-target and missing-config states show even
            // without debug mode, at most once every 3 seconds.
            debugLogTimer = 3f;
        }

        private void OnDrawGizmosSelected()
        {
            if (config == null || !config.DrawGizmos) return;
            if (!HasPlayerTarget) return;

            // Draw anchor position (where Clara wants to go)
            Gizmos.color = isInView ? Color.yellow : Color.red;
            Gizmos.DrawWireSphere(anchorPosition, 0.15f);

            // Draw line from current position to anchor
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(transform.position, anchorPosition);

            Vector3 drawPlayerPos = PlayerPosition;
            drawPlayerPos.y = transform.position.y;

            Gizmos.color = new Color(0f, 1f, 1f, 0.2f);
            DrawCircle(drawPlayerPos, config.FollowDistance, CircleSegmentsFine);

            Gizmos.color = new Color(1f, 0.5f, 0f, 0.2f);
            DrawCircle(drawPlayerPos, config.FollowDistance * config.RepositionDistanceMultiplier, CircleSegmentsFine);

            Gizmos.color = new Color(1f, 0.5f, 0f, 0.3f);
            DrawCircle(drawPlayerPos, config.PersonalSpaceRadius, CircleSegmentsMedium);

            Gizmos.color = new Color(1f, 0f, 0f, 0.5f);
            DrawCircle(drawPlayerPos, config.BumpRadius, CircleSegmentsCoarse);

            // Draw collision detection range
            Gizmos.color = new Color(0f, 1f, 0f, 0.2f);
            Gizmos.DrawWireSphere(transform.position, config.CollisionDetectionRange);

            // Draw obstacle avoidance range (where Clara will avoid obstacles)
            Gizmos.color = new Color(1f, 1f, 0f, 0.2f);
            Gizmos.DrawWireSphere(transform.position, config.ObstacleAvoidanceDistance);

            // Draw velocity direction
            if (currentVelocity.sqrMagnitude > 0.01f)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawRay(transform.position, currentVelocity.normalized * 0.5f);
            }
        }

        private static void DrawCircle(Vector3 center, float radius, int segments)
        {
            float angleStep = 360f / segments;
            float angle = 0f;

            Vector3 prevPoint = center + new Vector3(radius, 0, 0);
            // Runs segments+1 times to close the loop. The first line is zero length, since
            // prevPoint starts at angle 0.
            for (int i = 0; i <= segments; i++)
            {
                float rad = angle * Mathf.Deg2Rad;
                Vector3 currentPoint = center + new Vector3(
                    Mathf.Cos(rad) * radius,
                    0,
                    Mathf.Sin(rad) * radius
                );
                Gizmos.DrawLine(prevPoint, currentPoint);
                prevPoint = currentPoint;
                angle += angleStep;
            }
        }

        #endregion
    }
}
