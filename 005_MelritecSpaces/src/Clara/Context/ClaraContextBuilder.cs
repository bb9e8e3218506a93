using System;
using System.Collections.Generic;
using System.Text;
using Melritec.Spaces.ClaraContext;
using Pritatec;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Aggregates context from all registered ClaraContextProvider instances.
    /// Builds the runtime context for Clara AI.
    /// </summary>
    public class ClaraContextBuilder : MonoBehaviour, IClaraContextAggregator
    {
        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static ClaraContextBuilder Instance { get; private set; }

        [Header("Debug")]
        [SerializeField] private bool debugMode;

        [Header("Token Budget")]
        [SerializeField] [Tooltip("Maximum tokens for the runtime context")]
        private int maxContextTokens = 4000;
        [SerializeField] [Tooltip("Approximate characters per token")]
        private float charsPerToken = 4f;

        /// <summary>
        /// These Inspector values only order and trim sections in BuildRuntimeContext.
        /// BuildRuntimeContextParts uses the fixed drop-priority constants below.
        /// </summary>
        [Header("Section Priorities (higher = more important)")]
        [SerializeField] private int stationaryZoneContextPriority = 105;
        [SerializeField] private int userContextPriority = 100;
        [SerializeField] private int workspaceContextPriority = 90;
        [SerializeField] private int learningRecordsContextPriority = 88;
        [SerializeField] private int stepContextPriority = 85;
        [SerializeField] private int focusContextPriority = 80;
        [SerializeField] private int functionContextPriority = 75;

        // Drop priorities used by BuildRuntimeContextParts (lowest is dropped first when over budget)
        private const int FencedDropPriority_Focus = 100;
        private const int FencedDropPriority_FunctionTools = 95;
        private const int FencedDropPriority_StationaryZone = 90;
        private const int FencedDropPriority_UserName = 85;
        private const int FencedDropPriority_Workspace = 80;
        private const int FencedDropPriority_LearningRecords = 78;
        private const int FencedDropPriority_Step = 75;

        private HashSet<ClaraContextProvider> registeredProviders = new HashSet<ClaraContextProvider>();

        // Cached workspace holder for performance
        private ClaraWorkspaceContextHolder cachedWorkspaceHolder;
        private bool workspaceHolderSearched;

        /// <summary>
        /// Register a context provider.
        /// </summary>
        public void RegisterContextProvider(ClaraContextProvider provider)
        {
            // HashSet.Add returns false for a provider that is already registered. Repeated
            // registration is ignored, so the bridges are checked once per provider.
            if (provider != null && registeredProviders.Add(provider))
            {
                Log($"Provider registered: {provider.DisplayName}");
                EnsureInteractionBridge(provider);
                EnsureVRButtonBridge(provider);
                EnsureUISelectableBridge(provider);
            }
        }

        /// <summary>
        /// Ensures that a provider which has an Interactable also has a ClaraInteractionBridge,
        /// so interactions are reported to Clara automatically.
        /// </summary>
        private void EnsureInteractionBridge(ClaraContextProvider provider)
        {
            if (provider.GetComponent<Interactable>() == null)
            {
                return;
            }

            // An existing bridge is kept, so registering again or adding a bridge by hand never
            // creates a duplicate.
            if (provider.GetComponent<ClaraInteractionBridge>() != null)
            {
                return;
            }

            provider.gameObject.AddComponent<ClaraInteractionBridge>();
            Log($"Added interaction bridge to: {provider.DisplayName}");
        }

        /// <summary>
        /// Ensures that a provider which has a VRButton also has a ClaraVRButtonBridge,
        /// so button presses are reported to Clara automatically.
        /// </summary>
        private void EnsureVRButtonBridge(ClaraContextProvider provider)
        {
            if (provider.GetComponent<VRButton>() == null)
            {
                return;
            }

            // An existing bridge is kept, so re-registration never adds a second button bridge.
            if (provider.GetComponent<ClaraVRButtonBridge>() != null)
            {
                return;
            }

            provider.gameObject.AddComponent<ClaraVRButtonBridge>();
            Log($"Added VR button bridge to: {provider.DisplayName}");
        }

        /// <summary>
        /// Ensures that a provider which has a Unity UI Selectable also has a ClaraUISelectableBridge,
        /// so UI interactions (buttons, toggles, sliders, dropdowns, and input fields) are reported to Clara automatically.
        /// </summary>
        private void EnsureUISelectableBridge(ClaraContextProvider provider)
        {
            if (provider.GetComponent<Selectable>() == null)
            {
                return;
            }

            // An existing bridge is kept, so re-registration never adds a second selectable
            // bridge.
            if (provider.GetComponent<ClaraUISelectableBridge>() != null)
            {
                return;
            }

            provider.gameObject.AddComponent<ClaraUISelectableBridge>();
            Log($"Added UI selectable bridge to: {provider.DisplayName}");
        }

        /// <summary>
        /// Unregister a context provider.
        /// </summary>
        public void UnregisterContextProvider(ClaraContextProvider provider)
        {
            // Remove leaves the bridges that were added at registration on the GameObject.
            if (provider != null && registeredProviders.Remove(provider))
            {
                Log($"Provider unregistered: {provider.DisplayName}");
            }
        }

        /// <summary>
        /// The shared workspace context holder for the current space.
        /// Cached for performance - returns null if no holder exists.
        /// </summary>
        public ClaraWorkspaceContext WorkspaceContext => WorkspaceHolder?.WorkspaceContext;

        /// <summary>
        /// The shared workspace context holder (may be null).
        /// Searches scene only once and caches the result. Invalidates cache when holders are added/removed.
        /// </summary>
        public ClaraWorkspaceContextHolder WorkspaceHolder
        {
            // A cached holder is reused only while it is active and enabled. If it has become
            // inactive, the next check fails because the cache is non-null, and the scene is
            // searched again.
            get
            {
                // Return cached holder if still valid
                if (cachedWorkspaceHolder != null && cachedWorkspaceHolder.isActiveAndEnabled)
                {
                    return cachedWorkspaceHolder;
                }

                // If we already searched and found nothing, don't search again
                if (workspaceHolderSearched && cachedWorkspaceHolder == null)
                {
                    return null;
                }

                // Search scene once and cache
                workspaceHolderSearched = true;
                cachedWorkspaceHolder = FindWorkspaceHolderInScene();
                
                if (cachedWorkspaceHolder != null)
                {
                    Log($"Found workspace holder: {cachedWorkspaceHolder.name} ({cachedWorkspaceHolder.WorkspaceContext?.WorkspaceName ?? "no context"})");
                }
                return cachedWorkspaceHolder;
            }
        }

        /// <summary>
        /// Invalidates the cached workspace holder. Call when holders are added/removed from the scene.
        /// </summary>
        public void InvalidateWorkspaceCache()
        {
            cachedWorkspaceHolder = null;
            workspaceHolderSearched = false;
            Log("Workspace cache invalidated");
        }

        /// <summary>
        /// Get all registered context providers.
        /// </summary>
        public IReadOnlyCollection<ClaraContextProvider> RegisteredProviders => registeredProviders;

        /// <summary>
        /// Build the runtime context by aggregating all providers.
        /// Respects token budget with priority-based trimming.
        /// </summary>
        public string BuildRuntimeContext()
        {
            StringBuilder sb = new StringBuilder();
            // The character budget is tokens times characters per token, so the defaults give 4000
            // × 4 = 16000 characters. It is recomputed on every call, so Inspector changes take
            // effect on the next build.
            int maxChars = Mathf.RoundToInt(maxContextTokens * charsPerToken);

            // Check if user is currently in a stationary zone
            StationaryClaraManager stationaryManager = StationaryClaraManager.Instance;
            // Zone state is read once here, so all sections in this build use the same mode.
            bool inStationaryZone = stationaryManager != null && stationaryManager.IsInStationaryZone;

            // Build list of sections with priorities
            List<(int priority, string content)> sections = new List<(int, string)>();

            // Stationary zone context (when inside a zone). Mutually exclusive with the
            // user section.
            if (inStationaryZone)
            {
                string stationary = BuildStationaryZoneSection();
                if (!string.IsNullOrEmpty(stationary))
                {
                    sections.Add((stationaryZoneContextPriority, stationary));
                }
            }

            // The user section is skipped in stationary-zone mode.
            if (!inStationaryZone)
            {
                string userName = ClaraUserContextProvider.Instance?.UserName;
                if (!string.IsNullOrEmpty(userName))
                {
                    // The user block's label is German, matching the other prompt text sent to the
                    // tutor.
                    sections.Add((userContextPriority, ClaraContextXml.Wrap("user", $"Nutzername: {userName}")));
                }
            }

            // Workspace section (shared context + course progress)
            string workspaceSection = BuildWorkspaceSection();
            if (!string.IsNullOrEmpty(workspaceSection))
            {
                sections.Add((workspaceContextPriority, workspaceSection));
            }

            // Learning records section (cached snapshot of the learning records
            // for the current space).
            string learningRecordsSection = BuildLearningRecordsSection();
            if (!string.IsNullOrEmpty(learningRecordsSection))
            {
                sections.Add((learningRecordsContextPriority, learningRecordsSection));
            }

            // Step section — only emitted when a step tracker is present
            string stepSection = ClaraStepTracker.Instance?.BuildContextDescription();
            if (!string.IsNullOrEmpty(stepSection))
            {
                sections.Add((stepContextPriority, stepSection));
            }

            // Focus section — only emitted when a focus tracker is present
            string focusSection = ClaraFocusTracker.Instance?.BuildContextDescription();
            if (!string.IsNullOrEmpty(focusSection))
            {
                sections.Add((focusContextPriority, focusSection));
            }

            // Function tools section
            string toolsSection = ClaraFunctionContextProvider.Instance?.BuildContextDescription();
            if (!string.IsNullOrEmpty(toolsSection))
            {
                sections.Add((functionContextPriority, toolsSection));
            }

            // Sort sections by priority (higher first)
            sections.Sort((a, b) => b.priority.CompareTo(a.priority));

            // Build final context within budget
            foreach (var (priority, section) in sections)
            {
                string prefix = sb.Length > 0 ? Environment.NewLine : string.Empty;
                // The separator is counted before deciding, because Environment.NewLine is one or
                // two characters depending on the platform.
                int totalLength = sb.Length + prefix.Length + section.Length;

                if (totalLength <= maxChars)
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendLine();
                    }

                    sb.Append(section);
                }
                else
                {
                    // Try to fit partial content
                    int remainingChars = maxChars - sb.Length - prefix.Length;
                    // This branch is reached only when the section did not fit, so section.Length
                    // is greater than remainingChars. Requiring more than 100 characters also
                    // keeps remainingChars - 3 positive for Substring. For example, with a 16000
                    // budget, 15800 used and a 2-character newline, 198 remain: 195 characters of
                    // the section plus "..." fill the budget exactly.
                    if (remainingChars > 100) // Only include if we have reasonable space
                    {
                        if (prefix.Length > 0)
                        {
                            sb.AppendLine();
                        }

                        // The three dots count toward the budget, so the result never exceeds
                        // maxChars.
                        sb.Append(section.Substring(0, remainingChars - 3));
                        sb.Append("...");
                    }
                    // Once one section overflows, every lower-priority section is skipped, even a
                    // short one that would still have fitted.
                    break;
                }
            }

            // TrimEnd strips trailing whitespace and newlines from the last section. This can also
            // shorten a section that ended in whitespace.
            string result = sb.ToString().TrimEnd();
            Log($"Built runtime context: {result.Length} chars, ~{EstimateTokens(result)} tokens");

            return result;
        }

        /// <summary>
        /// Build the runtime context as three named buckets matching backend prompt
        /// sections: local_function_tools FIRST, world SECOND, situation THIRD. Each
        /// bucket is a plain string — the backend wraps them with its own directive.
        /// Shares the same building blocks and token budget as <see cref="BuildRuntimeContext"/>.
        /// </summary>
        public Melritec.Spaces.ClaraContext.RuntimeContextParts BuildRuntimeContextParts()
        {
            int maxChars = Mathf.RoundToInt(maxContextTokens * charsPerToken);

            StationaryClaraManager stationaryManager = StationaryClaraManager.Instance;
            // This uses the same zone rule as BuildRuntimeContext: zone text and user name are
            // never both candidates.
            bool inStationaryZone = stationaryManager != null && stationaryManager.IsInStationaryZone;

            // Sections are tagged with the bucket they belong to. When over budget,
            // the lowest-priority sections are dropped first.
            var candidates = new List<(string key, int priority, RuntimeBucket bucket, string content)>();

            // --- local_function_tools bucket (first position) ---
            string toolsSection = ClaraFunctionContextProvider.Instance?.BuildContextDescription();
            if (!string.IsNullOrEmpty(toolsSection))
            {
                candidates.Add(("functionTools", FencedDropPriority_FunctionTools,
                    RuntimeBucket.LocalFunctions, toolsSection));
            }

            // --- world bucket (second position) ---
            if (inStationaryZone)
            {
                string stationary = BuildStationaryZoneSection();
                if (!string.IsNullOrEmpty(stationary))
                {
                    candidates.Add(("stationaryZone", FencedDropPriority_StationaryZone,
                        RuntimeBucket.World, stationary));
                }
            }
            else
            {
                string userName = ClaraUserContextProvider.Instance?.UserName;
                if (!string.IsNullOrEmpty(userName))
                {
                    candidates.Add(("userName", FencedDropPriority_UserName,
                        RuntimeBucket.World, ClaraContextXml.Wrap("user", $"Nutzername: {userName}")));
                }
            }

            string workspaceSection = BuildWorkspaceSection();
            if (!string.IsNullOrEmpty(workspaceSection))
            {
                candidates.Add(("workspace", FencedDropPriority_Workspace,
                    RuntimeBucket.World, workspaceSection));
            }

            string learningRecordsSection = BuildLearningRecordsSection();
            if (!string.IsNullOrEmpty(learningRecordsSection))
            {
                candidates.Add(("learningRecords", FencedDropPriority_LearningRecords,
                    RuntimeBucket.World, learningRecordsSection));
            }

            string stepSection = ClaraStepTracker.Instance?.BuildContextDescription();
            if (!string.IsNullOrEmpty(stepSection))
            {
                candidates.Add(("step", FencedDropPriority_Step,
                    RuntimeBucket.World, stepSection));
            }

            // --- situation bucket (third position) ---
            string focusSection = ClaraFocusTracker.Instance?.BuildContextDescription();
            if (!string.IsNullOrEmpty(focusSection))
            {
                candidates.Add(("focus", FencedDropPriority_Focus,
                    RuntimeBucket.Situation, focusSection));
            }

            // Total-budget enforcement: if all candidates exceed maxChars, drop the
            // lowest-priority section first until the total fits.
            int totalLength = 0;
            foreach (var c in candidates)
            {
                totalLength += c.content.Length;
            }
            // Only the section contents are summed. The blank-line separators that AppendSection
            // adds later are not counted, so the joined buckets can run slightly past maxChars.
            if (totalLength > maxChars)
            {
                var sortedByPriority = new List<(string key, int priority, RuntimeBucket bucket, string content)>(candidates);
                // Ascending order makes the lowest drop priority go first. With the constants
                // above, step (75) goes before learning records (78), workspace (80), and so on,
                // and focus (100) is dropped last.
                sortedByPriority.Sort((a, b) => a.priority.CompareTo(b.priority));

                // Every candidate key is unique, so removing by key removes exactly the sections
                // counted out above.
                var dropped = new HashSet<string>();
                foreach (var c in sortedByPriority)
                {
                    // Whole sections are dropped and nothing is truncated. Dropping stops as soon
                    // as the remaining total fits, so a long low-priority section may be the only
                    // casualty.
                    if (totalLength <= maxChars)
                    {
                        break;
                    }

                    dropped.Add(c.key);
                    totalLength -= c.content.Length;
                    Log($"Runtime context over budget — dropping section '{c.key}' (priority={c.priority})");
                }

                if (dropped.Count > 0)
                {
                    candidates.RemoveAll(c => dropped.Contains(c.key));
                }
            }

            // Emit in bucket order; each bucket is an independent string the backend
            // wraps separately, so no wrapping is done here.
            var localSb = new StringBuilder();
            var worldSb = new StringBuilder();
            var situationSb = new StringBuilder();

            // Output order within each bucket is fixed here and does not depend on the drop
            // priorities. Sections that are absent or were dropped come back null from Find and
            // are skipped.
            AppendSection(localSb, Find("functionTools"));

            AppendSection(worldSb, Find("stationaryZone"));
            AppendSection(worldSb, Find("userName"));
            AppendSection(worldSb, Find("workspace"));
            AppendSection(worldSb, Find("learningRecords"));
            AppendSection(worldSb, Find("step"));

            AppendSection(situationSb, Find("focus"));

            var parts = new Melritec.Spaces.ClaraContext.RuntimeContextParts
            {
                LocalFunctionTools = localSb.ToString().TrimEnd(),
                World = worldSb.ToString().TrimEnd(),
                Situation = situationSb.ToString().TrimEnd(),
            };

            Log($"BuildRuntimeContextParts: local_function_tools={parts.LocalFunctionTools.Length} chars, " +
                $"world={parts.World.Length} chars, situation={parts.Situation.Length} chars");

            return parts;

            // This returns the content of the first candidate with the key, or null when the
            // section was never added or was removed for budget.
            string Find(string key)
            {
                foreach (var c in candidates)
                {
                    if (c.key == key)
                    {
                        return c.content;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Emit the requested context layers, joined with blank lines in the order
        /// <see cref="ClaraScriptedContextLayers.Functions"/> →
        /// <see cref="ClaraScriptedContextLayers.Workspace"/> →
        /// <see cref="ClaraScriptedContextLayers.Session"/> →
        /// <see cref="ClaraScriptedContextLayers.Objects"/>.
        /// </summary>
        public string BuildScriptedLayers(ClaraScriptedContextLayers layers)
        {
            var sb = new StringBuilder();

            // The layers are flags, so several can be combined. They are always emitted in this
            // fixed order, whatever order the caller combined them in.
            if ((layers & ClaraScriptedContextLayers.Functions) != 0)
            {
                AppendSection(sb, ClaraFunctionContextProvider.Instance?.BuildContextDescription());
            }
            if ((layers & ClaraScriptedContextLayers.Workspace) != 0)
            {
                AppendSection(sb, BuildWorkspaceSection());
            }
            if ((layers & ClaraScriptedContextLayers.Session) != 0)
            {
                AppendSection(sb, ClaraSessionContextProvider.Instance?.BuildContextDescription());
            }
            if ((layers & ClaraScriptedContextLayers.Objects) != 0)
            {
                AppendSection(sb, BuildObjectContextSection());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Non-empty sections are separated by one blank line. Null or empty content adds nothing,
        /// not even a separator, so missing layers leave no gaps.
        /// </summary>
        private static void AppendSection(StringBuilder sb, string content)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            if (sb.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine();
            }

            sb.Append(content);
        }

        /// <summary>
        /// Build context for a specific focused object (provides extra detail).
        /// </summary>
        public string BuildFocusedContext(ClaraContextProvider focusedObject)
        {
            // A null focus target falls back to the full budgeted runtime context. A non-null
            // target gets only the platform, the object and the step, and no budget is applied.
            if (focusedObject == null)
            {
                return BuildRuntimeContext();
            }

            StringBuilder sb = new StringBuilder();

            // Platform hint for the focused object's description
            ClaraUserContextProvider userProvider = ClaraUserContextProvider.Instance;
            if (userProvider != null)
            {
                sb.AppendLine($"Plattform: {userProvider.CurrentPlatform}");
                sb.AppendLine();
            }

            sb.AppendLine(ClaraContextXml.Wrap("focused_object", focusedObject.BuildContextDescription()));

            // Add step context if active
            ClaraStepTracker stepTracker = ClaraStepTracker.Instance;
            // Only the step description is used here, not the tracker's full context description
            // used elsewhere.
            if (stepTracker != null && !string.IsNullOrEmpty(stepTracker.CurrentStepDescription))
            {
                sb.AppendLine();
                sb.AppendLine(ClaraContextXml.Wrap("current_step", stepTracker.CurrentStepDescription));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Build the stationary Clara context section.
        /// Returns empty if not inside a stationary zone.
        /// </summary>
        private string BuildStationaryZoneSection()
        {
            StationaryClaraManager stationaryManager = StationaryClaraManager.Instance;
            if (stationaryManager == null || !stationaryManager.IsInStationaryZone)
            {
                // This section is built only inside a zone, so callers get empty text otherwise.
                return string.Empty;
            }

            string stationaryContext = stationaryManager.ActiveZoneStationaryContext;
            if (string.IsNullOrEmpty(stationaryContext))
            {
                // An active zone without stationary text produces no section at all.
                return string.Empty;
            }

            return ClaraContextXml.Wrap("stationary_clara", stationaryContext);
        }

        /// <summary>
        /// Build the workspace section (shared context + course progress).
        /// Empty if no workspace holder.
        /// </summary>
        private string BuildWorkspaceSection()
        {
            ClaraWorkspaceContext workspace = WorkspaceContext;
            if (workspace == null)
            {
                // Without a workspace holder or context, neither workspace text nor course
                // progress is produced.
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            string workspaceDescription = workspace.BuildWorkspaceContextDescription();
            if (!string.IsNullOrEmpty(workspaceDescription))
            {
                // An empty workspace description still lets course progress appear, without a
                // leading blank line.
                sb.Append(workspaceDescription);
            }

            // Append course-progress block (own XML tag, intentionally separate from <workspace>).
            // Empty when no lectures are configured.
            int activeIndex = ClaraStepTracker.Instance?.ActiveLectureIndex ?? ClaraWorkspaceContext.NoActiveLectureIndex;
            HashSet<int> completed = ClaraStepTracker.Instance?.GetCompletedLecturesSet() ?? new HashSet<int>();
            // The course-progress block is built only when lectures exist, and it stays a separate
            // block after the workspace text.
            string courseProgress = workspace.HasLectures
                ? workspace.BuildCourseProgressDescription(activeIndex, completed)
                : string.Empty;
            if (!string.IsNullOrEmpty(courseProgress))
            {
                // The blank line is added only when workspace text came first.
                if (sb.Length > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine();
                }
                sb.Append(courseProgress);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Build the learning-records section from the static <see cref="LearningRecordCache"/>.
        /// Empty when no location is set or the cache holds no records.
        /// </summary>
        private string BuildLearningRecordsSection()
        {
            // Records are skipped entirely when no location is set, even if the cache still holds
            // entries.
            if (string.IsNullOrEmpty(LearningRecordCache.CurrentLocationIdentifier))
            {
                return string.Empty;
            }

            List<LearningRecord> allRecords = LearningRecordCache.GetAll();
            if (allRecords == null || allRecords.Count == 0)
            {
                return string.Empty;
            }

            // Put total_completion first so Clara always sees the overall progress summary immediately,
            // then order the rest by key.
            List<LearningRecord> records = allRecords;
            // This sorts the list returned by GetAll in place. Entries with the total_completion
            // key come first, and the rest follow in ordinal key order. Null records or keys
            // compare as null in CompareOrdinal and are skipped when the lines are written.
            records.Sort((LearningRecord a, LearningRecord b) =>
            {
                bool aSynthetic = a?.key == "total_completion";
                bool bSynthetic = b?.key == "total_completion";
                if (aSynthetic != bSynthetic) return aSynthetic ? -1 : 1;
                return string.CompareOrdinal(a?.key, b?.key);
            });

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<learning_records>");
            // The header tells the model which key is the overall-progress key, matching the
            // ordering rule above.
            sb.AppendLine("Gespeicherter Lernfortschritt des Nutzers für diesen Inhalt (key=total_completion ist der Spezial-Key für den Gesamtfortschritt; alle anderen Keys sind vom Ersteller frei gewählt und entsprechen oft Lektionen):");

            foreach (LearningRecord record in records)
            {
                // Records without a key are never written, even when they hold a score.
                if (record == null || string.IsNullOrEmpty(record.key))
                {
                    continue;
                }
                StringBuilder line = new StringBuilder();
                line.Append("- key=").Append(record.key);
                line.Append(" | completed=").Append(record.completed ? "ja" : "nein");
                // With a max score the line shows "score=7/10". Without one, the score is shown
                // alone and only when it is non-zero, so an unscored record carries no score
                // field.
                if (record.max_score > 0)
                {
                    line.Append(" | score=").Append(record.score).Append('/').Append(record.max_score);
                }
                else if (record.score != 0)
                {
                    line.Append(" | score=").Append(record.score);
                }
                // Surface only custom fields that carry a value.
                if (record.custom_bool) line.Append(" | custom_bool=true");
                if (record.custom_int != 0) line.Append(" | custom_int=").Append(record.custom_int);
                if (record.custom_float != 0f) line.Append(" | custom_float=").Append(record.custom_float);
                if (!string.IsNullOrEmpty(record.custom_string)) line.Append(" | custom_string=").Append(record.custom_string);

                sb.AppendLine(line.ToString());
            }

            sb.Append("</learning_records>");
            return sb.ToString();
        }

        /// <summary>
        /// Build the object context section (all registered providers).
        /// </summary>
        private string BuildObjectContextSection()
        {
            if (registeredProviders.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            foreach (ClaraContextProvider provider in registeredProviders)
            {
                if (provider == null)
                {
                    continue;
                }

                sb.AppendLine($"- {provider.BuildContextDescription()}");
            }

            // Every non-null provider gets one bullet line. The list is not limited by the token
            // budget.
            return ClaraContextXml.Wrap("objects", sb.ToString());
        }

        /// <summary>
        /// Find workspace holder in the currently loaded space.
        /// The first active holder with a context wins.
        /// Holders without a context are remembered as a fallback in case no context-bearing holder exists.
        /// </summary>
        private ClaraWorkspaceContextHolder FindWorkspaceHolderInScene()
        {
            ClaraWorkspaceContextHolder contextlessFallback = null;

            // Inactive holders are skipped. The first active holder with a context is returned at
            // once, and a contextless one is used only if none has a context.
            ClaraWorkspaceContextHolder[] holders = FindObjectsOfType<ClaraWorkspaceContextHolder>();
            foreach (var holder in holders)
            {
                if (!holder.isActiveAndEnabled)
                {
                    continue;
                }

                if (holder.WorkspaceContext != null)
                {
                    return holder;
                }

                if (contextlessFallback == null)
                {
                    contextlessFallback = holder;
                }
            }

            return contextlessFallback;
        }

        /// <summary>
        /// Get context slices for gateway delivery.
        /// </summary>
        public ContextSlices GetContextSlices()
        {
            ContextSlices slices = new ContextSlices();

            // First-class user context
            ClaraUserContextProvider userProvider = ClaraUserContextProvider.Instance;
            if (userProvider != null)
            {
                slices.user_context = userProvider.BuildContextDescription();
            }

            // First-class session context (conversation scope)
            ClaraSessionContextProvider sessionProvider = ClaraSessionContextProvider.Instance;
            if (sessionProvider != null)
            {
                // Without a session provider, session_context keeps its default value.
                slices.session_context = sessionProvider.BuildContextDescription();
            }

            // Object context slices for in-world providers
            List<ClaraContextProvider> providers = new List<ClaraContextProvider>(registeredProviders);
            // The arrays are sized to the provider count. A null provider leaves null at its
            // index, which keeps ids and descriptions aligned by position. The object list only
            // gets lines for non-null providers.
            slices.object_ids = new string[providers.Count];
            slices.object_descriptions = new string[providers.Count];

            StringBuilder objSb = new StringBuilder();
            for (int i = 0; i < providers.Count; i++)
            {
                if (providers[i] == null)
                {
                    continue;
                }

                slices.object_ids[i] = providers[i].TargetId;
                slices.object_descriptions[i] = providers[i].BuildContextDescription();
                objSb.AppendLine($"- {providers[i].DisplayName} (ID: {providers[i].TargetId})");
            }

            // TrimEnd removes the final newline, so the list has no trailing empty line.
            slices.object_list = objSb.ToString().TrimEnd();

            // Behavioral signals from the event emit layer
            ClaraEventStream eventStream = ClaraEventStream.Instance;
            if (eventStream != null)
            {
                // The event stream is included only when an instance exists, and otherwise stays
                // at its default value.
                slices.event_stream = eventStream.BuildContextDescription(1000);
            }

            // Recently visited rooms — backwards navigation candidates
            slices.recent_visits = BuildRecentVisitsDescription();

            // Lecture slices from shared workspace context
            ClaraWorkspaceContext workspaceContext = WorkspaceContext;
            if (workspaceContext != null && workspaceContext.HasLectures)
            {
                int lectureCount = workspaceContext.LectureCount;
                slices.lecture_indices = new string[lectureCount];
                slices.lecture_titles = new string[lectureCount];
                slices.lecture_descriptions = new string[lectureCount];

                for (int i = 0; i < lectureCount; i++)
                {
                    ClaraLectureContext lecture = workspaceContext.GetLecture(i);
                    // Indices are sent as strings, zero-based, matching the positions in the title
                    // and description arrays.
                    slices.lecture_indices[i] = i.ToString();
                    slices.lecture_titles[i] = workspaceContext.GetLectureTitle(i);
                    // A missing lecture still gets an empty element with its index, so the three
                    // lecture arrays keep one entry per index.
                    slices.lecture_descriptions[i] = lecture != null
                        ? lecture.BuildContextDescription(i, "lecture")
                        : $"<lecture index=\"{i}\" />";
                }
            }

            return slices;
        }

        /// <summary>Build the recent-visits prompt block. Empty when no entries.</summary>
        private string BuildRecentVisitsDescription()
        {
            var entries = RecentVisitsStore.GetAll();
            if (entries == null || entries.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // The entries are listed in the order the store returns them. The header tells the
            // model they are newest first and how to go back with enter_space.
            sb.AppendLine("Zuletzt besuchte Raeume (neueste zuerst). Nutze type+identifier mit enter_space, um zurueckzugehen:");
            foreach (var e in entries)
            {
                if (e == null)
                {
                    continue;
                }
                // The visit time is stored as Unix seconds and shown in the device's local time
                // zone, to the minute.
                var when = System.DateTimeOffset.FromUnixTimeSeconds(e.enteredAtUnix).ToLocalTime();
                var line = $"- type={e.type} | identifier={e.identifier} | name={e.name} | besucht={when:yyyy-MM-dd HH:mm}";
                // The asset bundle identifier is appended only when present, so lines without it
                // stay shorter.
                if (!string.IsNullOrEmpty(e.assetBundleIdentifier))
                {
                    line += " | asset_bundle_identifier=" + e.assetBundleIdentifier;
                }
                sb.AppendLine(line);
            }

            return sb.ToString().TrimEnd();
        }

        private int EstimateTokens(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // This is a rough estimate for the log only. For example, 16000 characters at 4 per
            // token is about 4000 tokens. It does not affect trimming.
            return Mathf.RoundToInt(text.Length / charsPerToken);
        }

        /// <summary>
        /// Get a provider by display name.
        /// </summary>
        public ClaraContextProvider GetProviderByName(string displayName)
        {
            foreach (var provider in registeredProviders)
            {
                if (provider != null && provider.DisplayName == displayName)
                {
                    return provider;
                }
            }
            return null;
        }

        protected virtual void OnEnable()
        {
            // A second instance keeps the first as Instance and does not register providers or
            // subscribe to changes.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[ClaraContextBuilder] Multiple instances detected. Only one should exist.", this);
                return;
            }

            Instance = this;

            // Clear cached aggregator in ClaraGatewayClient so it picks up the new instance
            ClaraGatewayClient.ClearCachedAggregator();

            // Force workspace cache invalidation in case a holder was added while we were disabled
            InvalidateWorkspaceCache();
            // Unsubscribing before subscribing keeps a single handler when the component is
            // enabled repeatedly.
            ClaraWorkspaceContextHolder.WorkspaceContextChanged -= InvalidateWorkspaceCache;
            ClaraWorkspaceContextHolder.WorkspaceContextChanged += InvalidateWorkspaceCache;

            // Register all providers from the current space. FindObjectsOfType only
            // returns active GameObjects.
            ClaraContextProvider[] providers = FindObjectsOfType<ClaraContextProvider>();
            // Providers that become active after this point are not picked up here and need
            // RegisterContextProvider.
            foreach (ClaraContextProvider provider in providers)
            {
                RegisterContextProvider(provider);
            }
        }

        protected virtual void OnDisable()
        {
            // The handler is always removed, even on a non-primary instance, so no disabled
            // builder reacts to holder changes.
            ClaraWorkspaceContextHolder.WorkspaceContextChanged -= InvalidateWorkspaceCache;

            // Only the current singleton clears Instance and the cached aggregators. Disabling a
            // duplicate leaves the active one in place.
            if (Instance == this)
            {
                Instance = null;

                // Clear cached aggregator in ClaraContextProvider instances
                ClaraContextProvider.ClearCachedAggregator();
                ClaraGatewayClient.ClearCachedAggregator();
            }
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraContextBuilder] {message}");
            }
        }


        /// <summary>
        /// Which runtime content bucket a section belongs to. Mirrors the backend's
        /// three XML sections: local_function_tools, world, situation.
        /// </summary>
        private enum RuntimeBucket
        {
            LocalFunctions,
            World,
            Situation,
        }
    }
}
