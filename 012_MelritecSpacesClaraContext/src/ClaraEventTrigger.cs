using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Debug = UnityEngine.Debug;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>Typed Unity Event for Int triggers.</summary>
    [System.Serializable]
    public class ClaraIntEvent : UnityEvent<int> { }

    /// <summary>Typed Unity Event for Float triggers.</summary>
    [System.Serializable]
    public class ClaraFloatEvent : UnityEvent<float> { }

    /// <summary>Typed Unity Event for String triggers.</summary>
    [System.Serializable]
    public class ClaraStringEvent : UnityEvent<string> { }

    /// <summary>Typed Unity Event for Bool triggers.</summary>
    [System.Serializable]
    public class ClaraBoolEvent : UnityEvent<bool> { }

    /// <summary>
    /// Attach to any GameObject to make a named event available for Clara to trigger.
    /// Registers the event in the LLM context so Clara can call it directly.
    /// </summary>
    [AddComponentMenu("Clara/Event Trigger")]
    public class ClaraEventTrigger : MonoBehaviour
    {
        /// <summary>Maximum character length for the event description.</summary>
        public const int MaxDescriptionLength = 2000;
        /// <summary>Maximum character length for the event name.</summary>
        public const int MaxEventNameLength = 60;

        /// <summary>
        /// Maps each trigger to its final ID. Unlike the provider cache it stores no base name, so
        /// renames only take effect after InvalidateTargetIdCache, OnValidate or an enable/disable.
        /// </summary>
        static readonly Dictionary<ClaraEventTrigger, string> targetIdCache = new Dictionary<ClaraEventTrigger, string>();
        static bool targetIdCacheDirty = true;

        /// <summary>
        /// FormerlySerializedAs keeps values saved under the old field name.
        /// </summary>
        [FormerlySerializedAs("isActiveForClara"), Tooltip("Controls whether this event appears in Clara's context. Keep off when not needed.")]
        [SerializeField] bool activeInContext;
        [Tooltip("The name Clara uses to reference this event. Leave empty to use the GameObject name.")]
        [SerializeField] string eventName;

        [SerializeField, TextArea(2, 4), Tooltip("Tells Clara when and why to use this event (max 2000 characters)")]
        private string description;
        [SerializeField, Tooltip("The kind of value Clara may pass when triggering. None = no value.")]
        private ClaraEventParameterType parameterType;
        [SerializeField, Tooltip("When this event fires.\n• Speech Position (default): fires when Clara is estimated to be saying the matching word.\n• Instant: fires as soon as the LLM emits the call (token-arrival).\n• End Of Speech: fires after the response audio finishes.")]
        private ClaraEventTriggerTiming triggerTiming;
        [Tooltip("Always invoked when Clara triggers this event, regardless of the selected parameter type.")]
        [SerializeField] private UnityEvent onTriggered;

        [SerializeField] private ClaraIntEvent onTriggeredInt;
        [SerializeField] private ClaraFloatEvent onTriggeredFloat;
        [SerializeField] private ClaraStringEvent onTriggeredString;
        [SerializeField] private ClaraBoolEvent onTriggeredBool;

        private string lastRawValue;
        private int lastIntValue;
        private float lastFloatValue;
        private string lastStringValue = string.Empty;
        private bool lastBoolValue;

        /// <summary>All triggers currently registered with Clara.</summary>
        public static HashSet<ClaraEventTrigger> ActiveTriggers { get; private set; } = new HashSet<ClaraEventTrigger>();

        /// <summary>Invoked whenever Clara triggers any event. Payload is the event's TargetId.</summary>
        public static event System.Action<string> OnEventTriggered;

        /// <summary>Whether this event is registered with Clara's context. Toggle to show or hide it without removing the component.</summary>
        public bool ActiveInContext
        {
            get => activeInContext;
            set
            {
                activeInContext = value;
                UpdateActiveRegistration();
            }
        }

        /// <summary>Obsolete. Use <see cref="ActiveInContext"/> instead.</summary>
        [System.Obsolete("Use ActiveInContext instead.")]
        public bool IsActiveForClara
        {
            get => ActiveInContext;
            set => ActiveInContext = value;
        }

        /// <summary>Returns the configured description.</summary>
        public string Description => description;

        /// <summary>The declared kind of parameter for this event (None when no value is passed).</summary>
        public ClaraEventParameterType ParameterType => parameterType;

        /// <summary>When this event should fire in relation to the response audio.</summary>
        public ClaraEventTriggerTiming TriggerTiming => triggerTiming;

        /// <summary>Last raw string value supplied by Clara for this event (null when no value was passed).</summary>
        public string LastRawValue => lastRawValue;

        /// <summary>Last parsed integer value supplied by Clara.</summary>
        public int LastIntValue => lastIntValue;

        /// <summary>Last parsed float value supplied by Clara.</summary>
        public float LastFloatValue => lastFloatValue;

        /// <summary>Last string token supplied by Clara.</summary>
        public string LastStringValue => lastStringValue;

        /// <summary>Last parsed boolean value supplied by Clara.</summary>
        public bool LastBoolValue => lastBoolValue;

        /// <summary>The name the LLM uses to reference this event.</summary>
        public string EventName => !string.IsNullOrEmpty(eventName) ? eventName : gameObject.name;

        /// <summary>The sanitized ID that the LLM uses to reference this event. Includes a disambiguation suffix when multiple events share the same name.</summary>
        public string TargetId
        {
            get
            {
                // Rebuilds only when marked dirty; a rename at runtime is not detected here.
                if (targetIdCacheDirty)
                    RebuildTargetIdCache();
                if (targetIdCache.TryGetValue(this, out var id))
                    return id;
                // Triggers on inactive objects are left out of the cache and fall back to the
                // unsuffixed sanitized name.
                return SanitizeTargetId(EventName);
            }
        }

        void OnEnable()
        {
            InvalidateTargetIdCache();
            // Checks only the flag, because isActiveAndEnabled already holds inside OnEnable.
            if (activeInContext)
                ActiveTriggers.Add(this);
        }

        void OnDisable()
        {
            ActiveTriggers.Remove(this);
            InvalidateTargetIdCache();
        }

        void OnValidate()
        {
            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
                description = description.Substring(0, MaxDescriptionLength);
            if (!string.IsNullOrEmpty(eventName) && eventName.Length > MaxEventNameLength)
                eventName = eventName.Substring(0, MaxEventNameLength);
            // Also runs when the editor loads or changes values. UpdateActiveRegistration sees
            // isActiveAndEnabled false on disabled objects and removes them.
            InvalidateTargetIdCache();
            UpdateActiveRegistration();
        }

        /// <summary>Triggers the event without a typed value. Safe for events declared with <see cref="ClaraEventParameterType.None"/>.</summary>
        public void Trigger() => Trigger(null);

        /// <summary>
        /// Triggers the event, parsing <paramref name="rawValue"/> according to the configured <see cref="ParameterType"/>.
        /// Always invokes <see cref="onTriggered"/>; also invokes the typed event ("onTriggeredInt", "onTriggeredFloat", etc.)
        /// when the value parses cleanly.
        /// </summary>
        public void Trigger(string rawValue)
        {
            // Records the raw value even when parsing fails, while the typed last values keep
            // their previous successful result.
            lastRawValue = rawValue;

            bool parsed = false;
            int intValue = 0;
            float floatValue = 0f;
            bool boolValue = false;
            // For String triggers a null value is stored and passed on as an empty string.
            string stringRaw = rawValue ?? string.Empty;

            switch (parameterType)
            {
                case ClaraEventParameterType.Int:
                    // Parsing uses the invariant culture, so "3.5" parses the same on every locale
                    // and "3,5" fails as a float.
                    parsed = int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue);
                    if (parsed) lastIntValue = intValue;
                    else Debug.LogWarning($"[ClaraEventTrigger] '{TargetId}': could not parse int from '{rawValue}'.");
                    break;
                case ClaraEventParameterType.Float:
                    parsed = float.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out floatValue);
                    if (parsed) lastFloatValue = floatValue;
                    else Debug.LogWarning($"[ClaraEventTrigger] '{TargetId}': could not parse float from '{rawValue}'.");
                    break;
                case ClaraEventParameterType.String:
                    lastStringValue = stringRaw;
                    parsed = true;
                    break;
                case ClaraEventParameterType.Bool:
                    parsed = TryParseBool(rawValue, out boolValue);
                    if (parsed) lastBoolValue = boolValue;
                    else Debug.LogWarning($"[ClaraEventTrigger] '{TargetId}': could not parse bool from '{rawValue}'.");
                    break;
                case ClaraEventParameterType.None:
                    break;
            }

            // The untyped event fires even when parsing fails; the typed events fire only on
            // success.
            onTriggered?.Invoke();

            if (parsed)
            {
                switch (parameterType)
                {
                    case ClaraEventParameterType.Int:    onTriggeredInt?.Invoke(intValue); break;
                    case ClaraEventParameterType.Float:  onTriggeredFloat?.Invoke(floatValue); break;
                    case ClaraEventParameterType.String: onTriggeredString?.Invoke(stringRaw); break;
                    case ClaraEventParameterType.Bool:   onTriggeredBool?.Invoke(boolValue); break;
                }
            }

            // Fires last, after all UnityEvent listeners have run.
            OnEventTriggered?.Invoke(TargetId);
        }

        /// <summary>XML block describing this event for the LLM context.</summary>
        public string BuildContextDescription()
        {
            var sb = new StringBuilder();
            sb.Append("<trigger-event event-id=\"").Append(ClaraContextXml.EscapeAttribute(TargetId)).Append('"');
            sb.Append(" name=\"").Append(ClaraContextXml.EscapeAttribute(EventName)).Append('"');
            if (parameterType != ClaraEventParameterType.None)
                sb.Append(" value-type=\"").Append(parameterType.ToString().ToLowerInvariant()).Append('"');

            if (string.IsNullOrEmpty(description))
            {
                sb.Append(" />");
            }
            else
            {
                sb.Append('>');
                // The description is written unescaped into the element body, so any '<' or '&' in
                // it reaches the prompt as raw markup.
                sb.Append(description.Trim());
                sb.Append("</trigger-event>");
            }
            return sb.ToString();
        }

        static bool TryParseBool(string raw, out bool value)
        {
            // Null, empty or whitespace input is a parse failure, not a false value.
            if (string.IsNullOrWhiteSpace(raw))
            {
                value = false;
                return false;
            }
            // Accepts true/1/yes and false/0/no, ignoring case and surrounding whitespace.
            // Anything else fails.
            var trimmed = raw.Trim().ToLowerInvariant();
            if (trimmed == "true" || trimmed == "1" || trimmed == "yes") { value = true; return true; }
            if (trimmed == "false" || trimmed == "0" || trimmed == "no") { value = false; return true; }
            value = false;
            return false;
        }

        /// <summary>Forces the target ID cache to be rebuilt on the next access. Call this after modifying event names to ensure IDs are up to date.</summary>
        public static void InvalidateTargetIdCache()
        {
            targetIdCacheDirty = true;
        }

        static void RebuildTargetIdCache()
        {
            targetIdCache.Clear();
            var triggers = FindObjectsOfType<ClaraEventTrigger>()
                .Where(t => t != null && t.gameObject.activeInHierarchy)
                .GroupBy(t => SanitizeTargetId(t.EventName))
                .ToList();

            foreach (var group in triggers)
            {
                var items = group.ToList();
                if (items.Count == 1)
                {
                    targetIdCache[items[0]] = group.Key;
                }
                else
                {
                    // When multiple triggers share the same name, order by hierarchy
                    // path so existing suffixes are preserved after new ones are
                    // spawned (newest siblings get appended at the end).
                    var ordered = items.OrderBy(t => GetHierarchyPath(t.transform)).ToList();
                    // Suffixes start at 1 and are only added to names used by more than one active
                    // trigger.
                    for (int i = 0; i < ordered.Count; i++)
                        targetIdCache[ordered[i]] = $"{group.Key}{i + 1}";
                }
            }

            targetIdCacheDirty = false;
        }

        static string GetHierarchyPath(Transform t)
        {
            var parts = new List<string>();
            while (t != null)
            {
                parts.Add($"{t.name}_{t.GetSiblingIndex()}");
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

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

        void UpdateActiveRegistration()
        {
            // isActiveAndEnabled keeps a disabled component out even when its flag is set.
            if (activeInContext && isActiveAndEnabled)
                ActiveTriggers.Add(this);
            else
                ActiveTriggers.Remove(this);
            InvalidateTargetIdCache();
        }
    }
}
