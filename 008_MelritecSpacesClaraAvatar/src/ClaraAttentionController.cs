/*
 * Turns the avatar, or a separately assigned move transform, toward one of the tracked players on
 * the horizontal plane, and layers a small sine and Perlin-noise sway on top. Update runs four
 * steps in a fixed order each frame. Tracking checks whether the primary target is inside the
 * attention cone. The attention state then decides whether the gaze should follow, based on
 * microphone recording, speech playback, player movement, time out of view, a forced timer or an
 * override. Next a look target is chosen, and finally the rotation is eased toward it. Config and
 * a target must be injected through the setters before anything moves; until then Update only
 * logs, at most every three seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.Clara.STT;
using Melritec.Spaces.Clara.TTS;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Controls rotational attention - makes Clara face toward the player
    /// and adds idle animations like subtle sway when not actively engaged.
    /// </summary>
    public class ClaraAttentionController : MonoBehaviour
    {
        /// <summary>
        /// Injected by SetConfig. Update returns early while it is null, so every later step can
        /// read it without a check.
        /// </summary>
        private ClaraAvatarConfig config;
        /// <summary>
        /// Primary target used for the cone check and movement detection, and as the fallback
        /// whenever a multi-player pick yields nothing.
        /// </summary>
        private Transform playerTarget;

        /// <summary>
        /// Looked up once in Start. Either may stay null, and then its recording or playback signal
        /// counts as inactive.
        /// </summary>
        private ClaraMicrophoneService microphoneService;
        private ClaraTTSService ttsService;

        // Internal state
        private Quaternion targetRotation;
        /// <summary>
        /// Horizontal direction the base look rotation is built from. It only moves toward a target
        /// while IsAttending, so when attention lapses Clara keeps facing the last direction plus
        /// sway.
        /// </summary>
        private Vector3 gazeDirection;
        /// <summary>
        /// Phase accumulator scaled by IdleSwayFrequency, giving one full sine cycle every 1 /
        /// frequency seconds.
        /// </summary>
        private float idleSwayTimer;
        /// <summary>
        /// Random per-instance offset into the Perlin noise, so several avatars don't sway in
        /// lockstep.
        /// </summary>
        private float swayNoiseOffset;
        /// <summary>
        /// Reference point for the movement cue. It is reset when attention starts and follows the
        /// look target while attending, so the cue measures drift since Clara last looked.
        /// </summary>
        private Vector3 lastKnownPlayerPosition;
        /// <summary>
        /// Seconds the primary target has been continuously outside the cone; reset to zero as soon
        /// as it is back inside.
        /// </summary>
        private float timePlayerOutOfView;
        private bool playerInAttentionCone;
        /// <summary>
        /// Counts down in DetermineAttentionState, and attention is forced while it is positive.
        /// </summary>
        private float forceAttentionTimer;

        // Multi-player tracking
        private List<Transform> allPlayerTargets;
        /// <summary>
        /// Counts only while activeSpeakerTimer is positive; each SetActiveSpeaker call restarts
        /// the three-second window.
        /// </summary>
        private Transform activeSpeaker;
        /// <summary>
        /// Index into allPlayerTargets for idle cycling. It advances after
        /// currentIdleCycleDuration, which is redrawn at random between 2 and 4 seconds.
        /// </summary>
        private int idleCycleIndex;
        private float idleCycleTimer;
        private float activeSpeakerTimer;
        private const float ActiveSpeakerTimeout = 3f;
        private const float IdleCycleMinDuration = 2f;
        private const float IdleCycleMaxDuration = 4f;
        private float currentIdleCycleDuration;

        // Transform that is rotated; falls back to the avatar's own transform when not set.
        private Transform moveTransform;
        /// <summary>
        /// Pass null to go back to rotating this component's own transform.
        /// </summary>
        public void SetMoveTarget(Transform target) { moveTransform = target; }
        /// <summary>
        /// All directions and distances are measured from this position, so they match whichever
        /// transform is actually rotated.
        /// </summary>
        private Vector3 AttentionPosition => moveTransform != null ? moveTransform.position : transform.position;
        private Quaternion AttentionRotation
        {
            get => moveTransform != null ? moveTransform.rotation : transform.rotation;
            set { if (moveTransform != null) moveTransform.rotation = value; else transform.rotation = value; }
        }

        // Public state
        public bool IsAttending { get; private set; }
        /// <summary>
        /// Holds the cone result from the most recent tracking step, and stays false until one has
        /// run with a primary target.
        /// </summary>
        public bool IsPlayerInView => playerInAttentionCone;
        /// <summary>
        /// A non-empty list alone is enough. Then tracking is skipped if playerTarget is null, but
        /// the look target can still come from the list.
        /// </summary>
        private bool HasPlayerTarget => playerTarget != null || (allPlayerTargets != null && allPlayerTargets.Count > 0);

        // Debug
        private float debugLogTimer;
    
        /// <summary>
        /// When set, this forces attention and is looked at ahead of every other rule in
        /// GetMultiPlayerLookTarget.
        /// </summary>
        private Transform attentionOverride;

        void Start()
        {
            swayNoiseOffset = Random.Range(0f, 100f);
            if (HasPlayerTarget)
            {
                // Seeds the movement reference for a target injected before Start; targets set
                // later are seeded by the setters.
                if (playerTarget != null)
                    lastKnownPlayerPosition = playerTarget.position;
            }

            microphoneService = FindObjectOfType<ClaraMicrophoneService>();
            ttsService = FindObjectOfType<ClaraTTSService>();

            // The gaze starts along the current forward, so the first frames hold the existing
            // heading instead of snapping.
            gazeDirection = transform.forward;
        }

        void Update()
        {
            debugLogTimer -= Time.deltaTime;

            // Both early exits share debugLogTimer, which throttles logging to once every three
            // seconds.
            if (config == null)
            {
                if (debugLogTimer <= 0f)
                {
                    Debug.Log($"[ClaraAttentionController] Update: config is null");
                    debugLogTimer = 3f;
                }
                return;
            }

            if (!HasPlayerTarget)
            {
                if (debugLogTimer <= 0f)
                {
                    Debug.Log($"[ClaraAttentionController] Update: no player target");
                    debugLogTimer = 3f;
                }
                return;
            }

            // Order matters. The cone result feeds the out-of-view timer read by
            // DetermineAttentionState, and its IsAttending decides whether the gaze follows the
            // target before the rotation is eased.
            UpdatePlayerTracking();
            DetermineAttentionState();
            CalculateTargetRotation();
            ApplyRotation();
        }

        private void UpdatePlayerTracking()
        {
            if (!HasPlayerTarget) return;
            // The cone test needs a single reference point. With only a list and no primary
            // target, the cone state and out-of-view timer keep their last values.
            if (playerTarget == null) return;

            Vector3 toPlayer = playerTarget.position - AttentionPosition;
            // Flattened so that height differences, such as a head above Clara, don't count toward
            // the angle.
            toPlayer.y = 0;

            // Near-coincident positions have no usable direction, so the player counts as in view.
            // For example, 0.03 apart gives a sqrMagnitude of 0.0009, below the 0.001 cutoff.
            if (toPlayer.sqrMagnitude > 0.001f)
            {
                // Measured against gazeDirection rather than the rotated forward, so sway never
                // moves the player in or out of the cone. With a threshold of 60, a player 70
                // degrees off the gaze is outside, and exactly 60 also counts as outside.
                float angle = Vector3.Angle(gazeDirection, toPlayer.normalized);
                playerInAttentionCone = angle < config.AttentionAngleThreshold;
            }
            else
            {
                playerInAttentionCone = true;
            }

            // Track time player is out of view
            if (playerInAttentionCone)
            {
                timePlayerOutOfView = 0f;
            }
            else
            {
                timePlayerOutOfView += Time.deltaTime;
            }
        }

        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
            config = avatarConfig;
        }

        public void SetPlayerTarget(Transform target)
        {
            // Leaves allPlayerTargets as it is. If a list is set, the list still drives look
            // selection while this transform drives the cone and movement checks.
            playerTarget = target;
            if (target != null)
            {
                lastKnownPlayerPosition = target.position;
            }
        }

        /// <summary>
        /// Forces attention for duration seconds and restarts the movement reference from now. Does
        /// nothing without a primary target.
        /// </summary>
        public void LookAtPlayer(float duration = 1.5f)
        {
            if (!HasPlayerTarget || playerTarget == null) return;
            lastKnownPlayerPosition = playerTarget.position;
            timePlayerOutOfView = 0f;
            forceAttentionTimer = duration;
        }

        /// <summary>
        /// Keeps a reference to the caller's list, so later additions or removals show up on the
        /// next frame. The first entry becomes the primary target, and idle cycling restarts at
        /// index 0 with a fresh 2 to 4 second dwell.
        /// </summary>
        public void SetPlayerTargets(List<Transform> targets)
        {
            allPlayerTargets = targets;
            // A null or empty list, or a null first entry, leaves the previous primary target in
            // place rather than clearing it.
            if (targets != null && targets.Count > 0 && targets[0] != null)
            {
                playerTarget = targets[0];
                lastKnownPlayerPosition = targets[0].position;
            }
            idleCycleIndex = 0;
            idleCycleTimer = 0f;
            currentIdleCycleDuration = Random.Range(IdleCycleMinDuration, IdleCycleMaxDuration);
        }

        /// <summary>
        /// Returns null once the window has run out, even though activeSpeaker may still hold a
        /// reference.
        /// </summary>
        public Transform ActiveSpeaker => activeSpeakerTimer > 0f ? activeSpeaker : null;

        public void SetActiveSpeaker(Transform speaker)
        {
            activeSpeaker = speaker;
            activeSpeakerTimer = ActiveSpeakerTimeout;
        }

        public void ClearActiveSpeaker()
        {
            activeSpeaker = null;
            activeSpeakerTimer = 0f;
        }

        public void SetAttentionOverride(Transform target)
        {
            attentionOverride = target;
        }

        public void ClearAttentionOverride()
        {
            attentionOverride = null;
        }

        private void DetermineAttentionState()
        {
            if (!HasPlayerTarget)
            {
                IsAttending = false;
                return;
            }

            // Ticked down once per frame before the checks, so a duration of 1.5 keeps attention
            // forced for about 1.5 seconds.
            if (forceAttentionTimer > 0f)
                forceAttentionTimer -= Time.deltaTime;

            bool vadActive = microphoneService != null && microphoneService.IsRecording;
            bool ttsActive = ttsService != null && ttsService.IsPlaying;

            bool playerMoved = false;
            if (playerTarget != null)
            {
                Vector3 playerFlat = new Vector3(playerTarget.position.x, 0, playerTarget.position.z);
                Vector3 lastFlat = new Vector3(lastKnownPlayerPosition.x, 0, lastKnownPlayerPosition.z);
                // Horizontal distance only. With a threshold of 1.5, stepping 2 sideways triggers
                // attention, while crouching or standing up never does.
                playerMoved = Vector3.Distance(playerFlat, lastFlat) > config.AttentionDistanceThreshold;
            }

            // Strictly greater than: with a duration of 2, the player must stay outside the cone
            // for more than 2 seconds.
            bool playerOutOfView = timePlayerOutOfView > config.PlayerOutOfViewDuration;

            bool proximityTriggered = forceAttentionTimer > 0f;
            // Any single cue is enough, and once none holds, attention drops on that same frame
            // with no hold time.
            bool shouldAttend = attentionOverride != null || proximityTriggered || vadActive || ttsActive || playerMoved || playerOutOfView;

            // On the frame attention begins, the movement reference and out-of-view timer are
            // reset, so these cues measure afresh from this moment.
            if (shouldAttend && !IsAttending && playerTarget != null)
            {
                lastKnownPlayerPosition = playerTarget.position;
                timePlayerOutOfView = 0f;
            }

            IsAttending = shouldAttend;
        }

        private void CalculateTargetRotation()
        {
            // Without a target, or with a target at Clara's own spot, the target rotation equals
            // the current one, so ApplyRotation holds still and no sway is added.
            if (!HasPlayerTarget && (allPlayerTargets == null || allPlayerTargets.Count == 0))
            {
                targetRotation = AttentionRotation;
                return;
            }

            Transform lookTarget = GetMultiPlayerLookTarget();
            if (lookTarget == null)
            {
                targetRotation = AttentionRotation;
                return;
            }

            Vector3 toTarget = lookTarget.position - AttentionPosition;
            toTarget.y = 0;

            if (toTarget.sqrMagnitude < 0.001f)
            {
                targetRotation = AttentionRotation;
                return;
            }

            toTarget.Normalize();

            // The gaze follows only while attending; otherwise it stays put and only the sway
            // moves.
            if (IsAttending)
            {
                gazeDirection = toTarget;
                lastKnownPlayerPosition = lookTarget.position;
            }
            idleSwayTimer += Time.deltaTime * config.IdleSwayFrequency;

            // Pitch follows a sine in degrees: with amplitude 5 and frequency 0.3, it swings
            // between -5 and +5 over about 3.3 seconds. Yaw uses Perlin noise, roughly 0 to 1,
            // recentred and doubled to about the same range.
            float swayPitch = Mathf.Sin(idleSwayTimer * Mathf.PI * 2f) * config.IdleSwayAmplitude;
            float swayYaw = (Mathf.PerlinNoise(idleSwayTimer + swayNoiseOffset, 0f) - 0.5f) * config.IdleSwayAmplitude * 2f;

            Quaternion baseLookRotation = Quaternion.LookRotation(gazeDirection);
            Quaternion swayOffset = Quaternion.Euler(swayPitch, swayYaw, 0f);
            // Sway is applied in the look rotation's local frame, so pitch tilts around Clara's
            // own right axis.
            targetRotation = baseLookRotation * swayOffset;
        }

        /// <summary>
        /// Priority runs override first, then the primary target when no list exists, then a live
        /// active speaker, then the nearest player while speech plays, and otherwise idle cycling.
        /// The speaker timer is ticked here, after the first two exits.
        /// </summary>
        private Transform GetMultiPlayerLookTarget()
        {
            if (attentionOverride != null)
                return attentionOverride;
            if (allPlayerTargets == null || allPlayerTargets.Count == 0)
                return playerTarget;

            // Check active speaker timeout
            if (activeSpeakerTimer > 0f)
            {
                activeSpeakerTimer -= Time.deltaTime;
                if (activeSpeakerTimer <= 0f)
                    activeSpeaker = null;
            }

            // 1. Active speaker takes priority
            if (activeSpeaker != null && activeSpeakerTimer > 0f)
                return activeSpeaker;
            // Speaker is gone while the timer is still running, reset it
            if (activeSpeakerTimer > 0f)
            {
                // A destroyed speaker compares equal to null in Unity. Clearing the timer then
                // lets the lower-priority rules take over at once.
                activeSpeaker = null;
                activeSpeakerTimer = 0f;
            }

            // 2. Clara speaking -> look at nearest player
            if (ttsService != null && ttsService.IsPlaying)
                return GetNearestPlayer();

            // 3. Idle -> cycle through players
            return GetIdleCycleTarget();
        }

        /// <summary>
        /// Compares squared 3D distances, which keeps the same order without square roots. Null
        /// entries are skipped, and an all-null list falls back to the primary target.
        /// </summary>
        private Transform GetNearestPlayer()
        {
            float minDist = float.MaxValue;
            Transform nearest = null;
            Vector3 myPos = AttentionPosition;

            for (int i = 0; i < allPlayerTargets.Count; i++)
            {
                if (allPlayerTargets[i] == null) continue;
                float dist = Vector3.SqrMagnitude(allPlayerTargets[i].position - myPos);
                if (dist < minDist)
                {
                    minDist = dist;
                    nearest = allPlayerTargets[i];
                }
            }
            return nearest != null ? nearest : playerTarget;
        }

        /// <summary>
        /// Advances one slot after each dwell, so with three players the index runs 0, 1, 2, 0. The
        /// timer only runs while this rule is reached, so a speaker or speech pauses the cycle
        /// rather than restarting it.
        /// </summary>
        private Transform GetIdleCycleTarget()
        {
            if (allPlayerTargets.Count == 0)
                return playerTarget;

            idleCycleTimer += Time.deltaTime;
            if (idleCycleTimer >= currentIdleCycleDuration)
            {
                idleCycleTimer = 0f;
                idleCycleIndex = (idleCycleIndex + 1) % allPlayerTargets.Count;
                currentIdleCycleDuration = Random.Range(IdleCycleMinDuration, IdleCycleMaxDuration);
            }

            // Guards against the list having shrunk below the stored index since the last frame.
            if (idleCycleIndex >= allPlayerTargets.Count)
                idleCycleIndex = 0;

            var target = allPlayerTargets[idleCycleIndex];
            return target != null ? target : playerTarget;
        }

        private void ApplyRotation()
        {
            // Eases by deltaTime / AttentionSmoothTime of the remaining angle each frame: at 60
            // fps with 0.15, that is about 0.11. Slerp clamps the fraction to 1 when a frame is
            // longer than the smooth time.
            AttentionRotation = Quaternion.Slerp(AttentionRotation, targetRotation, Time.deltaTime / config.AttentionSmoothTime);
        }
    }
}
