using System;
using System.Text;
using UnityEngine;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Singleton MonoBehaviour that keeps per-hand grab, confirmed hover, gaze and the most recent
    /// interaction, and turns them into German prompt text and deictic resolution. Hand index 0 is
    /// the right hand, 1 the left.
    /// </summary>
    public class ClaraFocusTracker : MonoBehaviour, IClaraFocusProvider
    {
        #region Unity Lifecycle

        protected virtual void OnEnable()
        {
            // A second enabled instance only logs an error and leaves Instance pointing at the
            // first one, so it never receives bridge notifications.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ClaraFocusTracker] Multiple instances detected.", this);
                return;
            }

            Instance = this;
        }

        protected virtual void OnDisable()
        {
            // Only the registered instance clears Instance, so disabling a rejected duplicate does
            // not unregister the active tracker.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion

        #region Singleton

        /// <summary>
        /// Global instance of the ClaraFocusTracker.
        /// </summary>
        public static ClaraFocusTracker Instance { get; private set; }

        #endregion

        #region Events

        public event Action<ClaraContextProvider, int> OnObjectGrabbed;
        public event Action<ClaraContextProvider, int> OnObjectReleased;
        public event Action<ClaraContextProvider> OnHoverChanged;
        public event Action<ClaraContextProvider> OnGazeChanged;

        #endregion

        #region Configuration

        [Header("Configuration")]
        [SerializeField, Tooltip("Time in seconds before hover is registered in context")]
        private float hoverThreshold = 0.5f;

        [SerializeField, Tooltip("Grace period when briefly moving away from hovered object")]
        private float hoverHysteresis = 0.3f;

        [SerializeField, Tooltip("How long recent interaction is valid")]
        private float recentTimeout = 10.0f;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        #endregion

        #region State

        /// <summary>
        /// Two slots, one per hand; every hand index is range-checked against this length.
        /// </summary>
        private ClaraContextProvider[] grabbedObjects = new ClaraContextProvider[2];
        private ClaraContextProvider hoveredObject;
        private ClaraContextProvider pendingHover;
        /// <summary>
        /// Time.time when pendingHover started; compared with hoverThreshold in UpdateHoverState.
        /// </summary>
        private float hoverStartTime;
        /// <summary>
        /// Zero means no exit is pending; any positive Time.time starts the hysteresis countdown.
        /// </summary>
        private float hoverExitTime;
        private ClaraContextProvider gazedObject;
        /// <summary>
        /// Set on confirmed hover and on gaze change, not on grab, because a grab goes through
        /// SetHoveredObject.
        /// </summary>
        private ClaraContextProvider recentInteraction;
        private float recentInteractionTime;

        #endregion

        #region Public Query Methods

        /// <summary>
        /// Get the currently grabbed object for a specific hand.
        /// </summary>
        /// <param name="handIndex">0 = right hand, 1 = left hand</param>
        /// <returns>The grabbed object's context provider, or null if nothing is grabbed</returns>
        public ClaraContextProvider GetGrabbedObject(int handIndex = 0)
        {
            if (handIndex < 0 || handIndex >= grabbedObjects.Length)
                return null;
            return grabbedObjects[handIndex];
        }

        /// <summary>
        /// Get the currently hovered object.
        /// </summary>
        public ClaraContextProvider GetHoveredObject()
        {
            return hoveredObject;
        }

        /// <summary>
        /// Get the currently gazed object.
        /// </summary>
        public ClaraContextProvider GetGazedObject()
        {
            return gazedObject;
        }

        /// <summary>
        /// Get recent interaction if within timeout.
        /// Returns null if no recent interaction or timeout exceeded.
        /// </summary>
        public ClaraContextProvider GetRecentInteraction()
        {
            if (recentInteraction == null)
                return null;

            // With the default 10 s timeout, an interaction at t=3 s still counts at t=13 s and is
            // dropped at t=13.1 s.
            float elapsed = Time.time - recentInteractionTime;
            if (elapsed > recentTimeout)
                return null;

            return recentInteraction;
        }

        /// <summary>
        /// Get last interaction regardless of timeout (for "recently opened" queries).
        /// Returns the provider and time since interaction, or null if never interacted.
        /// </summary>
        public (ClaraContextProvider provider, float timeSince) GetLastInteractionEver()
        {
            // The zero time in the tuple has no meaning; callers must check the provider for null
            // first.
            if (recentInteraction == null)
                return (null, 0f);

            return (recentInteraction, Time.time - recentInteractionTime);
        }

        #endregion

        #region Deictic Reference Resolution

        /// <summary>
        /// Resolve a deictic reference ("this", "there") to a specific ClaraContextProvider.
        /// Priority order:
        /// - "dies"/"das hier"/"es": grabbed > hovered > gazed > recent
        /// - "dort"/"das da": hovered > gaze > none
        /// </summary>
        /// <param name="reference">The deictic word or phrase (e.g., "dies", "das da", "dort")</param>
        /// <returns>Resolved context provider, or null if no match found</returns>
        public ClaraContextProvider ResolveDeictic(string reference)
        {
            if (string.IsNullOrEmpty(reference))
                return null;

            // Matching is substring-based, so any phrase containing "dies" or "dort" matches, such
            // as "diese Lampe". "es" has to be the whole string, because "es" occurs inside many
            // German words.
            string lowerRef = reference.ToLowerInvariant();

            // "dies" / "das hier" / "es" - prefers what user is currently interacting with
            // Check every modality the system tracks: right hand, left hand, mouse/hand hovering,
            // 3D gaze, and recently interacted objects.
            if (lowerRef.Contains("dies") || lowerRef.Contains("das hier") || lowerRef == "es")
            {
                // Priority: right hand > left hand > hovered > gazed > recent
                if (grabbedObjects[0] != null)
                    return grabbedObjects[0];
                // Grab outranks the other modalities because SetHoveredObject in
                // NotifyObjectGrabbed also makes the grabbed object the hovered one.
                if (grabbedObjects[1] != null)
                    return grabbedObjects[1];
                if (hoveredObject != null)
                    return hoveredObject;
                if (gazedObject != null)
                    return gazedObject;
                return GetRecentInteraction();
            }

            // "dort" / "das da" - typically points to hovered object
            if (lowerRef.Contains("das da") || lowerRef.Contains("dort"))
            {
                // Priority: hovered > gaze > None
                if (hoveredObject != null && hoveredObject != grabbedObjects[0] && hoveredObject != grabbedObjects[1])
                    return hoveredObject;
                // Objects held in either hand are excluded, so "das da" never points at something
                // the user holds. If nothing else is focused, the result is null rather than the
                // recent interaction.
                if (gazedObject != null && gazedObject != grabbedObjects[0] && gazedObject != grabbedObjects[1])
                    return gazedObject;
                return null;
            }

            return null;
        }

        #endregion

        #region Interaction Bridge Methods

        /// <summary>
        /// Called by ClaraInteractionBridge when an object is grabbed.
        /// </summary>
        /// <param name="obj">The grabbed GameObject</param>
        /// <param name="handIndex">0 = right, 1 = left</param>
        public void NotifyObjectGrabbed(GameObject obj, int handIndex = 0)
        {
            if (obj == null)
                return;
            if (handIndex < 0 || handIndex >= grabbedObjects.Length)
                return;

            var contextProvider = obj.GetComponent<ClaraContextProvider>();
            if (contextProvider == null)
                return;

            // Clear pending hover since user is interacting
            if (contextProvider == pendingHover)
            {
                // Drops a pending hover on the same object, so UpdateHoverState does not later
                // confirm it a second time.
                pendingHover = null;
            }

            // Clear hover exit timer so grabbed object stays as hovered
            hoverExitTime = 0f;

            // Ensure object is set as hovered
            SetHoveredObject(contextProvider);

            // This replaces whatever this hand held before without raising OnObjectReleased for
            // the old object.
            grabbedObjects[handIndex] = contextProvider;
            Log($"Object grabbed ({(handIndex == 0 ? "right" : "left")}): {contextProvider.DisplayName}");

            OnObjectGrabbed?.Invoke(contextProvider, handIndex);
            ClaraEventStream.Instance?.LogObjectGrabbed(contextProvider, handIndex);
        }

        /// <summary>
        /// Called by ClaraInteractionBridge when an object is released.
        /// </summary>
        /// <param name="obj">The released GameObject</param>
        /// <param name="handIndex">0 = right, 1 = left</param>
        public void NotifyObjectReleased(GameObject obj, int handIndex = 0)
        {
            if (obj == null)
                return;
            if (handIndex < 0 || handIndex >= grabbedObjects.Length)
                return;

            var contextProvider = obj.GetComponent<ClaraContextProvider>();

            // The slot is cleared only when it holds this object or is already empty, so a stale
            // release for another object leaves the current grab intact.
            if (grabbedObjects[handIndex] == contextProvider || grabbedObjects[handIndex] == null)
            {
                grabbedObjects[handIndex] = null;
            }

            // A release from an object without a provider still clears an empty slot, but raises
            // no events.
            if (contextProvider != null)
            {
                Log($"Object released ({(handIndex == 0 ? "right" : "left")}): {contextProvider.DisplayName}");
                OnObjectReleased?.Invoke(contextProvider, handIndex);
                ClaraEventStream.Instance?.LogObjectReleased(contextProvider, handIndex);
            }
        }

        /// <summary>
        /// Called by ClaraInteractionBridge when hover begins.
        /// Uses hysteresis to prevent rapid toggling.
        /// </summary>
        /// <param name="obj">The hovered GameObject</param>
        public void NotifyHoverEnter(GameObject obj)
        {
            if (obj == null)
                return;

            var contextProvider = obj.GetComponent<ClaraContextProvider>();
            if (contextProvider == null)
                return;

            // If already the confirmed hovered object, cancel any pending exit
            if (contextProvider == hoveredObject)
            {
                // Hovering back onto the confirmed object within the hysteresis window cancels the
                // pending exit, so the hover does not flicker.
                hoverExitTime = 0f;
                return;
            }

            // Start tracking as pending hover (uses hoverThreshold from Update)
            if (pendingHover != contextProvider)
            {
                // Repeated enter calls for the same object keep the original start time, so the
                // threshold is not restarted.
                pendingHover = contextProvider;
                hoverStartTime = Time.time;
                Log($"Hover pending: {contextProvider.DisplayName}");
            }
        }

        /// <summary>
        /// Called by ClaraInteractionBridge when hover ends.
        /// Uses hysteresis to prevent rapid toggling.
        /// </summary>
        /// <param name="obj">The previously hovered GameObject</param>
        public void NotifyHoverExit(GameObject obj)
        {
            // A null obj or a missing provider gives null here. That matches a null pendingHover
            // or hoveredObject and clears or starts an exit on them, so both checks are needed.
            var contextProvider = obj?.GetComponent<ClaraContextProvider>();

            // If ending pending hover, clear it immediately (didn't meet threshold)
            if (contextProvider == pendingHover)
            {
                pendingHover = null;
                Log($"Hover pending cleared: {contextProvider?.DisplayName}");
            }

            // If ending confirmed hover, start exit timer (uses hoverHysteresis from Update)
            if (contextProvider == hoveredObject)
            {
                hoverExitTime = Time.time;
                Log($"Hover exit started: {contextProvider?.DisplayName}");
            }
        }

        /// <summary>
        /// Called by ClaraInteractionBridge when 3D gaze (head tracking) focus changes.
        /// Unlike mouse hover, gaze has no hysteresis — it tracks the last thing looked at.
        /// </summary>
        /// <param name="obj">The gazed GameObject, or null if gaze moved off all context providers</param>
        public void NotifyGazeChanged(GameObject obj)
        {
            var contextProvider = obj?.GetComponent<ClaraContextProvider>();
            if (contextProvider != gazedObject)
            {
                // A null gaze clears gazedObject but keeps recentInteraction, so the last object
                // looked at still counts as recent.
                gazedObject = contextProvider;
                if (gazedObject != null)
                {
                    SetRecentInteraction(gazedObject);
                    Log($"Gaze changed: {gazedObject.DisplayName}");
                }
                OnGazeChanged?.Invoke(gazedObject);
            }
        }

        #endregion

        #region Update

        private void Update()
        {
            UpdateHoverState();
        }

        #endregion

        #region Context Building

        /// <summary>
        /// Build context description for Claras system prompt.
        /// Returns empty string if no objects are active.
        /// </summary>
        public string BuildContextDescription()
        {
            var sb = new StringBuilder();
            bool hasContent = false;

            // Get current input mode for modality-specific wording
            var userContext = ClaraUserContextProvider.Instance;
            // Without a user context provider, the single-hand wording is used.
            bool isTwoHands = userContext != null && userContext.CurrentInputMode == ClaraUserContextProvider.InputMode.TwoHands;

            // Grabbed objects (highest priority - user is actively holding these)
            if (isTwoHands)
            {
                // In two-hand mode, show both grabbed objects with hand labels
                if (grabbedObjects[0] != null)
                {
                    sb.AppendLine($"Hält in der rechten Hand: {grabbedObjects[0].BuildContextDescription()}");
                    hasContent = true;
                }
                if (grabbedObjects[1] != null)
                {
                    sb.AppendLine($"Hält in der linken Hand: {grabbedObjects[1].BuildContextDescription()}");
                    hasContent = true;
                }
            }
            else
            {
                // Single-hand mode: show primary (right hand) grabbed object only
                if (grabbedObjects[0] != null)
                {
                    sb.AppendLine($"Hält gerade: {grabbedObjects[0].BuildContextDescription()}");
                    hasContent = true;
                }
            }

            // Hovered (if different from grabbed objects)
            if (hoveredObject != null && hoveredObject != grabbedObjects[0] && hoveredObject != grabbedObjects[1])
            {
                // Wording reflects how the object is being pointed at: controller-hand in two-hand mode, mouse otherwise
                string hoverLabel = isTwoHands ? "Hand schwebt über" : "Maus schwebt über";
                // A grabbed object is also the hovered one, so these checks stop the same object
                // from being listed twice.
                sb.AppendLine($"{hoverLabel}: {hoveredObject.BuildContextDescription()}");
                hasContent = true;
            }

            // Gaze (head tracking): distinct from hover — what the user is currently looking at in 3D space
            if (gazedObject != null
                && gazedObject != grabbedObjects[0] && gazedObject != grabbedObjects[1]
                && gazedObject != hoveredObject)
            {
                // Gaze lists only the display name, unlike the other lines, which use the full
                // context description.
                sb.AppendLine($"Blickt auf: {gazedObject.DisplayName}");
                hasContent = true;
            }

            // Recent interaction (if different from above and within timeout)
            var recent = GetRecentInteraction();
            if (recent != null && recent != grabbedObjects[0] && recent != grabbedObjects[1]
                && recent != hoveredObject && recent != gazedObject)
            {
                // This is measured from the same timestamp GetRecentInteraction used, so the
                // elapsed time stays within recentTimeout.
                float elapsed = Time.time - recentInteractionTime;
                sb.AppendLine($"Zuletzt berührt ({FormatTimeSince(elapsed)}): {recent.BuildContextDescription()}");
                hasContent = true;
            }

            // If no active interactions, show last interaction ever for "recently opened" queries
            if (!hasContent)
            {
                // Reached only when nothing else was written, so this line and the timed "Zuletzt
                // berührt" line are never both output.
                var (lastEver, timeSince) = GetLastInteractionEver();
                if (lastEver != null)
                {
                    // The phrase from FormatTimeSince starts the sentence, for example "vor 3
                    // Minuten hat er zuletzt...".
                    sb.AppendLine($"Der Nutzer interagiert gerade mit keinem Objekt. {FormatTimeSince(timeSince)} hat er zuletzt mit \"{lastEver.DisplayName}\" interagiert.");
                }
                else
                {
                    sb.AppendLine("Der Nutzer interagiert gerade mit keinem Objekt.");
                }
            }

            // Disambiguation hints for deictic references: explain how words like "dies"/"das hier"
            // and "das da"/"dort" map to a concrete object at this moment, so short utterances
            // without an explicit name ("Nenne mir mal", "Mach das an") stay resolvable.
            var diesRef = ResolveDeictic("dies");
            // "das da" is used as the probe because "dort" would resolve the same way; both take
            // the same branch.
            var dortRef = ResolveDeictic("das da");
            string deicticLine = BuildDeicticLine(diesRef, dortRef);
            if (!string.IsNullOrEmpty(deicticLine))
            {
                sb.AppendLine();
                sb.AppendLine(deicticLine);
            }

            // TrimEnd removes the trailing newline from AppendLine. The "no object" sentence is
            // always present, so the result is never empty.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Format time since an interaction as a natural German phrase for the LLM.
        /// </summary>
        private string FormatTimeSince(float seconds)
        {
            if (seconds < 5f)
                return "gerade eben";
            // Rounding can give edge outputs: 59.6 s gives "vor 60 Sekunden" and 3599 s gives "vor
            // 60 Minuten".
            if (seconds < 60f)
                return $"vor {Mathf.RoundToInt(seconds)} Sekunden";
            if (seconds < 3600f)
                return $"vor {Mathf.RoundToInt(seconds / 60f)} Minuten";
            return $"vor {Mathf.RoundToInt(seconds / 3600f)} Stunden";
        }

        /// <summary>
        /// Build a short disambiguation note explaining how the deictic words "dies"/"das hier"
        /// ("this") and "das da"/"dort" ("there") map to concrete objects at this moment.
        /// Helps the LLM resolve word-only follow-ups like "Nenne mir mal" or "Mach das an".
        /// </summary>
        private string BuildDeicticLine(ClaraContextProvider diesRef, ClaraContextProvider dortRef)
        {
            if (diesRef != null && dortRef != null)
                return $"Wenn der Nutzer \"dies\"/\"das hier\" sagt, ist vermutlich \"{diesRef.DisplayName}\" gemeint; mit \"das da\"/\"dort\" eher \"{dortRef.DisplayName}\".";
            if (diesRef != null)
                return $"Wenn der Nutzer \"dies\"/\"das hier\" sagt, ist vermutlich \"{diesRef.DisplayName}\" gemeint.";
            if (dortRef != null)
                return $"Wenn der Nutzer \"das da\"/\"dort\" sagt, ist vermutlich \"{dortRef.DisplayName}\" gemeint.";
            return string.Empty;
        }

        #endregion

        #region Private Helpers

        private void UpdateHoverState()
        {
            // Handle pending hover - confirm hover once threshold is met
            if (pendingHover != null && pendingHover != hoveredObject)
            {
                // With the default 0.5 s threshold, a hover starting at t=2.0 s is confirmed on
                // the first frame at or after t=2.5 s.
                float hoverDuration = Time.time - hoverStartTime;
                if (hoverDuration >= hoverThreshold)
                {
                    SetHoveredObject(pendingHover);
                }
            }

            // Handle hover exit with hysteresis
            if (hoveredObject != null && hoveredObject != pendingHover && hoverExitTime > 0)
            {
                float timeSinceExit = Time.time - hoverExitTime;
                // With the default 0.3 s, an exit at t=5.0 s clears the hover on the first frame
                // after t=5.3 s.
                if (timeSinceExit > hoverHysteresis)
                {
                    SetHoveredObject(null);
                    hoverExitTime = 0f;
                }
            }
        }

        private void SetHoveredObject(ClaraContextProvider provider)
        {
            // Setting the same provider again is a no-op, so the recent timestamp and the events
            // are not refreshed.
            if (hoveredObject != provider)
            {
                hoveredObject = provider;
                if (hoveredObject != null)
                {
                    SetRecentInteraction(hoveredObject);
                    Log($"Hover confirmed: {hoveredObject.DisplayName}");
                    ClaraEventStream.Instance?.LogObjectHovered(hoveredObject);
                }
                else
                {
                    Log("Hover cleared");
                }
                OnHoverChanged?.Invoke(hoveredObject);
            }
        }

        private void SetRecentInteraction(ClaraContextProvider provider)
        {
            recentInteraction = provider;
            recentInteractionTime = Time.time;
        }

        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[ClaraFocusTracker] {message}");
        }

        #endregion
    }
}
