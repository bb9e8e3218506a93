/*
 * Defines an NPC component that stores identity text, a voice preset, UI and audio references, and
 * a context-layer bit mask. It also relays calls to whatever code assigns its public delegate
 * fields. Those delegates are NonSerialized, so they start out null on each instance and must be
 * wired at runtime. Until then, scripted speech, restart and manual speech log a warning and
 * return, and manual speech also reports through the request's error callback. IsSpeaking raises
 * the talking events only on a real state change, history is fetched through a provider on every
 * call, and name and persona lengths are capped by both the setters and OnValidate.
 */
using System;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Each member is a distinct bit, so layers combine with bitwise OR; for example, Session |
    /// Step = 1 + 4 = 5.
    /// </summary>
    [Flags]
    public enum NPCContextLayers
    {
        None = 0,
        Session = 1 << 0,
        Workspace = 1 << 1,
        Step = 1 << 2,
        Focus = 1 << 3,
        Functions = 1 << 4,
        Objects = 1 << 5,
        EventStream = 1 << 6,
    }

    /// <summary>
    /// Marks a GameObject as an NPC that can talk, listen, and maintain its own conversation history.
    /// Attach this component to any prefab you want the host to treat as a talking NPC. The host hides it
    /// while hosting and clones it as needed to run one conversation per NPC instance.
    /// </summary>
    [AddComponentMenu("Clara/Spaces NPC")]
    public class SpacesNPC : MonoBehaviour, IClaraConversationSource, IClaraScriptedSpeechTarget, IClaraManualSpeechTarget
    {
        [Header("Identity")]
        [SerializeField]
        [Tooltip("Display name for this NPC (e.g. 'Professor Schmidt'). Max 50 characters.")]
        private string npcName = "NPC";

        [SerializeField]
        [Tooltip("Full system prompt for this NPC. Replaces Clara's prompt entirely. Max 5000 characters.")]
        [TextArea(5, 15)]
        private string personaDescription = "";

        [SerializeField]
        [Tooltip("Voice preset name sent to gateway (e.g. 'Aoede'). The gateway maps this to the actual voice.")]
        private string voicePreset = "Aoede";

        public string NpcName => npcName;
        public string PersonaDescription => personaDescription;
        public string VoicePreset => voicePreset;

        [Header("References")]
        [SerializeField]
        [Tooltip("Transform where the input button / world UI will be placed. If not set, defaults to 2m above the NPC.")]
        private Transform worldUIAnchor;

        [SerializeField]
        [Tooltip("Whether the microphone / input world UI is shown. Toggle at runtime via SetMicrophoneUIVisible.")]
        private bool showMicrophoneUI = true;

        [SerializeField]
        [Tooltip("Bottom-center point where text bubbles spawn (newest bubble's bottom edge sits here, older bubbles stack upward). If not set, defaults to ~0.55m above WorldUIAnchor, or ~2.6m above the NPC if neither is set.")]
        private Transform bubbleAnchor;

        [SerializeField]
        [Tooltip("AudioSource used for NPC TTS playback. Positioned on the NPC for 3D spatial audio.")]
        private AudioSource audioSource;

        public Transform WorldUIAnchor => worldUIAnchor;
        public bool ShowMicrophoneUI => showMicrophoneUI;
        public Transform BubbleAnchor => bubbleAnchor;
        public AudioSource AudioSource => audioSource;

        /// <summary>
        /// With no initializer the mask starts as None (0), so no layers are selected until some
        /// are ticked in the inspector.
        /// </summary>
        [SerializeField]
        [Tooltip("Which workspace context layers to include in this NPC's runtime context.")]
        private NPCContextLayers contextLayers;

        public NPCContextLayers ContextLayers => contextLayers;

        // Prevent edits to the inspector from exceeding the limits. OnValidate runs in the editor
        // whenever a value on this component changes — it catches typed-in strings that exceed the limit.
        private const int MaxNameLength = 100;
        private const int MaxPersonaLength = 10000;

        // ── Mutators with length clamp ────────────────────────────────────────

        public void SetNpcName(string value)
        {
            // Null becomes an empty string before the length check. A 130-character name is cut to
            // its first 100 characters, and a shorter one is kept unchanged.
            npcName = value ?? "";
            if (npcName.Length > MaxNameLength)
            {
                npcName = npcName.Substring(0, MaxNameLength);
            }
        }

        public void SetPersonaDescription(string value)
        {
            // Same null-to-empty handling and truncation, applied at 10000 characters.
            personaDescription = value ?? "";
            if (personaDescription.Length > MaxPersonaLength)
            {
                personaDescription = personaDescription.Substring(0, MaxPersonaLength);
            }
        }

        public void SetVoicePreset(string value)
        {
            // Only null is normalized; voice presets have no length cap, unlike name and persona.
            voicePreset = value ?? "";
        }

        // ── Talking events ────────────────────────────────────────────────────
        [SerializeField]
        [Tooltip("Fired when the NPC starts talking (TTS audio begins playing).")]
        private UnityEvent onTalkingStarted = new UnityEvent();

        [SerializeField]
        [Tooltip("Fired when the NPC stops talking (TTS audio finished or was interrupted).")]
        private UnityEvent onTalkingStopped = new UnityEvent();

        [SerializeField]
        [Tooltip("Fired after RestartConversation() clears this NPC's history. Use to reset world UI bubbles or clear chat displays bound to this NPC.")]
        private UnityEvent onConversationRestarted = new UnityEvent();

        public UnityEvent OnTalkingStarted => onTalkingStarted;
        public UnityEvent OnTalkingStopped => onTalkingStopped;
        public UnityEvent OnConversationRestarted => onConversationRestarted;

        /// <summary>
        /// IsListening and IsResponding are plain auto-properties with no side effects, unlike
        /// IsSpeaking.
        /// </summary>
        public bool IsListening { get; set; }

        private bool isSpeaking;
        public bool IsSpeaking
        {
            get => isSpeaking;
            set
            {
                // The early return stops duplicate events: setting true twice fires
                // onTalkingStarted only once.
                if (isSpeaking == value) return;
                isSpeaking = value;
                // Listeners run synchronously inside the setter, before the assignment returns to
                // the caller.
                if (isSpeaking) onTalkingStarted?.Invoke();
                else onTalkingStopped?.Invoke();
            }
        }

        public bool IsResponding { get; set; }

        /// <summary>
        /// Falls back to the GameObject name when npcName is null or empty. After SetNpcName(null)
        /// the field holds "", so the fallback applies. DisplayName is the same value.
        /// </summary>
        public string SourceId => !string.IsNullOrEmpty(npcName) ? npcName : gameObject.name;
        public string DisplayName => SourceId;
        public string PersonaSummary
        {
            get
            {
                if (string.IsNullOrEmpty(personaDescription)) return string.Empty;
                // A 300-character persona returns its first 240 characters plus "…", which is 241
                // characters. A persona of exactly 240 characters is returned unchanged.
                if (personaDescription.Length > 240) return personaDescription.Substring(0, 240) + "…";
                return personaDescription;
            }
        }
        /// <summary>
        /// Calls the provider on every read with no caching; when no provider is wired the result
        /// is an empty array, so this is false.
        /// </summary>
        public bool HasConversation => GetConversationHistory().Length > 0;

        [NonSerialized]
        public Func<ConversationHistoryMessage[]> ConversationHistoryProvider;

        public ConversationHistoryMessage[] GetConversationHistory()
        {
            // A null provider and a provider that returns null both yield the shared empty array,
            // so callers never receive null.
            return ConversationHistoryProvider?.Invoke() ?? Array.Empty<ConversationHistoryMessage>();
        }

        [NonSerialized]
        public Action<ClaraScriptedSpeechRequest> DeliverScriptedSpeechHandler;

        public void DeliverScriptedSpeech(ClaraScriptedSpeechRequest request)
        {
            // Without a wired handler, the request is dropped after a warning and nothing is
            // queued for later.
            if (DeliverScriptedSpeechHandler == null)
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': DeliverScriptedSpeech called but no handler is wired. Is SpacesNPCManager active in the scene?");
                return;
            }
            DeliverScriptedSpeechHandler(request);
        }

        [NonSerialized]
        public Action RestartConversationHandler;

        public void RestartConversation()
        {
            if (RestartConversationHandler == null)
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': RestartConversation called but no handler is wired. Is SpacesNPCManager active in the scene?");
                return;
            }
            // onConversationRestarted fires only after the handler runs. It fires not at all when
            // no handler is wired, or when the handler throws.
            RestartConversationHandler();
            onConversationRestarted?.Invoke();
        }

        [NonSerialized]
        public Action<ClaraManualSpeechRequest> ManualSpeechHandler;

        public void Say(string text)
        {
            // This one-argument overload always appends the spoken text to history.
            Say(text, appendToHistory: true);
        }

        public void Say(string text, bool appendToHistory)
        {
            DeliverManualSpeech(new ClaraManualSpeechRequest { Text = text, AppendToHistory = appendToHistory });
        }

        public void DeliverManualSpeech(ClaraManualSpeechRequest request)
        {
            // Text is checked before the handler, so null or whitespace text reports "Text is
            // empty" even when no handler is wired. A null request is only logged, because there
            // is no callback to notify.
            if (request == null || string.IsNullOrWhiteSpace(request.Text))
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': DeliverManualSpeech called with empty text.");
                request?.OnError?.Invoke("Text is empty");
                return;
            }
            if (ManualSpeechHandler == null)
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': DeliverManualSpeech called but no handler is wired. Is SpacesNPCManager active in the scene?");
                request.OnError?.Invoke("No manual speech handler wired");
                return;
            }
            // The handler receives the same request object and becomes responsible for any success
            // or error callbacks it carries.
            ManualSpeechHandler(request);
        }

        [NonSerialized]
        public Action<bool> MicrophoneUIVisibilityHandler;

        /// <summary>Toggle the input/microphone world UI visibility at runtime.</summary>
        public void SetMicrophoneUIVisible(bool visible)
        {
            // The field is updated even with no handler wired, so ShowMicrophoneUI reflects the
            // last requested state.
            showMicrophoneUI = visible;
            MicrophoneUIVisibilityHandler?.Invoke(visible);
        }

        /// <summary>
        /// Editor-only clamp for values typed into the inspector. Unlike the setters, it leaves
        /// null untouched and does not limit the voice preset.
        /// </summary>
        private void OnValidate()
        {
            if (npcName != null && npcName.Length > MaxNameLength)
            {
                npcName = npcName.Substring(0, MaxNameLength);
            }
            if (personaDescription != null && personaDescription.Length > MaxPersonaLength)
            {
                personaDescription = personaDescription.Substring(0, MaxPersonaLength);
            }
        }
    }
}
