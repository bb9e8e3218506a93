using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Main service for managing Clara AI interactions
    /// Handles conversation history, API calls, and response processing
    /// </summary>
    public class ClaraAIService : MonoBehaviour
    {
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        // Gateway client
        private ClaraGatewayClient gatewayClient;

        // Conversation state (persisted by IClaraConversationLogger if available)
        private IClaraConversationLogger conversationLogger;

        // Events
        public event Action<string> OnTokenReceived;
        public event Action<string> OnResponseComplete;
        public event Action<string> OnError;
        public event Action<bool> OnRagDecision;
        public event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;
        public event Action<string, string, ClaraFunctionMark[]> OnAudioChunkReceived;
        public event Action OnAudioComplete;
        public event Action OnMessageEnd;

        // TTS state (set by ClaraTTSController)
        private bool ttsEnabled = false;

        /// <summary>
        /// Configure whether the gateway should synthesize TTS audio for AI responses
        /// </summary>
        public void SetTTSEnabled(bool enabled)
        {
            ttsEnabled = enabled;
        }

        /// <summary>
        /// Whether TTS audio generation is currently active
        /// </summary>
        public bool IsTTSEnabled => ttsEnabled;

        // Handle for in-flight request
        private Coroutine activeRequestCoroutine;
        /// <summary>
        /// Every coroutine and callback captures its own copy of this value. Events fire only while
        /// that copy still matches the current value.
        /// </summary>
        private int currentRequestId = 0;  // Incremented on each new request to ignore stale responses

        /// <summary>
        /// Origin of the currently in-flight request, or null when nothing is active. Assigned
        /// by the public entry points on each new request. Callers (today only SevenSpeakersIntegration)
        /// read this in OnError to decide whether to surface the error to the player or swallow it as
        /// background-noise.
        /// </summary>
        public ClaraRequestOrigin? ActiveRequestOrigin { get; private set; }

        /// <summary>
        /// When true, request exchanges are not written to the conversation history
        /// (AddUserMessage/AddAssistantMessage are skipped for each request). Used by the phone's
        /// quick-NPC system so its fast instruction-style exchanges don't bloat the main Clara
        /// conversation history.
        /// </summary>
        public bool SuppressHistoryUpdates { get; set; } = false;

        private void Awake()
        {
            // Auto-discover gateway config and conversation logger
            IClaraGatewayConfig gatewayConfig = null;
            // FindObjectsOfType returns only active objects. The first match of each interface
            // wins, and the scan stops once both have been found.
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                if (gatewayConfig == null && mb is IClaraGatewayConfig gc)
                    gatewayConfig = gc;
                if (conversationLogger == null && mb is IClaraConversationLogger cl)
                    conversationLogger = cl;

                if (gatewayConfig != null && conversationLogger != null)
                    break;
            }

            // Initialize Gateway client
            if (gatewayConfig != null && !string.IsNullOrEmpty(gatewayConfig.ClaraGatewayUrl))
            {
                // The lambdas read the captured config on each call, so backend URL, user, content
                // and workspace values reflect their state at request time, not at Awake.
                var capturedConfig = gatewayConfig;
                gatewayClient = new ClaraGatewayClient(
                    gatewayUrl: gatewayConfig.ClaraGatewayUrl,
                    gatewayApiKey: gatewayConfig.ClaraGatewayApiKey,
                    userIdentity: ClaraUserIdentity.GetOrCreate(),
                    debugMode: debugMode,
                    spacesBackendUrlProvider: () => capturedConfig?.SpacesBackendUrl,
                    spacesUserUuidProvider: () => capturedConfig?.SpacesUserUuid,
                    contentIdProvider: () => capturedConfig?.CurrentContentId,
                    workspaceIdProvider: () => capturedConfig?.CurrentWorkspaceId
                );
            }
            else
            {
                Debug.LogError("[ClaraAIService] No IClaraGatewayConfig found or gateway URL is empty!");
                // Returning here skips logger discovery reporting, and gatewayClient stays null.
                // RequestTTS checks for that case.
                return;
            }

            // Conversation logger is optional — if none registered, history just won't persist
            if (conversationLogger == null)
            {
                // Without a logger, history calls become no-ops and ConversationLength reports 0.
                Debug.LogWarning("[ClaraAIService] No IClaraConversationLogger found. " +
                    "Conversation history will not persist.");
            }
        }

        /// <summary>
        /// Process a user message with full conversation context.
        /// The optional <paramref name="origin"/> tags the request so subscribers (e.g.
        /// SevenSpeakersIntegration) can route errors/lifecycle decisions by intent rather than by
        /// coroutine reference. Defaults to <see cref="ClaraRequestOrigin.Personal"/>.
        /// </summary>
        public void ProcessMessage(string userMessage, ClaraRequestOrigin origin = ClaraRequestOrigin.Personal)
        {
            // Cancel any existing request
            CancelCurrentRequest();

            // Increment request ID for THIS new request
            currentRequestId++;
            ActiveRequestOrigin = origin;

            // The coroutine is given the id value as it stands now, not a reference to the field.
            activeRequestCoroutine = StartCoroutine(ProcessMessageCoroutine(userMessage, currentRequestId));
        }

        /// <summary>
        /// Short scripted-speech path (e.g. the phone's quick-NPC delivery) that bypasses the
        /// main conversation coroutine's agent-wrapping and recall-context machinery but still
        /// exercises the extension protocol, so ECA actions and avatar bridge events
        /// (audio+marks+END) continue to fire for this exchange.
        /// </summary>
        /// <param name="instruction">The raw user-facing "speak this" prompt to send.</param>
        /// <param name="runtimeContextOverride">Runtime context block to attach (quick-NPC persona, etc).</param>
        /// <param name="contextMode">クライアント宣言のcursor_context mode（None/Standard/Recall/External）。非Noneならcursor_context flagとして全文を送る。</param>
        /// <param name="recallableContexts">recall対象として広告するResponse-scoped key一覧。</param>
        /// <param name="includeOwnHistory">true = gateway履歴も送る（follow-up用）、false = stateless（独立した発話用）。</param>
        /// <param name="origin">Origin tag; quick-NPC replies pass ClaraRequestOrigin.QuickNpc.</param>
        /// <param name="systemPrompt">Trusted Unity-side system prompt for the scripted message.</param>
        public void ProcessScriptedMessage(
            string instruction,
            string runtimeContextOverride,
            string contextMode = null,
            ClaraGatewayClient.RecallableContext[] recallableContexts = null,
            bool includeOwnHistory = false,
            ClaraRequestOrigin origin = ClaraRequestOrigin.Personal,
            string systemPrompt = null)
        {
            CancelCurrentRequest();

            currentRequestId++;
            ActiveRequestOrigin = origin;

            // This uses the same cancel-then-increment order as ProcessMessage, so a scripted line
            // always supersedes an in-flight conversation reply.
            activeRequestCoroutine = StartCoroutine(ProcessScriptedMessageCoroutine(
                instruction, runtimeContextOverride, contextMode, recallableContexts, includeOwnHistory, currentRequestId, systemPrompt));
        }

        /// <summary>
        /// Cancel the current AI request (if any)
        /// </summary>
        public void CancelCurrentRequest()
        {
            if (activeRequestCoroutine != null)
            {
                StopCoroutine(activeRequestCoroutine);
                activeRequestCoroutine = null;
            }
            // Increment request ID to mark any in-flight request as stale
            currentRequestId++;
            // Cleared here, and then set again by the entry points immediately after they call
            // this method.
            ActiveRequestOrigin = null;
        }

        private IEnumerator ProcessMessageCoroutine(string userMessage, int requestId, string recalledRuntimeContext = null, bool isRecallFollowUp = false)
        {
            if (debugMode)
                Debug.Log($"[ClaraAIService] Processing message (request {requestId}, origin {ActiveRequestOrigin}, recallFollowUp={isRecallFollowUp}): {userMessage}");

            string fullResponse = "";
            bool responseComplete = false;
            string responseError = null;

            // Get conversation history for API
            List<ChatMessage> historyForAPI = new List<ChatMessage>();
            // The stored history is copied into new ChatMessage objects for this request. The
            // current user message is not included; it is stored only after a successful reply.
            var storedHistory = conversationLogger?.GetMessagesForAPI();
            if (storedHistory != null)
            {
                foreach (var msg in storedHistory)
                {
                    historyForAPI.Add(new ChatMessage(msg.Role, msg.Content));
                }
            }

            // On a recall follow-up we must not advertise available recall keys, otherwise
            // Clara could loop by requesting another recall on the recalled context.
            // The gateway reconstructs its own instruction-style guidance from response-scoped
            // context sent this turn, so no Unity-side instruction block is prepended here.
            ClaraGatewayClient.RecallableContext[] recallableContext = null;
            if (!isRecallFollowUp)
            {
                // Recall keys are advertised only when the cache holds at least one entry. With an
                // empty cache the field stays null and nothing is sent.
                var recallable = ClaraResponseContextCache.List();
                if (recallable.Count > 0)
                {
                    // Tuple Item1 becomes the key and Item2 the label shown to the model.
                    recallableContext = new ClaraGatewayClient.RecallableContext[recallable.Count];
                    for (int i = 0; i < recallable.Count; i++)
                        recallableContext[i] = new ClaraGatewayClient.RecallableContext { key = recallable[i].Item1, label = recallable[i].Item2 };
                }
            }

            // Send request via Gateway
            yield return gatewayClient.SendMessageStreaming(
                userMessage,
                historyForAPI,
                onToken: (token) =>
                {
                    // Ignore tokens from stale requests
                    if (requestId != currentRequestId) return;
                    OnTokenReceived?.Invoke(token);
                },
                onComplete: (response) =>
                {
                    // Completion and error callbacks are not filtered by request id, so the wait
                    // loop below always ends, even for a superseded request. Staleness is checked
                    // after the loop instead.
                    fullResponse = response;
                    responseComplete = true;
                },
                onError: (error) =>
                {
                    responseError = error;
                    responseComplete = true;
                },
                onRagDecision: (useRag) =>
                {
                    if (requestId != currentRequestId) return;
                    if (debugMode) Debug.Log($"[ClaraAIService] Gateway RAG decision: {(useRag ? "Using RAG" : "Skipping RAG")}");
                    OnRagDecision?.Invoke(useRag);
                },
                requestTTS: ttsEnabled,
                onAudioChunk: (audioBase64, sentence, marks) =>
                {
                    // Audio, marks and end events follow the same stale filter as tokens, so an
                    // old reply cannot drive the avatar after a newer request has begun.
                    if (requestId != currentRequestId) return;
                    OnAudioChunkReceived?.Invoke(audioBase64, sentence, marks);
                },
                onAudioComplete: () =>
                {
                    if (requestId != currentRequestId) return;
                    OnAudioComplete?.Invoke();
                },
                recalledContext: recalledRuntimeContext,
                onLimitReached: (limitError) =>
                {
                    // The warning is logged only for the current request. A stale limit notice is
                    // dropped entirely.
                    if (requestId != currentRequestId) return;
                    Debug.LogWarning($"[ClaraAIService] Usage limit reached ({limitError.type}): retry in {limitError.retry_after_seconds}s");
                    OnLimitReached?.Invoke(limitError);
                },
                onMessageEnd: () =>
                {
                    if (requestId != currentRequestId) return;
                    OnMessageEnd?.Invoke();
                },
                contextMode: null,
                recallableContexts: recallableContext
            );

            // Wait for response to complete
            while (!responseComplete)
            {
                yield return null;
            }

            // Check if request is still valid (not superseded by newer request)
            if (requestId != currentRequestId)
            {
                if (debugMode)
                    Debug.Log($"[ClaraAIService] Request {requestId} superseded by {currentRequestId}, discarding response");
                yield break;
            }

            // Handle response
            if (!string.IsNullOrEmpty(responseError))
            {
                // On error, neither the user message nor any partial reply is kept in history.
                Debug.LogError($"[ClaraAIService] Error: {responseError}");
                OnError?.Invoke(responseError);
                // The handle is cleared only on paths where this coroutine is still the current
                // request.
                activeRequestCoroutine = null;
                yield break;
            }

            // recall_context fallback: if the model asked to recall context instead of
            // emitting runtime_context, fire the recall follow-up without persisting the
            // intermediate response into the conversation history.
            if (!isRecallFollowUp)
            {
                // Only the first [[recall_context:...]] token in the reply is used. If its key is
                // not in ClaraResponseContextCache, the reply is treated as a normal answer and
                // saved to history.
                string recallKey = ExtractRecallContextKey(fullResponse);
                if (recallKey != null && ClaraResponseContextCache.TryGet(recallKey, out string recalled))
                {
                    if (debugMode)
                        Debug.Log($"[ClaraAIService] recall_context fallback firing follow-up for key {recallKey}");
                    // Listeners are told the intermediate message has ended before the follow-up
                    // starts streaming. Otherwise the recall reply would run on into the same
                    // message.
                    OnMessageEnd?.Invoke();
                    // Bumping the id here makes any late callbacks from the request that just
                    // finished count as stale. The follow-up then gets a fresh id.
                    // ActiveRequestOrigin is left as it was, so the follow-up keeps the original
                    // request's origin.
                    currentRequestId++;
                    // The follow-up passes isRecallFollowUp: true. That stops recall keys from
                    // being advertised and skips this fallback check, so a single turn can trigger
                    // at most one recall.
                    activeRequestCoroutine = StartCoroutine(ProcessMessageCoroutine(userMessage, currentRequestId, recalled, isRecallFollowUp: true));
                    yield break;
                }
            }

            // Add the exchange to history.
            // Skipped when SuppressHistoryUpdates is true (e.g. quick-NPC replies).
            if (!SuppressHistoryUpdates)
            {
                // The user and assistant messages are written as a pair, and only on success. An
                // error, a superseded request or a recall intermediate leaves the history
                // unchanged.
                conversationLogger?.AddUserMessage(userMessage);
                conversationLogger?.AddAssistantMessage(fullResponse);
            }

            if (debugMode)
                Debug.Log($"[ClaraAIService] Response complete ({fullResponse.Length} chars)");

            // Notify complete
            OnResponseComplete?.Invoke(fullResponse);

            activeRequestCoroutine = null;
        }

        private IEnumerator ProcessScriptedMessageCoroutine(
            string instruction,
            string runtimeContextOverride,
            string contextMode,
            ClaraGatewayClient.RecallableContext[] recallableContexts,
            bool includeOwnHistory,
            int requestId,
            string systemPrompt)
        {
            string fullResponse = "";
            bool responseComplete = false;
            string responseError = null;

            var historyForAPI = new List<ChatMessage>();
            // By default the scripted path is stateless, so the request carries no earlier turns.
            if (includeOwnHistory)
            {
                var storedHistory = conversationLogger?.GetMessagesForAPI();
                if (storedHistory != null)
                {
                    foreach (var msg in storedHistory)
                        historyForAPI.Add(new ChatMessage(msg.Role, msg.Content));
                }
            }

            yield return gatewayClient.SendMessageStreaming(
                instruction,
                historyForAPI,
                onToken: (token) =>
                {
                    if (requestId != currentRequestId) return;
                    OnTokenReceived?.Invoke(token);
                },
                onComplete: (response) =>
                {
                    fullResponse = response;
                    responseComplete = true;
                },
                onError: (error) =>
                {
                    responseError = error;
                    responseComplete = true;
                },
                requestTTS: ttsEnabled,
                onAudioChunk: (audioBase64, sentence, marks) =>
                {
                    if (requestId != currentRequestId) return;
                    OnAudioChunkReceived?.Invoke(audioBase64, sentence, marks);
                },
                onAudioComplete: () =>
                {
                    if (requestId != currentRequestId) return;
                    OnAudioComplete?.Invoke();
                },
                systemPrompt: systemPrompt,
                runtimeContextOverride: null,
                recalledContext: runtimeContextOverride,
                onLimitReached: (limitError) =>
                {
                    if (requestId != currentRequestId) return;
                    OnLimitReached?.Invoke(limitError);
                },
                onMessageEnd: () =>
                {
                    if (requestId != currentRequestId) return;
                    OnMessageEnd?.Invoke();
                },
                contextMode: contextMode,
                recallableContexts: recallableContexts
            );

            while (!responseComplete)
                yield return null;

            // A superseded scripted request ends silently, with no error or completion event.
            if (requestId != currentRequestId) yield break;

            if (!string.IsNullOrEmpty(responseError))
            {
                Debug.LogError($"[ClaraAIService] Scripted speech error: {responseError}");
                OnError?.Invoke(responseError);
                activeRequestCoroutine = null;
                yield break;
            }

            // Only the reply is stored, never the instruction. Later turns therefore see Clara's
            // line without the prompt that produced it.
            if (!SuppressHistoryUpdates)
                conversationLogger?.AddAssistantMessage(fullResponse);
            OnResponseComplete?.Invoke(fullResponse);
            activeRequestCoroutine = null;
        }

        /// <summary>
        /// Scans a response for a [[recall_context:KEY=KEY]] fallback token and returns the key,
        /// or null if no valid token is present. Used when the model falls back from the
        /// &lt;runtime_context&gt; protocol to the [[recall_context:...]] token.
        /// </summary>
        private static string ExtractRecallContextKey(string response)
        {
            if (string.IsNullOrEmpty(response)) return null;

            const string prefix = "[[recall_context:";
            int start = response.IndexOf(prefix, StringComparison.Ordinal);
            if (start < 0) return null;

            // The search for the closing "]]" starts at the prefix, so brackets earlier in the
            // reply cannot end the token.
            int end = response.IndexOf("]]", start, StringComparison.Ordinal);
            if (end < 0) return null;

            // For "[[recall_context:KEY=abc, label]]" the inner text is "KEY=abc, label". The key
            // becomes "abc": the part after the first '=', trimmed and cut at the first comma.
            string inner = response.Substring(start + prefix.Length, end - start - prefix.Length);
            int eq = inner.IndexOf('=');
            if (eq < 0) return null;

            string key = inner.Substring(eq + 1).Trim();
            int comma = key.IndexOf(',');
            if (comma >= 0) key = key.Substring(0, comma);
            // An empty key, such as "[[recall_context:KEY=]]", counts as no token.
            return string.IsNullOrEmpty(key) ? null : key;
        }

        /// <summary>
        /// Clear conversation history (persisted storage + API context).
        /// </summary>
        public void ClearHistory()
        {
            conversationLogger?.ClearHistory();
            if (debugMode)
                Debug.Log("[ClaraAIService] Conversation history cleared");
        }

        /// <summary>
        /// Add an assistant message to conversation history.
        /// Used by SevenSpeakersIntegration to persist informational responses.
        /// </summary>
        public void AddAssistantMessage(string message)
        {
            // Null or empty messages are ignored, so blank entries never reach history.
            if (string.IsNullOrEmpty(message)) return;
            conversationLogger?.AddAssistantMessage(message);
            if (debugMode)
                Debug.Log($"[ClaraAIService] Added assistant message: {message.Substring(0, Math.Min(50, message.Length))}...");
        }

        /// <summary>
        /// Get conversation length (number of messages)
        /// </summary>
        public int ConversationLength => conversationLogger?.MessageCount ?? 0;

        /// <summary>
        /// Request TTS for arbitrary text (e.g. speaking a selected choice on the phone).
        /// Routes to the AI Gateway proxy. Voice is whatever the gateway has configured.
        /// onComplete receives base64 WAV data. onError receives error message.
        /// </summary>
        public IEnumerator RequestTTS(string text, Action<string> onComplete, Action<string> onError)
        {
            // This guard covers the case where Awake found no usable gateway configuration.
            if (gatewayClient == null)
            {
                onError?.Invoke("Gateway client not initialized");
                yield break;
            }

            // Passing no voice preset leaves the voice to the gateway's configuration.
            yield return gatewayClient.RequestTTS(text, onComplete, onError, voicePreset: null);
        }
    }
}
