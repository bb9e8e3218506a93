using System;
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Executes Clara functions received from the LLM.
    /// Supports built-in functions (point, stop_point, trigger_event) and custom function registration.
    /// </summary>
    public class ClaraFunctionExecutor : MonoBehaviour, IClaraFunctionExecutor
    {
        /// <summary>
        /// Singleton instance for global access.
        /// </summary>
        public static ClaraFunctionExecutor Instance { get; private set; }

        [SerializeField]
        [Header("Function Controllers")]
        private ClaraPointingController pointingController;

        [SerializeField]
        [Tooltip("Highlights pointing targets when Clara's avatar is hidden so the avatar-bound pointing controller is unavailable. Auto-created if missing.")]
        private ClaraStandaloneHighlighter standaloneHighlighter;

        /// <summary>
        /// Personal pointing controller from the player's avatar.
        /// Used as fallback when outside stationary Clara zone.
        /// </summary>
        private ClaraPointingController personalPointingController;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        /// <summary>
        /// Delegate for function execution callbacks.
        /// </summary>
        public delegate void FunctionHandler(ClaraFunctionCall function);

        /// <summary>
        /// Registered function handlers.
        /// </summary>
        private Dictionary<string, FunctionHandler> functionHandlers = new Dictionary<string, FunctionHandler>();

        /// <summary>
        /// Event fired when any function is successfully executed.
        /// </summary>
        public event Action<ClaraFunctionCall> OnFunctionExecuted;

        /// <summary>
        /// Event fired when function execution fails.
        /// </summary>
        public event Action<ClaraFunctionCall, string> OnFunctionError;

        #region Unity Lifecycle

        private void Awake()
        {
            // Singleton setup
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[ClaraFunctionExecutor] Multiple instances detected. Destroying duplicate.");
                // Only this component is destroyed, not its GameObject. Instance keeps pointing at
                // the first executor.
                Destroy(this);
                return;
            }
            Instance = this;

            // Auto-find pointing controller if not assigned
            if (pointingController == null)
            {
                pointingController = GetComponent<ClaraPointingController>();
                if (pointingController == null)
                {
                    // GetComponentInChildren also searches deeper descendants, so a controller on
                    // a child avatar is found.
                    pointingController = GetComponentInChildren<ClaraPointingController>();
                }
            }

            // Create the standalone highlighter eagerly if it is missing.
            if (standaloneHighlighter == null)
            {
                standaloneHighlighter = GetComponent<ClaraStandaloneHighlighter>();
                if (standaloneHighlighter == null)
                {
                    // After Awake this field is non-null unless the component is later destroyed,
                    // so the pointing fallback is normally reachable.
                    standaloneHighlighter = gameObject.AddComponent<ClaraStandaloneHighlighter>();
                }
            }

            // Auto-attach the enter_space handler so Clara can fire room transitions.
            if (GetComponent<EnterSpaceClaraHandler>() == null)
            {
                // The GetComponent check keeps repeated Awake calls from stacking duplicate
                // handlers.
                gameObject.AddComponent<EnterSpaceClaraHandler>();
            }

            // Auto-attach the screenshot handler so Clara can capture the player's view.
            if (GetComponent<TakeScreenshotClaraHandler>() == null)
            {
                gameObject.AddComponent<TakeScreenshotClaraHandler>();
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                // Only the registered instance clears the singleton, so a destroyed duplicate
                // leaves the live one in place.
                Instance = null;
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Registers a custom function handler.
        /// </summary>
        /// <param name="functionName">Function name to handle</param>
        /// <param name="handler">Handler delegate</param>
        public void RegisterFunction(string functionName, FunctionHandler handler)
        {
            // Keys are lowercased, so names are case-insensitive. Registering an existing name
            // replaces the previous handler.
            functionHandlers[functionName.ToLowerInvariant()] = handler;
            Log($"Registered function handler: {functionName}");
        }

        /// <summary>
        /// Unregisters a function handler.
        /// </summary>
        /// <param name="functionName">Function name to unregister</param>
        public void UnregisterFunction(string functionName)
        {
            functionHandlers.Remove(functionName.ToLowerInvariant());
            Log($"Unregistered function handler: {functionName}");
        }

        /// <summary>
        /// Unregisters a function handler only if the currently-registered handler equals <paramref name="handler"/>.
        /// Prevents a stale subscriber from removing a handler that a newer one has registered under the same name.
        /// Returns true if the handler was removed.
        /// </summary>
        public bool UnregisterFunction(string functionName, FunctionHandler handler)
        {
            string key = functionName.ToLowerInvariant();
            // Delegate equality compares target and method, so passing a newly created lambda will
            // not match a stored one.
            if (functionHandlers.TryGetValue(key, out FunctionHandler current) && current == handler)
            {
                functionHandlers.Remove(key);
                Log($"Unregistered function handler: {functionName}");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Executes a Clara function.
        /// </summary>
        /// <param name="function">Function to execute</param>
        public void Execute(ClaraFunctionCall function)
        {
            if (function == null)
            {
                Log("Cannot execute null function");
                return;
            }

            string name = function.FunctionName.ToLowerInvariant();
            Log($"Executing function: {name}");

            try
            {
                // Check built-in functions first
                if (ExecuteBuiltInFunction(function))
                {
                    OnFunctionExecuted?.Invoke(function);
                    return;
                }

                // Check custom handlers
                if (functionHandlers.TryGetValue(name, out FunctionHandler handler))
                {
                    // An exception from the handler, or from an OnFunctionExecuted subscriber, is
                    // caught below and reported through OnFunctionError.
                    handler(function);
                    OnFunctionExecuted?.Invoke(function);
                    return;
                }

                // Unknown function
                string errorMsg = $"Unknown function: {name}";
                Log(errorMsg);
                OnFunctionError?.Invoke(function, errorMsg);
            }
            catch (Exception ex)
            {
                string errorMsg = $"Error executing {name}: {ex.Message}";
                Debug.LogError($"[ClaraFunctionExecutor] {errorMsg}");
                OnFunctionError?.Invoke(function, errorMsg);
            }
        }

        /// <summary>
        /// Executes multiple functions in sequence.
        /// </summary>
        /// <param name="functions">Functions to execute</param>
        public void ExecuteAll(IEnumerable<ClaraFunctionCall> functions)
        {
            // Each call has its own try/catch, so one failing function does not stop the rest.
            // Null entries are logged and skipped.
            foreach (var function in functions)
            {
                Execute(function);
            }
        }

        /// <summary>
        /// Stops all ongoing function executions.
        /// </summary>
        public void StopAll()
        {
            // Only the active pointing controller is stopped here. The standalone highlighter is
            // not touched.
            ClaraPointingController activePointing = GetActivePointingController();
            if (activePointing != null)
            {
                activePointing.StopPointing();
            }
            Log("Stopped all functions");
        }

        /// <summary>
        /// Sets a custom pointing controller (e.g., from stationary Clara).
        /// </summary>
        /// <param name="controller">The pointing controller to use</param>
        public void SetPointingController(ClaraPointingController controller)
        {
            // Store personal controller if not already stored
            if (personalPointingController == null && pointingController != null)
            {
                // The personal controller is captured only once, on the first call that finds a
                // controller already set. Later calls never overwrite it.
                personalPointingController = pointingController;
            }

            pointingController = controller;
            Log($"Set pointing controller to: {(controller != null ? controller.name : "null")}");
        }

        /// <summary>
        /// Restores the personal avatar pointing controller.
        /// Called when exiting stationary Clara zone.
        /// </summary>
        public void RestorePersonalPointingController()
        {
            // If nothing was captured, the current controller is kept. The stored one is not
            // cleared, so restoring can be repeated.
            if (personalPointingController != null)
            {
                pointingController = personalPointingController;
                Log($"Restored pointing controller to: {pointingController.name}");
            }
        }

        /// <summary>
        /// Gets list of valid pointing targets (registered context providers).
        /// </summary>
        public List<string> GetValidPointingTargets()
        {
            var targets = new List<string>();

            // Returns an empty list when no context builder exists. Providers with a null or empty
            // TargetId are left out.
            var builder = ClaraContextBuilder.Instance;
            if (builder != null)
            {
                foreach (var provider in builder.RegisteredProviders)
                {
                    if (provider != null && !string.IsNullOrEmpty(provider.TargetId))
                    {
                        targets.Add(provider.TargetId);
                    }
                }
            }

            return targets;
        }

        #endregion

        #region Built-in Functions

        /// <summary>
        /// Executes built-in functions.
        /// </summary>
        private bool ExecuteBuiltInFunction(ClaraFunctionCall function)
        {
            switch (function.FunctionName.ToLowerInvariant())
            {
                case "point":
                    return ExecutePointFunction(function);

                case "stoppoint":
                case "stop_point": // Alternative naming
                    // Always reports success, even when nothing was being pointed at.
                    ExecuteStopPointFunction(function);
                    return true;

                case "trigger_event":
                    return ExecuteTriggerEventFunction(function);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Executes point function.
        /// </summary>
        private bool ExecutePointFunction(ClaraFunctionCall function)
        {
            // A missing target comes back as null and is rejected below along with an empty
            // string.
            string target = function.GetParameter("target", default(string));
            if (string.IsNullOrEmpty(target))
            {
                Log("Cannot point: no target specified");
                OnFunctionError?.Invoke(function, "No target specified");
                return false;
            }

            // When no duration is supplied, 0 is passed through unchanged.
            float duration = function.GetParameterFloat("duration", 0f);

            ClaraPointingController activePointing = GetActivePointingController();
            // A controller on a hidden or disabled avatar fails these checks, which routes
            // pointing to the standalone highlighter.
            if (activePointing != null && activePointing.isActiveAndEnabled && activePointing.gameObject.activeInHierarchy)
            {
                Log($"ExecutePointFunction using pointingController instanceId: {activePointing.GetInstanceID()}");
                bool success = activePointing.QueuePointAt(target, duration);
                if (!success)
                {
                    OnFunctionError?.Invoke(function, $"Target '{target}' not found");
                }
                // Returns true even when the target was not found, so Execute also raises
                // OnFunctionExecuted after this error.
                return true;
            }

            // Avatar unavailable (e.g. Clara's avatar hidden in the direct-chat zone) —
            // fall back to the standalone highlighter so pointing still works.
            if (standaloneHighlighter != null)
            {
                Log($"Avatar unavailable — standalone highlight for '{target}'");
                if (!standaloneHighlighter.HighlightTarget(target, duration))
                {
                    OnFunctionError?.Invoke(function, $"Target '{target}' not found");
                }
                return true;
            }

            Debug.LogWarning("[ClaraFunctionExecutor] Cannot point: avatar unavailable and no standalone highlighter assigned");
            // Returning false lets Execute fall through to custom handlers and then to the
            // unknown-function error.
            return false;
        }

        /// <summary>
        /// Executes stop_point function.
        /// </summary>
        private void ExecuteStopPointFunction(ClaraFunctionCall function)
        {
            ClaraPointingController activePointing = GetActivePointingController();
            if (activePointing != null && activePointing.isActiveAndEnabled && activePointing.gameObject.activeInHierarchy)
            {
                activePointing.StopPointing();
                return;
            }
            // Avatar unavailable — clear any standalone highlight.
            if (standaloneHighlighter != null)
            {
                standaloneHighlighter.StopHighlight();
            }
        }

        /// <summary>
        /// Executes trigger_event function — calls Trigger() on the matching ClaraEventTrigger.
        /// </summary>
        private bool ExecuteTriggerEventFunction(ClaraFunctionCall function)
        {
            string target = function.GetParameter("target", default(string));
            if (string.IsNullOrEmpty(target))
            {
                string msg = "Cannot trigger event: no target specified";
                Log(msg);
                OnFunctionError?.Invoke(function, msg);
                return false;
            }

            var trigger = ResolveTrigger(target);
            if (trigger == null)
            {
                string msg = $"Event trigger '{target}' not found among active triggers";
                Log(msg);
                OnFunctionError?.Invoke(function, msg);
                return false;
            }

            // Value is null when absent and is passed to Trigger as is.
            string value = function.GetParameter("value", default(string));
            Log($"Triggering event: {target} on {trigger.gameObject.name}" + (value != null ? $" with value='{value}'" : ""));
            trigger.Trigger(value);
            return true;
        }

        /// <summary>
        /// Resolves a Clara target ID (e.g. "wall_screen") to a registered <see cref="ClaraEventTrigger"/>.
        /// Tries exact match, then normalized (case/separator-insensitive) TargetId and EventName match,
        /// then a token-overlap fallback so conversational paraphrases ("Wall Display Content") still land.
        /// </summary>
        private static ClaraEventTrigger ResolveTrigger(string targetId)
        {
            if (string.IsNullOrEmpty(targetId)) return null;

            // 1) Exact match on TargetId.
            foreach (var t in ClaraEventTrigger.ActiveTriggers)
            {
                // Exact match is case-sensitive. Among several matches, the first in
                // ActiveTriggers order wins.
                if (t != null && t.TargetId == targetId) return t;
            }

            // 2) Normalized comparison (lowercase, separators stripped).
            string normalized = NormalizeForMatch(targetId);
            foreach (var t in ClaraEventTrigger.ActiveTriggers)
            {
                if (t == null) continue;
                // TargetId or EventName may match. "Wall-Screen" and "wall_screen" both normalize
                // to "wallscreen".
                if (NormalizeForMatch(t.TargetId) == normalized || NormalizeForMatch(t.EventName) == normalized)
                {
                    return t;
                }
            }

            // 3) Token-overlap fallback: pick the trigger whose event name tokens contain or are contained in
            //    the target ID tokens, preferring the closest token count.
            var targetTokens = Tokenize(targetId);
            // A target with no letters or digits yields no tokens, so nothing can match.
            if (targetTokens.Count == 0) return null;

            ClaraEventTrigger best = null;
            int bestScore = int.MaxValue;
            foreach (var t in ClaraEventTrigger.ActiveTriggers)
            {
                if (t == null) continue;
                // The fallback compares only EventName tokens, not TargetId. Triggers with no
                // usable event name are skipped.
                var tokens = Tokenize(t.EventName);
                if (tokens.Count == 0) continue;

                bool allTargetInTrigger = ContainsAllTokens(tokens, targetTokens);
                bool allTriggerInTarget = ContainsAllTokens(targetTokens, tokens);
                // A match needs one token set to contain the other entirely. Partial overlap is
                // not enough.
                if (!(allTargetInTrigger || allTriggerInTarget)) continue;

                // Smaller token-count difference wins, and ties keep the earlier trigger because
                // the comparison is strict. For example, target "Wall Display Content" (3 tokens)
                // against event name "Wall Display" (2 tokens) gives a score of 1.
                int score = Math.Abs(tokens.Count - targetTokens.Count); // smaller is better
                if (score < bestScore)
                {
                    bestScore = score;
                    best = t;
                }
            }

            return best;
        }

        private static string NormalizeForMatch(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Drops every separator and punctuation character. Letters and digits are judged
                // by Unicode category.
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(s)) return tokens;

            var current = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                // Any non-letter or digit ends a token, and runs of separators produce no empty
                // tokens. "Wall_Display-Content" gives "wall", "display", "content".
                if (char.IsLetterOrDigit(c))
                {
                    current.Append(char.ToLowerInvariant(c));
                }
                else if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        private static bool ContainsAllTokens(List<string> haystack, List<string> needles)
        {
            foreach (var n in needles)
            {
                // Duplicate needles are satisfied by a single occurrence in the haystack.
                if (!haystack.Contains(n)) return false;
            }
            return true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Gets the currently active pointing controller.
        /// Prioritizes StationaryClaraManager's zone controller if player is in Stationary Clara's exclusive zone.
        /// </summary>
        private ClaraPointingController GetActivePointingController()
        {
            // Check if StationaryClaraManager is in exclusive zone
            var stationaryManager = StationaryClaraManager.Instance;
            // The zone controller wins only while in the zone and when it exists. Otherwise the
            // stored controller is returned, which may be null.
            if (stationaryManager != null && stationaryManager.IsInStationaryZone)
            {
                var zoneController = stationaryManager.GetActiveZonePointingController();
                if (zoneController != null)
                {
                    return zoneController;
                }
            }

            // Fall back to personal avatar pointing controller
            return pointingController;
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraFunctionExecutor] {message}");
            }
        }

        #endregion
    }
}
