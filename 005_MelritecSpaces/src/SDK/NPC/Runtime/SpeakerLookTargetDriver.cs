using System.Collections.Generic;
using Photon.Voice.Unity;
using Melritec.Spaces.Clara.Context;
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC.Runtime
{
    /// <summary>
    /// Watches the NPC's EyesConfig.LookTarget and overwrites it whenever the
    /// local mic is hot (the player is talking), a remote player is talking,
    /// or the NPC itself is speaking, by pointing the LookTarget at the right
    /// speaker's HeadAnchor. Falls back to the inspector-authored LookTarget
    /// (or idle wandering) once speech ends.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(EyesConfig))]
    public class SpeakerLookTargetDriver : MonoBehaviour
    {
        // ---------- Tunables ----------
        [Header("Debug")]
        [Tooltip("Log local mic source resolution and speaker decisions periodically.")]
        [SerializeField] private bool debugLog = false;

        /// <summary>
        /// Without this hold, the gaze would snap back to the default in the gap between the player
        /// releasing the mic and the NPC starting to speak.
        /// </summary>
        [Header("Debounce")]
        [Tooltip("After all speech signals drop (recording stops, remote speaker stops, NPC finishes speaking), the previous speaker remains the target for this long before falling back. Smooths the transition between recording stopping and the NPC's TTS response starting.")]
        [SerializeField] private float speakerHoldSeconds = 1.0f;

        [Header("Idle wandering (used only when no speech / override / inspector default)")]
        [Tooltip("Enable to have the NPC look around at random things when nothing else is driving the gaze.")]
        [SerializeField] private bool idleWanderEnabled = true;

        [Tooltip("Probability per idle interval that the NPC looks at the local player (otherwise: a random nearby point). When the player is chosen, the NPC continuously tracks them until the next interval flips back to a random point.")]
        [Range(0f, 1f)]
        [SerializeField] private float idleLookAtPlayerChance = 0.7f;

        [Tooltip("Min/max seconds between rerolls of the idle target (player vs. random point). The NPC stays on the chosen idle target for this whole interval. Longer = calmer.")]
        [SerializeField] private Vector2 idleIntervalRange = new Vector2(7f, 14f);

        [Tooltip("How far in front of the NPC (in meters) idle look points are placed.")]
        [SerializeField] private Vector2 idleDistanceRange = new Vector2(3f, 6f);

        [Tooltip("Horizontal cone (degrees, ±) for random idle look points, relative to the NPC's forward.")]
        [SerializeField] private float idleYawConeDegrees = 18f;

        [Tooltip("Vertical cone (degrees) for random idle look points. Kept narrow so the gaze stays in her natural field of view.")]
        [SerializeField] private Vector2 idlePitchRange = new Vector2(-5f, 8f);

        [SerializeField, Min(1)] private int debugLogIntervalFrames = 60;

        // ---------- State ----------
        private readonly HashSet<Transform> previousSpeakingHeads = new HashSet<Transform>();
        private readonly HashSet<Transform> currentSpeakingHeads = new HashSet<Transform>();

        /// <summary>Live cache of SpacesPlayer → Photon.Voice.Speaker so we don't search for it per frame.</summary>
        private readonly Dictionary<SpacesPlayer, Speaker> remoteSpeakers = new Dictionary<SpacesPlayer, Speaker>();

        private EyesConfig config;
        private SpacesNPC spacesNpc;

        /// <summary>Whatever EyesConfig.LookTarget was in the inspector when we
        /// took ownership. Restored when no speaker is active.</summary>
        private Transform inspectorDefault;

        /// <summary>Set when some other script wrote a LookTarget that
        /// wasn't us — that's a manual override we should respect.</summary>
        private Transform manualOverride;

        /// <summary>The last value we wrote — used to detect external writes.</summary>
        private Transform lastWritten;

        private Transform speakerHead;
        private float speakerLastActiveTime;
        private Transform mostRecentHumanSpeakerHead;

        private ClaraVoiceChatCoordinator micCoordinator;

        private int logCounter;

        /// <summary>
        /// This proxy is not parented to the NPC, so it does not move with her and must be
        /// destroyed by hand in OnDestroy.
        /// </summary>
        private Transform idleTarget;            // proxy the NPC actually looks at
        private Vector3 idleTargetGoal;          // where the proxy is placed
        private float nextIdleUpdateTime;        // time to reroll the idle target
        private bool idleLockedToPlayer;         // currently coupled to the player's head?

        public bool DebugLog
        {
            get => debugLog;
            set => debugLog = value;
        }

        private void Awake()
        {
            config = GetComponent<EyesConfig>();
            spacesNpc = GetComponent<SpacesNPC>();
            inspectorDefault = config.LookTarget;
            lastWritten = config.LookTarget;

            // Idle-wander proxy. NPC looks at this when nothing else is driving
            // gaze.
            var go = new GameObject($"_IdleLookTarget_{name}");
            // DontSave keeps the proxy out of saved scenes, and HideInHierarchy keeps it out of
            // the editor hierarchy.
            go.hideFlags = HideFlags.DontSave | HideFlags.HideInHierarchy;
            // The starting point is 4 m ahead of the NPC and 1.6 m up, so the first idle frame
            // does not stare at her origin.
            var initial = transform.position + transform.forward * 4f + Vector3.up * 1.6f;
            go.transform.position = initial;
            idleTargetGoal = initial;
            idleTarget = go.transform;
        }

        private void OnDestroy()
        {
            // The proxy is a separate root object, so destroying this component would otherwise
            // leave it behind.
            if (idleTarget != null) Destroy(idleTarget.gameObject);
        }

        private void Update()
        {
            EnsureSpeechSources();

            // The speaking set is rebuilt from scratch every frame; only the previous frame's copy
            // carries over, and it is used to detect who just started.
            currentSpeakingHeads.Clear();
            CollectLocalSpeakingHead(currentSpeakingHeads);
            CollectRemoteSpeakingHeads(currentSpeakingHeads);

            // Newly-speaking transforms win immediately.
            bool newSpeakerEmerged = false;
            // If several heads start in the same frame, the last one enumerated wins. HashSet
            // order is unspecified, so which one wins is arbitrary.
            foreach (var head in currentSpeakingHeads)
            {
                if (!previousSpeakingHeads.Contains(head))
                {
                    speakerHead = head;
                    newSpeakerEmerged = true;
                }
            }

            // If our previously-chosen head is gone from the speaking set,
            // pick any active head.
            if (speakerHead != null && !currentSpeakingHeads.Contains(speakerHead))
            {
                Transform anyActive = null;
                // This takes whichever head the set yields first, with no preference among them.
                foreach (var head in currentSpeakingHeads) { anyActive = head; break; }
                speakerHead = anyActive;
            }

            if (speakerHead != null)
            {
                speakerLastActiveTime = Time.time;
                // Despite the name, this also stores the local player's head when the local mic is
                // hot.
                mostRecentHumanSpeakerHead = speakerHead;
            }

            var chosen = speakerHead;

            // speakerLastActiveTime starts at 0, so during the first speakerHoldSeconds of play
            // this branch can run, but it still yields null because no speaker has been seen yet.
            if (chosen == null && Time.time - speakerLastActiveTime < speakerHoldSeconds)
            {
                chosen = mostRecentHumanSpeakerHead;
            }

            // While the NPC itself talks, she keeps facing the last human speaker for as long as
            // she talks, not just for the hold time.
            if (chosen == null && IsNpcSpeaking())
            {
                chosen = mostRecentHumanSpeakerHead;
            }

            // ---------- Manual-override detection ----------
            // If some other script wrote a LookTarget since our last write,
            // it's a manual override.
            var current = config.LookTarget;
            // Reference comparison detects any write that this component did not make, including a
            // write of null. An external null clears the override.
            if (!ReferenceEquals(current, lastWritten))
            {
                manualOverride = current;
            }

            // A new human speaker emerging also clears the manual override —
            // newly-active speech always wins.
            if (newSpeakerEmerged) manualOverride = null;

            Transform target;
            // Unity's overloaded null check treats a destroyed override as null, so the gaze then
            // falls through to speech, the default or idle.
            if (manualOverride != null)
            {
                target = manualOverride;
            }
            else if (chosen != null)
            {
                target = chosen;
            }
            else if (inspectorDefault != null)
            {
                target = inspectorDefault;
            }
            else if (idleWanderEnabled)
            {
                MaybeUpdateIdleTarget();
                target = idleTarget;
            }
            else
            {
                target = null;
            }

            // Writing only on change keeps lastWritten equal to the real value, so the override
            // check above sees only writes made by others.
            if (!ReferenceEquals(target, lastWritten))
            {
                config.LookTarget = target;
                lastWritten = target;
            }

            // Snapshot for next-frame edge detection.
            previousSpeakingHeads.Clear();
            foreach (var h in currentSpeakingHeads) previousSpeakingHeads.Add(h);

            if (debugLog)
            {
                int c = logCounter + 1;
                logCounter = c;
                // With the default of 60, a summary is logged once every 60 frames while debugLog
                // is on.
                if (c % debugLogIntervalFrames == 0)
                {
                    Debug.Log($"[{nameof(SpeakerLookTargetDriver)}] '{name}': " +
                        $"localRecording={IsLocalPlayerRecording()} " +
                        $"(coordinator={(micCoordinator != null ? "found" : "<null>")}) " +
                        $"npcSpeaking={IsNpcSpeaking()} " +
                        $"speakers={currentSpeakingHeads.Count} " +
                        $"chosen={(speakerHead != null ? speakerHead.name : "<null>")} " +
                        $"override={(manualOverride != null ? manualOverride.name : "<null>")} " +
                        $"lookTarget={(config.LookTarget != null ? config.LookTarget.name : "<null>")}",
                        this);
                }
            }
        }

        // ---------- Speech source resolution ----------

        private void EnsureSpeechSources()
        {
            // The mic coordinator may appear after Awake, so it is resolved
            // lazily from the per-frame path.
            if (micCoordinator == null)
            {
                // While no coordinator exists, this scene-wide search repeats every frame, and the
                // local mic never counts as speaking.
                micCoordinator = FindObjectOfType<ClaraVoiceChatCoordinator>();
            }
        }

        private bool IsLocalPlayerRecording()
        {
            return micCoordinator != null && micCoordinator.IsRecording;
        }

        private void CollectLocalSpeakingHead(HashSet<Transform> heads)
        {
            // Anchor on the LOCAL player's HeadAnchor while the mic is hot.
            if (!IsLocalPlayerRecording()) return;

            var headAnchor = FindLocalHeadAnchor();
            if (headAnchor != null) heads.Add(headAnchor);
        }

        private void CollectRemoteSpeakingHeads(HashSet<Transform> heads)
        {
            var allPlayers = SpacesPlayer.allPlayers;
            if (allPlayers == null || allPlayers.Count == 0) return;

            for (int i = 0; i < allPlayers.Count; i++)
            {
                var player = allPlayers[i];
                if (player == null) continue;

                var sync = player.GetComponent<SpacesAvatarSyncFusion>();
                if (sync == null) continue;
                // The local player's avatar is skipped here because the local mic state comes from
                // the coordinator instead.
                if (sync.isLocalPlayer()) continue;        // local player handled separately

                // Cache the Speaker for this player and poll its IsPlaying.
                if (!remoteSpeakers.TryGetValue(player, out Speaker speaker) || speaker == null)
                {
                    speaker = player.GetComponentInChildren<Speaker>();
                    if (speaker != null) remoteSpeakers[player] = speaker;
                }
                if (speaker == null || !speaker.IsPlaying) continue;

                Transform headAnchor = sync.HeadAnchor;
                if (headAnchor != null) heads.Add(headAnchor);
            }

            // Entries whose player or Speaker has been destroyed are dropped, so the cache does
            // not grow as players come and go.
            PurgeDeadRemoteSpeakers();
        }

        private void PurgeDeadRemoteSpeakers()
        {
            if (remoteSpeakers.Count == 0) return;
            List<SpacesPlayer> toRemove = null;
            foreach (var kvp in remoteSpeakers)
            {
                // The keys are collected first because a Dictionary cannot be modified while it is
                // being enumerated.
                if (kvp.Key == null || kvp.Value == null)
                {
                    (toRemove ??= new List<SpacesPlayer>()).Add(kvp.Key);
                }
            }
            if (toRemove != null)
            {
                foreach (var k in toRemove) remoteSpeakers.Remove(k);
            }
        }

        /// <summary>
        /// This returns the first avatar that reports as local, or null if none is found or the
        /// list is null.
        /// </summary>
        private static Transform FindLocalHeadAnchor()
        {
            var allPlayers = SpacesPlayer.allPlayers;
            if (allPlayers == null) return null;
            for (int i = 0; i < allPlayers.Count; i++)
            {
                var player = allPlayers[i];
                if (player == null) continue;
                var sync = player.GetComponent<SpacesAvatarSyncFusion>();
                if (sync != null && sync.isLocalPlayer())
                    return sync.HeadAnchor;
            }
            return null;
        }

        // ---------- Idle-wander helpers ----------

        private bool IsNpcSpeaking() => spacesNpc != null && spacesNpc.IsSpeaking;

        /// <summary>
        /// Periodically rerolls the idle target. The reroll decides:
        /// (a) whether the NPC pays attention to the player or looks at a
        /// random nearby point, and (b) when the next reroll happens.
        /// </summary>
        private void MaybeUpdateIdleTarget()
        {
            if (idleTarget == null) return;

            // While locked onto the player, keep tracking them every frame.
            if (idleLockedToPlayer)
            {
                var headAnchor = FindLocalHeadAnchor();
                if (headAnchor != null)
                {
                    idleTargetGoal = headAnchor.position;
                }
                else
                {
                    idleLockedToPlayer = false;
                }
            }

            // nextIdleUpdateTime starts at 0, so the first idle frame rerolls immediately.
            if (Time.time >= nextIdleUpdateTime)
            {
                // With a chance of 0.7, about 7 of every 10 rerolls choose the player. If no local
                // head exists, the reroll falls back to a random point.
                if (Random.value < idleLookAtPlayerChance)
                {
                    var headAnchor = FindLocalHeadAnchor();
                    if (headAnchor != null)
                    {
                        idleLockedToPlayer = true;
                        idleTargetGoal = headAnchor.position;
                    }
                    else
                    {
                        idleLockedToPlayer = false;
                        idleTargetGoal = RandomIdleLookPos();
                    }
                }
                else
                {
                    idleLockedToPlayer = false;
                    idleTargetGoal = RandomIdleLookPos();
                }

                // With the default range of (7, 14), the next reroll comes 7 to 14 seconds later,
                // and that is how long the chosen target lasts.
                nextIdleUpdateTime = Time.time + Random.Range(idleIntervalRange.x, idleIntervalRange.y);
            }

            idleTarget.position = idleTargetGoal;
        }

        private Vector3 RandomIdleLookPos()
        {
            // Yaw cone; keep pitch in a narrow natural range so the
            // chin/eye motion reads as "looking around," not "looking at
            // the ceiling/floor."
            float yaw = Random.Range(-idleYawConeDegrees, idleYawConeDegrees);
            // Example with defaults: yaw ±18°, pitch between -5° and 8°, and a distance of 3 to 6
            // m. The result is placed 1.5 m above the NPC's origin.
            var rotation = Quaternion.Euler(Random.Range(idlePitchRange.x, idlePitchRange.y), yaw, 0f);
            var dir = rotation * transform.forward;
            float dist = Random.Range(idleDistanceRange.x, idleDistanceRange.y);
            // Raised above the NPC's origin so the head reads as looking at
            // a thing and not at the floor between her feet.
            return transform.position + Vector3.up * 1.5f + dir * dist;
        }
    }
}
