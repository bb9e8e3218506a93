/*
 * Lets callers queue timed pointing actions by ID or by Transform, and plays them one after
 * another on a single coroutine. Each action aims the InteractionBeam, informs the model switcher
 * and attention controller found on parent objects, may move Clara through the follow behavior
 * when the target is close, and fires OnPointingStarted. OnPointingStopped fires once, when the
 * queue drains or StopPointing runs, not between items; ClaraHighlightEffect listens to both
 * events. The static ResolveTarget turns an ID into a scene Transform by exact, normalised and
 * token matching over ClaraContextProvider components, and ClaraStandaloneHighlighter reuses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    public class ClaraPointingController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        [Tooltip("The InteractionBeam GameObject (will be enabled/disabled)")]
        private GameObject interactionBeamObject;

        [Tooltip("The InteractionBeam component")]
        [SerializeField] private InteractionBeam interactionBeam;

        [Header("Default Settings")]
        [SerializeField]
        [Tooltip("Default duration to point at a target if not specified")]
        private float defaultPointDuration = 3f;
        [SerializeField]
        [Tooltip("Minimum duration between queue item transitions")]
        private float minTransitionDelay = 0.1f;

        [Header("Close-Target Reposition")]
        [SerializeField]
        [Tooltip("If the target is within this distance of Clara when pointing starts, she relocates to the far side of the target (along the player→target axis) instead of turning to face it. Avoids the awkward ~180° spin when an object is close but on Clara's player-facing side. Set 0 to disable.")]
        private float closeRepositionThreshold = 1.3f;
        [SerializeField]
        [Tooltip("How far past the target Clara stands when repositioning. The target ends up between Clara and the player at roughly this distance from Clara.")]
        private float pointingBeyondOffset = 0.5f;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        /// <summary>
        /// Non-null while the queue worker runs. QueuePointAt starts a worker only when this is
        /// null, so at most one runs at a time.
        /// </summary>
        private Coroutine activePointingCoroutine;
        private bool isPointing;
        private Queue<PointingAction> pointingQueue = new Queue<PointingAction>();

        private ClaraModelSwitcher modelSwitcher;
        private ClaraAttentionController attentionController;
        private ClaraFollowBehavior followBehavior;

        /// <summary>
        /// Fired when pointing starts at a target. Allows the UI to show context.
        /// </summary>
        public event Action<Transform, string> OnPointingStarted;
        /// <summary>
        /// Fired from DisableBeam, so StopPointing and OnDisable fire it too, even when nothing was
        /// pointing.
        /// </summary>
        public event Action OnPointingStopped;

        /// <summary>
        /// Fired when an item is added to the pointing queue.
        /// Use this to show subtitles even when an item is queued.
        /// </summary>
        public event Action<string, float> OnPointingQueued;

        /// <summary>
        /// Stays true from the first item until the queue drains, including during the gap between
        /// items.
        /// </summary>
        public bool IsPointing => isPointing;

        /// <summary>
        /// Number of pointing actions waiting in the queue (excluding the currently active one).
        /// </summary>
        public int QueuedPointingCount => pointingQueue.Count;

        /// <summary>
        /// Queues a pointing action at a target by ID. Actions are processed sequentially.
        /// </summary>
        public bool QueuePointAt(string targetId, float duration = 0f)
        {
            // Null or empty IDs are rejected before the scene-wide search in ResolveTarget.
            if (string.IsNullOrEmpty(targetId))
            {
                Log("Cannot point: targetId is empty");
                return false;
            }

            Transform target = FindTarget(targetId);
            if (target == null)
            {
                Log($"Cannot point: target '{targetId}' not found");
                return false;
            }

            // Example: a duration of 0 or -1 becomes defaultPointDuration (3 s by default), while
            // 2 stays 2.
            float finalDuration = duration > 0 ? duration : defaultPointDuration;
            bool queued = QueuePointAt(target, finalDuration, targetId);
            if (queued)
            {
                if (debugMode)
                {
                    int subCount = OnPointingQueued?.GetInvocationList()?.Length ?? 0;
                    Log($"Firing OnPointingQueued for '{targetId}', subscribers: {subCount}, instanceId: {GetInstanceID()}");
                }
                // Only this overload fires OnPointingQueued; calling the Transform overload
                // directly queues without the event.
                OnPointingQueued?.Invoke(targetId, finalDuration);
            }
            return queued;
        }

        /// <summary>
        /// Queues a pointing action at a Transform. Actions are processed sequentially.
        /// </summary>
        public bool QueuePointAt(Transform target, float duration, string targetId = null)
        {
            if (target == null)
            {
                Log("Cannot point: target is null");
                return false;
            }

            // Without an ID, the GameObject name is used in logs and as the OnPointingStarted
            // argument. Duration is taken exactly as given, with no default substitution.
            PointingAction action = new PointingAction(target, duration, targetId ?? target.name);
            pointingQueue.Enqueue(action);
            Log($"Queued pointing at '{action.TargetId}' for {duration}s (queue size: {pointingQueue.Count})");

            // Items queued while a worker is running are picked up by its loop.
            if (activePointingCoroutine == null)
            {
                activePointingCoroutine = StartCoroutine(ProcessPointingQueue());
            }

            return true;
        }

        public void StopPointing()
        {
            // Pending items are dropped along with the running one. DisableBeam then resets the
            // beam and its collaborators and fires OnPointingStopped.
            pointingQueue.Clear();

            if (activePointingCoroutine != null)
            {
                StopCoroutine(activePointingCoroutine);
                activePointingCoroutine = null;
            }

            DisableBeam();
            Log("Stopped all pointing");
        }

        public void ClearQueue()
        {
            // Only waiting items are dropped; the current item keeps pointing until its duration
            // ends.
            pointingQueue.Clear();
            Log("Cleared pointing queue");
        }

        private IEnumerator ProcessPointingQueue()
        {
            while (pointingQueue.Count > 0)
            {
                PointingAction action = pointingQueue.Dequeue();

                // Unity's null check catches targets destroyed while queued; they are skipped, and
                // no start event fires for them.
                if (action.Target == null)
                {
                    Log($"Skipping pointing at '{action.TargetId}': target destroyed");
                    continue;
                }

                EnableBeam(action.Target);
                isPointing = true;
                // Fired once per item; the previous target gets no stop event before the next
                // start.
                OnPointingStarted?.Invoke(action.Target, action.TargetId);

                Log($"Pointing at '{action.TargetId}' for {action.Duration}s");
                yield return new WaitForSeconds(action.Duration);

                if (pointingQueue.Count > 0)
                {
                    yield return new WaitForSeconds(minTransitionDelay);
                }
            }

            // activePointingCoroutine is still set while DisableBeam runs, so an OnPointingStopped
            // handler that queues an item does not start a worker. Example: the handler queues one
            // item, QueuePointAt sees a running worker and starts nothing, then the count check
            // below finds 1 and starts a fresh coroutine.
            DisableBeam();
            activePointingCoroutine = null;
            if (pointingQueue.Count > 0)
            {
                activePointingCoroutine = StartCoroutine(ProcessPointingQueue());
            }
        }

        private void EnableBeam(Transform target)
        {
            // Each collaborator is optional and is skipped when Awake did not find it.
            if (interactionBeam != null)
            {
                interactionBeam.target = target;
            }

            if (interactionBeamObject != null)
            {
                interactionBeamObject.SetActive(true);
            }

            if (modelSwitcher != null)
            {
                modelSwitcher.OnPointingStarted(target);
            }

            if (attentionController != null)
            {
                attentionController.SetAttentionOverride(target);
            }

            // If the target is close to Clara, the rotation-only attention override has
            // her yawing nearly 180° toward it — awkward, and the gaze turn fights the
            // animation. Relocate her to the far side of the target along the player→target
            // axis instead, which keeps the target between her and the player.
            if (followBehavior != null && closeRepositionThreshold > 0f)
            {
                // Example: Clara at (0,0,0) and a target at (1,1.5,0.5). Zeroing y leaves
                // (1,0,0.5), about 1.12 long, under the 1.3 default, so she repositions. A target
                // 2 units away gets only the attention turn.
                Vector3 claraPos = followBehavior.WorldPosition;
                Vector3 toTarget = target.position - claraPos;
                toTarget.y = 0f;
                if (toTarget.magnitude < closeRepositionThreshold)
                {
                    followBehavior.SetPointingReposition(target, pointingBeyondOffset);
                }
            }

            isPointing = true;
        }

        private void DisableBeam()
        {
            if (interactionBeamObject != null)
            {
                interactionBeamObject.SetActive(false);
            }

            if (interactionBeam != null)
            {
                interactionBeam.target = null;
            }

            if (modelSwitcher != null)
            {
                modelSwitcher.OnPointingStopped();
            }

            if (attentionController != null)
            {
                attentionController.ClearAttentionOverride();
            }

            // Clears any reposition, even when EnableBeam did not set one.
            if (followBehavior != null)
            {
                followBehavior.ClearPointingReposition();
            }

            isPointing = false;
            OnPointingStopped?.Invoke();
        }

        /// <summary>
        /// Looks up a pointing target by ID (exact or normalised match on
        /// ClaraContextProvider.TargetId / DisplayName, then a token match on DisplayName).
        /// Callable from anywhere so other behaviours can reuse the same resolution.
        /// </summary>
        public static Transform ResolveTarget(string targetId)
        {
            // Returns null for empty input, when no providers exist, or when all three passes
            // miss.
            if (string.IsNullOrEmpty(targetId)) return null;

            List<ClaraContextProvider> candidates = CollectCandidates();
            if (candidates.Count == 0) return null;

            // 1. Exact TargetId match — faster path, no allocation of a normalised key.
            foreach (var provider in candidates)
            {
                // This pass checks TargetId only; DisplayName is first compared in the normalised
                // pass.
                if (provider.TargetId == targetId) return provider.transform;
            }

            // 2. Normalised match on TargetId or DisplayName.
            string normId = NormalizeForMatch(targetId);
            // Example: "Door-Handle 2" and "door_handle2" both normalise to "doorhandle2" and
            // match. Candidates are scanned in CollectCandidates order, so the first match wins.
            foreach (var provider in candidates)
            {
                if (NormalizeForMatch(provider.TargetId) == normId
                    || NormalizeForMatch(provider.DisplayName) == normId)
                {
                    return provider.transform;
                }
            }

            // 3. Token-based subset match — lets "knob" match "knob_knob" and vice versa.
            //    We pick the closest candidate (fewest extra tokens) so "knob" prefers a
            //    "knob_knob" over e.g. "knob_in_the_darkroom".
            var needleTokens = Tokenize(targetId);
            if (needleTokens.Count > 0)
            {
                ClaraContextProvider best = null;
                int bestExtra = int.MaxValue;
                // Matching works either way round: the ID "red valve handle" matches a DisplayName
                // "Valve" because all of the haystack's tokens are in the needle, giving extra 2.
                // The strict less-than keeps the earliest candidate when extras tie.
                foreach (var provider in candidates)
                {
                    var haystack = Tokenize(provider.DisplayName);
                    if (haystack.Count == 0) continue;

                    bool needleInside = ContainsAllTokens(haystack, needleTokens);
                    bool haystackInside = ContainsAllTokens(needleTokens, haystack);
                    if (!needleInside && !haystackInside) continue;

                    int extra = Math.Abs(haystack.Count - needleTokens.Count);
                    if (extra < bestExtra)
                    {
                        bestExtra = extra;
                        best = provider;
                    }
                }
                if (best != null) return best.transform;
            }

            return null;
        }

        private Transform FindTarget(string targetId)
        {
            Transform resolved = ResolveTarget(targetId);
            if (resolved == null)
            {
                // Warns even when debugMode is off, unlike Log.
                Debug.LogWarning($"[ClaraPointingController] Target '{targetId}' not found");
            }
            return resolved;
        }

        /// <summary>
        /// Unions registered providers from ClaraContextBuilder with a scene-wide
        /// FindObjectsOfType sweep, so providers that never registered with the
        /// builder can still be matched.
        /// </summary>
        private static List<ClaraContextProvider> CollectCandidates()
        {
            // Registered providers come first, so they win ties in ResolveTarget; the HashSet
            // drops providers found by both routes.
            var list = new List<ClaraContextProvider>();
            var seen = new HashSet<ClaraContextProvider>();

            var builder = ClaraContextBuilder.Instance;
            if (builder != null)
            {
                foreach (var p in builder.RegisteredProviders)
                {
                    if (p != null && seen.Add(p)) list.Add(p);
                }
            }

            // FindObjectsOfType without arguments returns only active objects, so an inactive
            // provider is found only if it registered with the builder. This sweep runs on every
            // lookup.
            var found = UnityEngine.Object.FindObjectsOfType<ClaraContextProvider>();
            foreach (var p in found)
            {
                if (p != null && seen.Add(p)) list.Add(p);
            }

            return list;
        }

        private static string NormalizeForMatch(string s)
        {
            // Keeps only letters and digits, lowercased with the invariant culture.
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(s)) return tokens;
            // Any run of non-alphanumeric characters ends a token, so separators never produce
            // empty tokens. Example: "Knob__In-Darkroom" gives knob, in, darkroom.
            var sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
                else if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }
            }
            if (sb.Length > 0) tokens.Add(sb.ToString());
            return tokens;
        }

        private static bool ContainsAllTokens(List<string> haystack, List<string> needles)
        {
            foreach (var n in needles)
            {
                // List.Contains ignores counts, so the needles knob, knob pass against a haystack
                // that has one knob.
                if (!haystack.Contains(n)) return false;
            }
            return true;
        }

        private void Awake()
        {
            // With no beam object assigned, the beam is searched for in children, inactive ones
            // included, and its GameObject is adopted. With an object but no component, the
            // component is read from that object.
            if (interactionBeamObject == null)
            {
                interactionBeam = GetComponentInChildren<InteractionBeam>(true);
                if (interactionBeam != null)
                {
                    interactionBeamObject = interactionBeam.gameObject;
                }
            }
            else if (interactionBeam == null)
            {
                interactionBeam = interactionBeamObject.GetComponent<InteractionBeam>();
            }

            if (interactionBeamObject != null)
            {
                // Hidden until EnableBeam runs for the first item.
                interactionBeamObject.SetActive(false);
            }

            // Looked up on this object or its parents. Any of them may stay null, and every use is
            // null-checked.
            modelSwitcher = GetComponentInParent<ClaraModelSwitcher>();
            attentionController = GetComponentInParent<ClaraAttentionController>();
            followBehavior = GetComponentInParent<ClaraFollowBehavior>();

            if (modelSwitcher != null && interactionBeamObject != null)
            {
                // Gives the beam transform to the model switcher once, at startup.
                modelSwitcher.RegisterBeam(interactionBeamObject.transform);
            }
        }

        private void OnDisable()
        {
            // Empties the queue and resets the beam and collaborators, so a disabled controller
            // leaves nothing pointing.
            StopPointing();
        }

        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[ClaraPointingController] {message}");
        }

        /// <summary>
        /// A reference type captured at enqueue time; Target may be destroyed before the item is
        /// dequeued.
        /// </summary>
        private class PointingAction
        {
            public Transform Target;
            public float Duration;
            public string TargetId;

            public PointingAction(Transform target, float duration, string targetId)
            {
                Target = target;
                Duration = duration;
                TargetId = targetId;
            }
        }
    }
}
