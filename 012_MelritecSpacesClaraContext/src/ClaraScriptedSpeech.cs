/*
 * Sends an authored instruction to be spoken, either by a target NPC or by whatever scene
 * component implements IClaraScriptedSpeechService. Trigger first passes a token bucket that every
 * instance in the process shares, then checks the instruction. It then packs the inspector
 * settings, DynamicData, the component's world position and an optional Markdown digest of NPC
 * conversations into a ClaraScriptedSpeechRequest and hands it off. The NPC digest is rebuilt on
 * each call by scanning the scene for IClaraConversationSource components, and the delivery
 * service is also looked up fresh each time. The started and completed events fire immediately
 * before and after the hand-off call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// scriptedSpeech — Clara (or a target NPC) receives an authored instruction at a scripted
    /// moment and speaks the generated response (typically as a rubric judgment).
    ///
    /// - Instruction-first: Clara's default system prompt is off by default; opt in per component via the IncludeDefaultSystemPrompt toggle.
    /// - NPC context: include all NPC conversations in scene, none, or a selected-by-source-ID list
    /// - Context configuration: the author chooses which context layers to include; DynamicData is passed along with the request
    /// - Global token bucket (3 tokens, one refilled every 20 s) as a safety net against spam
    /// - Delivery through a target NPC if set, otherwise through the scene's IClaraScriptedSpeechService
    /// </summary>
    [AddComponentMenu("Clara/Scripted Speech")]
    public class ClaraScriptedSpeech : MonoBehaviour
    {
        /// <summary>Which NPC conversations to include as additional context.</summary>
        public enum NpcSelectionMode
        {
            /// <summary>No NPC conversations.</summary>
            None,
            /// <summary>All conversation sources found in the scene.</summary>
            AllInScene,
            /// <summary>Only NPCs matching the configured Source Ids.</summary>
            BySourceId
        }

        /// <summary>
        /// Blank or whitespace-only text makes Trigger drop the request with a warning.
        /// </summary>
        [TextArea(4, 12)]
        [Tooltip("What Clara should say or do. For an evaluation, write the rubric here.")]
        [SerializeField] private string instruction;

        /// <summary>
        /// Copied as-is into the request; the default enables only Session and Functions.
        /// </summary>
        [Tooltip("Which Clara context layers to include. Own History is off by default; the response is still written back so the user can ask follow-ups.")]
        [SerializeField] private ClaraScriptedContextLayers layers =
            ClaraScriptedContextLayers.Session | ClaraScriptedContextLayers.Functions;

        [SerializeField]
        [Tooltip("Whether to include NPC conversation transcripts. Empty conversations are always surfaced — Clara decides what to make of them.")]
        private NpcSelectionMode npcSelection = NpcSelectionMode.None;

        /// <summary>
        /// Duplicate ids are harmless because they are collected into a set; a null or empty array
        /// yields no NPC context at all, not every NPC.
        /// </summary>
        [SerializeField]
        [Tooltip("When NPC Selection is By Source Id, the Source Id of each NPC to include.")]
        private string[] npcSourceIds;

        [Tooltip("If on, Clara's default system prompt (her full persona) is used. Off by default: only your instruction and the runtime-context preamble guide the response. Ignored when Target NPC is set — the NPC always uses its own persona.")]
        [SerializeField] private bool includeDefaultSystemPrompt = false;

        /// <summary>
        /// If the object has no IClaraScriptedSpeechTarget component, Trigger logs a warning and
        /// delivers through the scene service instead.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional. If set to a GameObject with a component implementing IClaraScriptedSpeechTarget (e.g. a SpacesNPC), the scripted speech is delivered through that target's own AI service / voice / history instead of Clara. Leave empty to route to Clara (default).")]
        private GameObject targetNpc = null;

        [SerializeField]
        [Tooltip("If on, the Clara chat panel opens when the speech is delivered so the response is visible even with the avatar hidden. Off: the response still lands in the chat history but the panel is left as-is. Ignored when Target NPC is set.")]
        private bool openChat = true;

        /// <summary>
        /// Trigger invokes these with ?., so a null field just skips the event; the public
        /// properties below create one on first access.
        /// </summary>
        [SerializeField] private UnityEvent onSpeechStarted;
        [SerializeField] private UnityEvent onSpeechCompleted;
        /// <summary>
        /// Not serialized, so code must set it before Trigger; it is copied into the request
        /// unchanged, and null stays null.
        /// </summary>
        [NonSerialized] public string DynamicData = null;

        // Global token bucket, shared across all components (per process)
        public const int BucketCapacity = 3;
        public const float TokenRefillSeconds = 20f;
        /// <summary>
        /// Static, so every instance and every scene in the process draws from the same pool; it
        /// starts full and can hold fractional tokens between refills.
        /// </summary>
        private static float tokens = BucketCapacity;
        /// <summary>
        /// Time.time of the last refill; because it starts at zero, the first call credits all
        /// elapsed play time, which the cap then limits to three tokens.
        /// </summary>
        private static float lastRefillTime = 0f;

        public UnityEvent OnSpeechStarted
        {
            // Creates the event lazily so listeners can be added from code even when no serialized
            // instance exists.
            get { return onSpeechStarted ?? (onSpeechStarted = new UnityEvent()); }
        }

        public UnityEvent OnSpeechCompleted
        {
            get { return onSpeechCompleted ?? (onSpeechCompleted = new UnityEvent()); }
        }

        public string Instruction { get { return instruction; } set { instruction = value; } }
        public bool IncludeDefaultSystemPrompt { get { return includeDefaultSystemPrompt; } set { includeDefaultSystemPrompt = value; } }
        public bool OpenChat { get { return openChat; } set { openChat = value; } }
        public GameObject TargetNpc { get { return targetNpc; } set { targetNpc = value; } }

        /// <summary>
        /// Refills in proportion to elapsed time, then spends one whole token. Example: with 0.5
        /// tokens and 10 s since the last call, 0.5 + 10 / 20 = 1.0, so the call passes and leaves
        /// 0; a call 4 s later has only 0.2 and is refused.
        /// </summary>
        private static bool TryConsumeToken()
        {
            float now = Time.time;
            tokens = Mathf.Min(BucketCapacity, tokens + (now - lastRefillTime) / TokenRefillSeconds);
            // Updated on every call, including refused ones, so elapsed time is never credited
            // twice.
            lastRefillTime = now;
            if (tokens < 1f)
            {
                return false;
            }
            tokens -= 1f;
            return true;
        }

        /// <summary>Issues the evaluation. For SDK/Playground usage; FSM nodes use ClaraScriptedSpeechFSMAction.</summary>
        public void Trigger()
        {
            // The bucket is checked before the instruction, so a request dropped for an empty
            // instruction has still used a token.
            if (!TryConsumeToken())
            {
                Debug.LogWarning("[ClaraScriptedSpeech] '" + name + "': dropped — global token bucket exhausted.");
                return;
            }
            if (string.IsNullOrWhiteSpace(instruction))
            {
                Debug.LogWarning("[ClaraScriptedSpeech] '" + name + "': dropped — instruction is empty.");
                return;
            }
            // SourcePosition is this component's world position at trigger time; the NPC context
            // string is built here, before a delivery path is chosen.
            var request = new ClaraScriptedSpeechRequest
            {
                Instruction = instruction,
                DynamicData = DynamicData,
                NpcConversationsContext = BuildNpcConversationsContext(),
                Layers = layers,
                SourcePosition = transform.position,
                IncludeDefaultSystemPrompt = includeDefaultSystemPrompt,
                OpenChat = openChat
            };

            if (targetNpc != null)
            {
                // GetComponent with an interface type finds any component on that object that
                // implements it.
                var target = targetNpc.GetComponent<IClaraScriptedSpeechTarget>();
                if (target != null)
                {
                    // Both events fire synchronously around the call, so Completed marks the
                    // hand-off, not the end of the spoken response.
                    onSpeechStarted?.Invoke();
                    target.DeliverScriptedSpeech(request);
                    onSpeechCompleted?.Invoke();
                }
                else
                {
                    Debug.LogWarning("[ClaraScriptedSpeech] '" + name + "': Target NPC '" + targetNpc.name
                        + "' has no IClaraScriptedSpeechTarget component — falling back to Clara.");
                    // Fall through to Clara
                    var svc = FindService();
                    if (svc == null)
                    {
                        Debug.LogWarning("[ClaraScriptedSpeech] No IClaraScriptedSpeechService available — scripted speech cannot be delivered.");
                        return;
                    }
                    onSpeechStarted?.Invoke();
                    svc.Speak(request);
                    onSpeechCompleted?.Invoke();
                }
                // Returning here keeps the Clara path below from running again after either
                // branch.
                return;
            }

            // Reached only when no target object is assigned.
            var service = FindService();
            if (service == null)
            {
                Debug.LogWarning("[ClaraScriptedSpeech] No IClaraScriptedSpeechService available — scripted speech cannot be delivered.");
                return;
            }
            onSpeechStarted?.Invoke();
            service.Speak(request);
            onSpeechCompleted?.Invoke();
        }

        /// <summary>
        /// Builds a Markdown section with one "###" heading per source, showing its display name
        /// and id, followed by the persona summary and one "- **role:** content" bullet per
        /// message. Returns null for mode None, an empty id list or no matching sources, which
        /// leaves NpcConversationsContext null.
        /// </summary>
        private string BuildNpcConversationsContext()
        {
            if (npcSelection == NpcSelectionMode.None)
            {
                return null;
            }
            // Passing true includes components on inactive objects, so NPCs that are currently
            // hidden are still listed.
            var sources = FindObjectsOfType<MonoBehaviour>(true).OfType<IClaraConversationSource>().ToList();
            if (npcSelection == NpcSelectionMode.BySourceId)
            {
                if (npcSourceIds == null || npcSourceIds.Length == 0)
                {
                    return null;
                }
                var allowed = new HashSet<string>(npcSourceIds);
                // Matching uses the exact, case-sensitive SourceId; listed ids with no matching
                // source are simply absent from the output.
                sources = sources.Where(s => allowed.Contains(s.SourceId)).ToList();
            }
            if (sources.Count == 0)
            {
                return null;
            }
            var sb = new StringBuilder();
            sb.AppendLine("## NPC Conversations");
            sb.AppendLine();
            foreach (var source in sources)
            {
                sb.Append("### ").Append(source.DisplayName).Append(" (id: ").Append(source.SourceId).AppendLine(")");
                if (!string.IsNullOrEmpty(source.PersonaSummary))
                {
                    sb.AppendLine(source.PersonaSummary);
                }
                sb.AppendLine();
                var history = source.GetConversationHistory();
                if (history == null || history.Length == 0)
                {
                    // Sources without history still get a section with this placeholder line, so
                    // the reader can see the NPC was never spoken to.
                    sb.AppendLine("_(no conversation — the user did not speak with this NPC)_");
                }
                else
                {
                    foreach (var msg in history)
                    {
                        sb.Append("- **").Append(msg.Role).Append(":** ").AppendLine(msg.Content);
                    }
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first active component that implements the interface; without
        /// includeInactive, inactive objects are skipped, and Unity's search order decides which
        /// service wins when several exist.
        /// </summary>
        private static IClaraScriptedSpeechService FindService()
        {
            // Any component implementing IClaraScriptedSpeechService in the scene.
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is IClaraScriptedSpeechService svc)
                {
                    return svc;
                }
            }
            return null;
        }
    }
}
