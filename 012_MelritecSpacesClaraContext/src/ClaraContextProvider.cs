using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Spaces;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Attach to any GameObject to provide contextual information to the LLM.
    /// Allows configuring the object's name and description that will be included
    /// in the AI context when relevant.
    /// </summary>
    [AddComponentMenu("Clara/Context Provider")]
    public class ClaraContextProvider : MonoBehaviour
    {
        /// <summary>Maximum character length for the display name.</summary>
        public const int MaxNameLength = 50;

        /// <summary>Maximum character length for the description.</summary>
        public const int MaxDescriptionLength = 2000;

        /// <summary>
        /// The tooltip limit matches MaxNameLength; OnValidate truncates longer names to 50
        /// characters.
        /// </summary>
        [SerializeField, Tooltip("Human-readable name for this object (max 50 characters, uses GameObject.name if empty)")]
        private string displayName;

        [SerializeField, TextArea(2, 6), Tooltip("Description of what this object is and does (max 1000 characters)")]
        private string description;

        static IClaraContextAggregator cachedAggregator;

        /// <summary>
        /// Maps each provider to the sanitized base name it had at rebuild time and its final ID,
        /// so a later rename can be detected by comparing the base names.
        /// </summary>
        static Dictionary<ClaraContextProvider, (string sanitized, string targetId)> targetIdCache = new Dictionary<ClaraContextProvider, (string sanitized, string targetId)>();
        static bool targetIdCacheDirty = true;

        private SpacesNetworkIdentity spawnableIdentity;

        /// <summary>Returns the configured display name, or the GameObject name if not set.</summary>
        public string DisplayName
        {
            get
            {
                // Network-spawned copies get " #netId" appended, so copies of one prefab differ in
                // DisplayName and usually in their sanitized ID too.
                string baseName = string.IsNullOrEmpty(displayName) ? gameObject.name : displayName;
                if (spawnableIdentity != null)
                    return $"{baseName} #{spawnableIdentity.netId}";
                return baseName;
            }
        }

        /// <summary>Returns the configured description.</summary>
        public string Description => description;

        /// <summary>The sanitized ID that the LLM uses to reference this object (letters, numbers, underscores, dashes only). Includes a disambiguation suffix when multiple objects share the same name.</summary>
        public string TargetId
        {
            get
            {
                string sanitized = SanitizeTargetId(DisplayName);
                // Rebuilds when marked dirty or when this provider's sanitized name no longer
                // matches the cached one. A provider missing from the cache, for example one that
                // is inactive, does not trigger a rebuild.
                if (targetIdCacheDirty || targetIdCache.TryGetValue(this, out var cached) && cached.sanitized != sanitized)
                {
                    RebuildTargetIdCache();
                    targetIdCache.TryGetValue(this, out cached);
                }
                // Falls back to the bare sanitized name when this provider is not in the cache,
                // such as when it is inactive in the hierarchy.
                return cached.targetId ?? sanitized;
            }
        }

        void Awake()
        {
            // Runs once in Awake, so reparenting under a spawnable later does not add the netId
            // suffix.
            spawnableIdentity = GetComponentInParent<SpacesNetworkSpawnable>()?.GetComponent<SpacesNetworkIdentity>();
        }

        void OnValidate()
        {
            if (!string.IsNullOrEmpty(displayName) && displayName.Length > MaxNameLength)
                displayName = displayName.Substring(0, MaxNameLength);
            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
                description = description.Substring(0, MaxDescriptionLength);
        }

        void OnEnable()
        {
            // Invalidates before registering, so the aggregator reads IDs that include this
            // provider in the duplicate grouping.
            InvalidateTargetIdCache();
            var aggregator = FindAggregator();
            aggregator?.RegisterContextProvider(this);
        }

        void OnDisable()
        {
            InvalidateTargetIdCache();
            var aggregator = FindAggregator();
            aggregator?.UnregisterContextProvider(this);
        }

        /// <summary>Builds a context description string for inclusion in AI context, including the display name and target ID.</summary>
        public string BuildContextDescription()
        {
            if (!string.IsNullOrEmpty(description))
                return DisplayName + " (ID: " + TargetId + "): " + description;
            return DisplayName + " (ID: " + TargetId + ")";
        }

        /// <summary>Forces the target ID cache to be rebuilt on the next access. Call this after modifying display names to ensure IDs are up to date.</summary>
        public static void InvalidateTargetIdCache()
        {
            targetIdCacheDirty = true;
        }

        static void RebuildTargetIdCache()
        {
            targetIdCache.Clear();
            // Only active providers take part, so duplicate suffixes can shift when a sibling is
            // enabled or disabled.
            var groups = FindObjectsOfType<ClaraContextProvider>()
                .Where(p => p != null && p.gameObject.activeInHierarchy)
                .GroupBy(p => SanitizeTargetId(p.DisplayName))
                .ToList();

            foreach (var group in groups)
            {
                var providers = group.ToList();
                if (providers.Count == 1)
                {
                    targetIdCache[providers[0]] = (group.Key, group.Key);
                }
                else
                {
                    // When multiple objects share the same name, order by hierarchy
                    // path so that existing suffixes are preserved after new objects
                    // are spawned (newest siblings get appended at the end).
                    var ordered = providers.OrderBy(p => GetHierarchyPath(p.transform)).ToList();
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        targetIdCache[ordered[i]] = ($"{group.Key}", $"{group.Key}{i + 1}");
                    }
                }
            }

            targetIdCacheDirty = false;
        }

        static string GetHierarchyPath(Transform t)
        {
            var parts = new List<string>();
            while (t != null)
            {
                // The sibling index is part of each segment, so siblings with identical names
                // still produce distinct paths.
                parts.Add($"{t.name}_{t.GetSiblingIndex()}");
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Runs of other characters collapse into one underscore, and leading or trailing runs are
        /// dropped. "  Big Red-Box! " becomes "Big_Red-Box", and a null, empty or all-symbol name
        /// becomes "Unknown".
        /// </summary>
        static string SanitizeTargetId(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Unknown";

            var sb = new StringBuilder();
            bool needsSeparator = false;
            foreach (char c in name)
            {
                if (char.IsLetterOrDigit(c) || c == '_' || c == '-')
                {
                    if (needsSeparator && sb.Length > 0)
                        sb.Append('_');
                    needsSeparator = false;
                    sb.Append(c);
                }
                else if (sb.Length > 0)
                {
                    needsSeparator = true;
                }
            }

            var result = sb.ToString();
            return string.IsNullOrEmpty(result) ? "Unknown" : result;
        }

        static IClaraContextAggregator FindAggregator()
        {
            // The cast to UnityEngine.Object uses Unity's null check, so a destroyed aggregator
            // counts as missing and a new scene search is made.
            if ((cachedAggregator as UnityEngine.Object) != null)
                return cachedAggregator;

            cachedAggregator = null;
            // Searches every MonoBehaviour in the scene, which is costly, so the result is cached.
            // If there are several aggregators, only the first one found is used.
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is IClaraContextAggregator a)
                {
                    cachedAggregator = a;
                    return a;
                }
            }

            return null;
        }

        /// <summary>Clears the cached aggregator reference. Call this when the aggregator may have changed.</summary>
        public static void ClearCachedAggregator()
        {
            cachedAggregator = null;
            targetIdCache.Clear();
            targetIdCacheDirty = true;
        }
    }
}
