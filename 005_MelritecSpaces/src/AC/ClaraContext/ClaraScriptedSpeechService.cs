using System.Collections.Generic;
using System.Text;
using Melritec.Spaces.Clara.Context;
using UnityEngine;

namespace Melritec.Spaces.AC.ClaraContext
{
    /// <summary>
    /// Sends a scripted, unprompted instruction to Clara, adding chosen scene context, and routes
    /// the reply through the scene's speech clip router.
    /// </summary>
    public class ClaraScriptedSpeechService : MonoBehaviour, Melritec.Spaces.ClaraContext.IClaraScriptedSpeechService
    {
        [SerializeField]
        [Header("Debug")]
        private bool debugMode;

        private const string ScriptedSpeechPreamble =
            "This is a scripted, unprompted moment — the user did not ask anything. "
            + "Respond directly in the user's UI language. "
            + "Keep your response self-contained: you may not have your usual chat history available. "
            + "After this turn, the user may ask follow-up questions about what you said.";

        private const string MinimalSystemPrompt =
            "You are an AI assistant in a scripted authoring moment. "
            + "Follow the instruction in the user's message exactly. "
            + "Do not assume any persona, identity, or backstory beyond what the instruction or runtime context defines.";

        public void Speak(Melritec.Spaces.ClaraContext.ClaraScriptedSpeechRequest request)
        {
            // A whitespace-only instruction counts as empty.
            if (request == null || string.IsNullOrWhiteSpace(request.Instruction))
            {
                Debug.LogWarning("[ClaraScriptedSpeechService] Empty request — ignored.");
                return;
            }

            // Resolve the speech-clip route through whichever router the scene has;
            // Suppress means nothing is delivered.
            var router = FindRouter();
            // Without a router every clip is delivered as Personal.
            var route = router != null ? router.GetSpeechClipTarget(request.SourcePosition) : Melritec.Spaces.ClaraContext.SpeechClipTarget.PersonalClara;
            if (route == Melritec.Spaces.ClaraContext.SpeechClipTarget.Suppress)
            {
                if (debugMode) Debug.Log("[ClaraScriptedSpeechService] Router said Suppress — ignored.");
                return;
            }

            // Heavy dependencies are resolved from the scene.
            var aiService = FindAIService();
            if (aiService == null)
            {
                Debug.LogWarning("[ClaraScriptedSpeechService] No ClaraAIService found in scene — cannot deliver scripted speech.");
                return;
            }

            // Only personal clips touch the avatar and chat; stationary clips go straight to the
            // service.
            if (route == Melritec.Spaces.ClaraContext.SpeechClipTarget.PersonalClara)
            {
                // Apply the visibility rule for personal clips: show Clara
                // unless the user switched the avatar off.
                ApplyVisibilityRuleForPersonalClara();

                // Ensure we're listening for the streaming response. The chat display
                // doesn't need to be open.
                EnsureChatPanelReceivesStreamingResponse(request.OpenChat);
            }
            else if (route == Melritec.Spaces.ClaraContext.SpeechClipTarget.StationaryClara && debugMode)
            {
                Debug.Log("[ClaraScriptedSpeechService] Stationary route — delivering via active ClaraAIService.");
            }

            // Built before caching, because the full runtime text is what gets stored.
            var runtime = BuildRuntimeContext(request);

            // Cache NPC conversations context BEFORE sending the message.
            // This lets Clara reference previously delivered NPC content.
            if (!string.IsNullOrEmpty(request.NpcConversationsContext) ||
                !string.IsNullOrEmpty(request.DynamicData))
            {
                // Stored before sending so this same request can list itself as recallable.
                var cacheLabel = BuildCacheLabel(request);
                Melritec.Spaces.ClaraContext.ClaraResponseContextCache.Store(runtime, cacheLabel);
            }

            // Load recallable contexts from cache
            var cached = Melritec.Spaces.ClaraContext.ClaraResponseContextCache.List();
            Melritec.Spaces.Clara.ClaraGatewayClient.RecallableContext[] recallable = null;
            if (cached.Count > 0)
            {
                // Maps each cached (key, label) pair to a gateway RecallableContext; stays null
                // when the cache is empty.
                recallable = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(cached, e => new Melritec.Spaces.Clara.ClaraGatewayClient.RecallableContext
                    {
                        key = e.Item1,
                        label = e.Item2
                    }));
            }

            // The extended recall category is requested only when NPC conversation context is
            // present.
            var recallCategory = string.IsNullOrEmpty(request.NpcConversationsContext) ? null : "extended";
            bool includeOwnHistory = ((request.Layers & Melritec.Spaces.ClaraContext.ClaraScriptedContextLayers.OwnHistory) != 0);
            // Stationary speech is marked as coming from a global NPC; every other route as from
            // the user.
            var origin = route == Melritec.Spaces.ClaraContext.SpeechClipTarget.StationaryClara
                ? Melritec.Spaces.Clara.ClaraRequestOrigin.Stationary
                : Melritec.Spaces.Clara.ClaraRequestOrigin.Personal;
            // Null lets the service use its default system prompt; otherwise the minimal prompt
            // stops any persona.
            var systemPrompt = request.IncludeDefaultSystemPrompt ? null : MinimalSystemPrompt;

            aiService.ProcessScriptedMessage(request.Instruction, runtime, recallCategory, recallable, includeOwnHistory, origin, systemPrompt);
        }

        /// <summary>
        /// Order: scripted-speech preamble, requested context layers, author data wrapped as XML,
        /// then raw NPC context last.
        /// </summary>
        private string BuildRuntimeContext(Melritec.Spaces.ClaraContext.ClaraScriptedSpeechRequest request)
        {
            var sb = new StringBuilder();

            sb.AppendLine("<scripted_speech>");
            sb.AppendLine(ScriptedSpeechPreamble);
            sb.AppendLine("</scripted_speech>");
            sb.AppendLine();

            // Workspace / Conversation / World / User context as requested.
            var builder = Melritec.Spaces.Clara.Context.ClaraContextBuilder.Instance;
            // A builder failure only drops the layers block, so the speech still goes out.
            if (builder != null && request.Layers != Melritec.Spaces.ClaraContext.ClaraScriptedContextLayers.None)
            {
                string layersBlock = null;
                try
                {
                    layersBlock = builder.BuildScriptedLayers(request.Layers);
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning("[ClaraScriptedSpeechService] Failed to build context layers: " + ex.Message);
                }
                if (!string.IsNullOrEmpty(layersBlock))
                {
                    sb.AppendLine(layersBlock);
                    sb.AppendLine();
                }
            }

            if (!string.IsNullOrEmpty(request.DynamicData))
            {
                sb.AppendLine(Melritec.Spaces.ClaraContext.ClaraContextXml.Wrap("author_data", request.DynamicData));
                sb.AppendLine();
            }

            if (!string.IsNullOrEmpty(request.NpcConversationsContext))
            {
                // Appended as is, since it is expected to be already formatted with ### headings.
                sb.AppendLine(request.NpcConversationsContext);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Count the number of NPC sections in the context string for labeling.
        /// </summary>
        private string BuildCacheLabel(Melritec.Spaces.ClaraContext.ClaraScriptedSpeechRequest request)
        {
            var at = System.DateTime.Now.ToString("HH:mm:ss");
            int npcCount = 0;
            if (!string.IsNullOrEmpty(request.NpcConversationsContext))
            {
                // Count ### Name: sections
                int idx = 0;
                // Counts every "### " occurrence, including any inside NPC text, not only at line
                // starts.
                while ((idx = request.NpcConversationsContext.IndexOf("### ", idx, System.StringComparison.Ordinal)) != -1)
                {
                    npcCount++;
                    // Skips past the 4-char match so the same heading is not counted twice.
                    idx += 4;
                }
            }
            return npcCount > 0
                ? $"Scripted speech at {at} ({npcCount} NPC conversation{(npcCount > 1 ? "s" : "")})"
                : $"Scripted speech at {at}";
        }

        /// <summary>
        /// Apply the visibility rule for inbound Clara responses to a personal speech
        /// clip: show Clara via the first <see cref="Melritec.Spaces.Clara.Avatar.ClaraVisibilityController"/>
        /// found, unless the user switched the avatar off.
        /// </summary>
        private static void ApplyVisibilityRuleForPersonalClara()
        {
            Melritec.Spaces.Clara.Avatar.ClaraVisibilityController ctrl = null;
            var all = Object.FindObjectsOfType<Melritec.Spaces.Clara.Avatar.ClaraVisibilityController>();
            // Takes the first controller returned; which one is first is not defined.
            for (int i = 0; i < all.Length; i++) { ctrl = all[i]; break; }
            if (ctrl == null)
            {
                return;
            }

            // ManualOverrideEnabled is the avatar switch (on = shown with the chat); a user who
            // switched her off keeps her hidden.
            if (ctrl.ManualOverrideEnabled) ctrl.Show();
        }

        private static void EnsureChatPanelReceivesStreamingResponse(bool openChat)
        {
            // Open chat only if explicitly requested.
            if (openChat)
            {
                // Opens only the first closed chat display found; an already-open one is left
                // alone.
                foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    if (mb is Melritec.Spaces.ClaraContext.IClaraChatDisplay display && !display.IsChatOpen)
                    {
                        display.OpenChat();
                        break;
                    }
                }
            }

            // Register listener NOW (before response) so we catch the streamed reply.
            Object.FindObjectOfType<Melritec.Spaces.Clara.ClaraChatManager>()?.StartClaraStreamingMessage();
        }

        private static Melritec.Spaces.ClaraContext.ISpeechClipRouter FindRouter()
        {
            // The first router found in the scene is used; every router exposes
            // the route through the ISpeechClipRouter interface.
            foreach (var mb in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is Melritec.Spaces.ClaraContext.ISpeechClipRouter r) return r;
            }
            return null;
        }

        private static Melritec.Spaces.Clara.ClaraAIService FindAIService()
        {
            return Object.FindObjectOfType<Melritec.Spaces.Clara.ClaraAIService>();
        }
    }
}
