/*
 * Sends chat turns and text-to-speech requests to an HTTP gateway from Unity coroutines and turns
 * the replies into callbacks. SendMessageStreaming converts the history and may pull tool, world,
 * situation and slice context from a scene aggregator, which is found once and cached in static
 * fields. It then serializes a JSON body, adds API key and optional identity headers, and POSTs it
 * to the chat endpoint. A nested DownloadHandlerScript splits the response into server-sent-event
 * lines as bytes arrive and dispatches each event to text, audio, RAG and end callbacks while
 * keeping the full reply. HTTP 429 replies are turned into GatewayLimitError both there and in
 * RequestTTS, which posts to the tts endpoint with a buffered download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Simple chat message for conversation history
    /// </summary>
    [Serializable]
    public class ChatMessage
    {
        public string role;      // "user" or "assistant"
        public string content;

        public ChatMessage(string role, string content)
        {
            this.role = role;
            this.content = content;
        }
    }

    /// <summary>
    /// Client for communicating with the cloud-based LLM gateway.
    /// Handles RAG decisions, TTS, and SSE streaming.
    /// </summary>
    public class ClaraGatewayClient
    {
        // PlayerPrefs key holding the Spaces auth token. When present,
        // every chat request forwards it as X-Spaces-Token.
        private const string SpacesAuthTokenPlayerPrefsKey =
            "Spaces.Authorization.Token";

        private readonly string gatewayUrl;
        private readonly string apiKey;
        private readonly string userId;
        private readonly bool debugMode;
        private readonly Func<string> spacesBackendUrlProvider;
        private readonly Func<string> spacesUserUuidProvider;
        private readonly Func<string> contentIdProvider;
        private readonly Func<string> workspaceIdProvider;

        /// <summary>
        /// Request body sent to the gateway
        /// </summary>
        [Serializable]
        private class GatewayRequest
        {
            /// <summary>
            /// JsonUtility takes JSON keys from field names, so these snake_case names are the wire
            /// format; renaming a field changes what the gateway receives.
            /// </summary>
            public string message;
            public GatewayHistoryMessage[] history;
            public bool tts_enabled;
            public string runtime_context;  // Runtime context (override from caller)
            public string local_function_tools;  // Local backend function tools
            public string world;  // Remote MCP destination context (physical environment)
            public string situation;  // Remote MCP device/peripheral context (sensors, servos, cameras, etc.)
            public string system_prompt;  // Per-scene system prompt
            public string voice_preset;  // Per-scene TTS voice override (e.g. Chatterbox voice_id)
            public bool skip_rag;  // Skip RAG
            public Melritec.Spaces.ClaraContext.ContextSlices context_slices;  // Per-slice system prompt assembly
            public string context_mode;  // Context mode selector ("default", "full", "local", or variant)
            /// <summary>
            /// When the caller leaves this null, JsonUtility still writes an empty array;
            /// SendMessageStreaming strips that key from the JSON afterwards, as it does for
            /// enabled_tools.
            /// </summary>
            public RecallableContext[] recallable_contexts;  // Demand-paged contexts
            public string[] enabled_tools;  // Per-message enabled tools from plugin config
            public string content_id;  // Spaces: UUID of current content (for gateway-side content lookup)
            public string workspace_id;  // Spaces: UUID of current workspace (for tool access)
        }

        /// <summary>
        /// Caller-built entry for the recallable_contexts array passed to SendMessageStreaming;
        /// public so callers outside this class can create it.
        /// </summary>
        [Serializable]
        public class RecallableContext
        {
            public string key;
            public string label;
        }

        [Serializable]
        private class GatewayHistoryMessage
        {
            public string role;
            public string content;
        }

        /// <summary>
        /// Shape read from a failed response body; only the error string is used, and only when
        /// non-empty, replacing the transport error text.
        /// </summary>
        [Serializable]
        private class GatewayErrorResponse
        {
            public string error;
        }

        /// <summary>
        /// Usage limit error from the gateway's rate limiting system.
        /// </summary>
        [Serializable]
        public class GatewayLimitError
        {
            public string error;
            public string type;            // "user_limit", "client_limit"
            public string scope;           // "user", "client"
            public string limit_name;      // "tts_monthly", "spark_daily", etc.
            /// <summary>
            /// Numeric fields stay 0 when the body omits them; the fallback object built for an
            /// unparsable 429 also leaves max, window_seconds and current at 0.
            /// </summary>
            public int max;
            public int window_seconds;
            public int current;
            public int retry_after_seconds;
            public string reset_at;

            /// <summary>
            /// TryParseLimitError keeps a parsed body only when type is one of these two values, so
            /// one of these is true for any parsed result, and IsUserLimit is also true for the
            /// fallback object.
            /// </summary>
            public bool IsUserLimit => type == "user_limit";
            public bool IsClientLimit => type == "client_limit";
        }

        // VRAM-aware tool scheduling: cached aggregator reference
        private static Melritec.Spaces.ClaraContext.IClaraContextAggregator cachedAggregator;
        /// <summary>
        /// Shared by every client instance. Set once a scene search has run; while cachedAggregator
        /// is null it means the search found nothing, and FindContextAggregator returns null
        /// without searching again until ClearCachedAggregator resets it.
        /// </summary>
        private static bool aggregatorSearched;

        /// <summary>
        /// Stores settings without checking them; an empty URL or key is reported only when a
        /// request method runs, through its onError callback. The four providers stay delegates and
        /// are invoked anew on each chat request, so they may return values that change between
        /// requests.
        /// </summary>
        public ClaraGatewayClient(
            string gatewayUrl,
            string gatewayApiKey,
            string userIdentity = null,
            bool debugMode = false,
            Func<string> spacesBackendUrlProvider = null,
            Func<string> spacesUserUuidProvider = null,
            Func<string> contentIdProvider = null,
            Func<string> workspaceIdProvider = null)
        {
            this.gatewayUrl = gatewayUrl;
            this.apiKey = gatewayApiKey;
            this.userId = userIdentity;
            this.debugMode = debugMode;
            this.spacesBackendUrlProvider = spacesBackendUrlProvider;
            this.spacesUserUuidProvider = spacesUserUuidProvider;
            this.contentIdProvider = contentIdProvider;
            this.workspaceIdProvider = workspaceIdProvider;
        }

        /// <summary>
        /// SSE response models
        /// </summary>
        [Serializable]
        private class RagDecisionData
        {
            /// <summary>
            /// Stays false when the data line lacks this key, which reports a no-RAG decision to
            /// the callback.
            /// </summary>
            public bool use_rag;
        }

        /// <summary>
        /// Each model here is filled by JsonUtility from one SSE data line; keys absent from that
        /// line leave fields at null, 0 or false.
        /// </summary>
        [Serializable]
        private class ChunkData
        {
            public string content;
        }

        [Serializable]
        private class GatewayErrorEvent
        {
            public string message;
            public string type;
        }

        [Serializable]
        private class StatusData
        {
            public string message;
        }

        [Serializable]
        private class StartData
        {
            public string model;
        }

        [Serializable]
        private class AudioChunkData
        {
            public string audio;           // Base64-encoded WAV
            public string sentence;        // Original text sentence
            public AudioFunctionMarkData[] function_marks;  // Function calls at this sentence
        }

        [Serializable]
        private class AudioFunctionMarkData
        {
            /// <summary>
            /// Copied one-to-one into ClaraFunctionMark entries before the audio callback runs.
            /// </summary>
            public float time_seconds;
            public string function_call;
        }

        /// <summary>
        /// Send a message to the gateway with SSE streaming response.
        /// </summary>
        public IEnumerator SendMessageStreaming(
            string userMessage,
            List<ChatMessage> conversationHistory,
            Action<string> onToken,
            Action<string> onComplete,
            Action<string> onError,
            Action<bool> onRagDecision = null,
            bool requestTTS = false,
            Action<string, string, ClaraFunctionMark[]> onAudioChunk = null,
            Action onAudioComplete = null,
            string systemPrompt = null,
            string voicePreset = null,
            bool skipRag = false,
            string runtimeContextOverride = null,
            Action<GatewayLimitError> onLimitReached = null,
            Action onMessageEnd = null,
            // Context mode ("default", "full", "local", or variant name),
            // recallable contexts available on that variant, and enabled tools
            // filtered for the variant.
            string contextMode = null,
            RecallableContext[] recallableContexts = null,
            string[] enabledTools = null,
            string recalledContext = null)
        {
            // Must be run as a coroutine, for example with StartCoroutine. A missing URL or key
            // ends it at once after a single onError call, before any request is built or sent.
            if (string.IsNullOrEmpty(gatewayUrl))
            {
                Debug.LogWarning("[ClaraGateway] Gateway URL not configured");
                onError?.Invoke("Gateway URL not configured");
                yield break;
            }

            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogWarning("[ClaraGateway] Gateway API key not configured");
                onError?.Invoke("Gateway API key not configured");
                yield break;
            }

            // Convert conversation history to gateway format
            var gatewayHistory = new List<GatewayHistoryMessage>();
            // conversationHistory must not be null, since foreach over it would throw. Entries are
            // copied field by field into the private serializable type so the JSON holds only role
            // and content.
            foreach (var msg in conversationHistory)
            {
                gatewayHistory.Add(new GatewayHistoryMessage
                {
                    role = msg.role,
                    content = msg.content
                });
            }

            // Get runtime context - use override if provided,
            // otherwise collect structured parts from the context aggregator
            string runtimeContext = runtimeContextOverride;
            // The aggregator is consulted only when runtimeContextOverride is null; any override,
            // even an empty string, skips the lookup, so tools, world, situation and slices are
            // all sent as null.
            string localFunctionTools = null;
            string world = null;
            string situation = null;
            Melritec.Spaces.ClaraContext.ContextSlices contextSlices = null;
            if (runtimeContext == null)
            {
                // Any exception from the lookup or the aggregator is swallowed and logged only in
                // debug mode, so the request still goes out with whichever fields were assigned
                // before the throw.
                try
                {
                    var aggregator = FindContextAggregator();
                    if (aggregator != null)
                    {
                        // Use structured parts for VRAM-aware tool scheduling
                        var parts = aggregator.BuildRuntimeContextParts();
                        localFunctionTools = parts.LocalFunctionTools;
                        world = parts.World;
                        situation = parts.Situation;
                        if (debugMode)
                        {
                            // Logs lengths only, with 0 for null parts, never the context text
                            // itself.
                            Debug.Log($"[ClaraGateway] Runtime context: local_function_tools={localFunctionTools?.Length ?? 0}, world={world?.Length ?? 0}, situation={situation?.Length ?? 0}");
                        }
                        // Populate ContextSlices when available
                        contextSlices = aggregator.GetContextSlices();
                    }
                }
                catch (Exception ex)
                {
                    if (debugMode)
                    {
                        Debug.LogWarning($"[ClaraGateway] Failed to get runtime context: {ex.Message}");
                    }
                }
            }

            // Build request body
            var request = new GatewayRequest
            {
                message = userMessage,
                history = gatewayHistory.ToArray(),
                tts_enabled = requestTTS,
                runtime_context = runtimeContext ?? recalledContext,
                local_function_tools = localFunctionTools,
                world = world,
                situation = situation,
                system_prompt = systemPrompt,
                voice_preset = voicePreset,
                skip_rag = skipRag,
                context_slices = contextSlices,
                context_mode = string.IsNullOrEmpty(contextMode) ? "default" : contextMode,
                recallable_contexts = recallableContexts,
                enabled_tools = enabledTools,
                content_id = contentIdProvider?.Invoke(),
                workspace_id = workspaceIdProvider?.Invoke()
            };

            // In the body above, runtime_context gets the override when given and otherwise
            // recalledContext, because runtimeContext stays null on the aggregator path.
            // context_mode falls back to default for null or empty input, and the content and
            // workspace providers are invoked once per request.
            string jsonBody = JsonUtility.ToJson(request);
            // JsonUtility writes null arrays as []. Strip empty enabled_tools /
            // recallable_contexts that were not supplied so the gateway treats
            // them as not sent.
            if (enabledTools == null)
            {
                // Example: with enabledTools null the JSON contains
                // ,"enabled_tools":[],"content_id": and the pattern removes the comma with the
                // key, leaving ,"content_id": so the JSON stays valid. A supplied empty array is
                // kept, because the replacement runs only for null.
                jsonBody = System.Text.RegularExpressions.Regex.Replace(
                    jsonBody, ",?\"enabled_tools\":\\[\\]", "");
            }
            if (recallableContexts == null)
            {
                jsonBody = System.Text.RegularExpressions.Regex.Replace(
                    jsonBody, ",?\"recallable_contexts\":\\[\\]", "");
            }
            // TrimEnd drops trailing slashes, so a base with or without one yields exactly one
            // slash before chat.
            string url = gatewayUrl.TrimEnd('/') + "/chat";

            // Debug view capture (no-op when disabled).
            if (ClaraDebugLog.Active)
            {
                // Runs only while ClaraDebugLog.Active is true; history is copied into role and
                // content pairs and recorded with the message, world and situation, not with the
                // serialized body.
                var dbgHistory = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(conversationHistory.Count);
                foreach (var m in conversationHistory)
                {
                    dbgHistory.Add(new System.Collections.Generic.KeyValuePair<string, string>(m.role, m.content));
                }
                ClaraDebugLog.RecordRequest(
                    userMessage,
                    dbgHistory,
                    world,
                    situation);
            }

            if (debugMode)
            {
                Debug.Log($"[ClaraGateway] Sending request to: {url}");
                Debug.Log($"[ClaraGateway] History: {conversationHistory.Count} messages, payload: {jsonBody.Length} chars");
            }

            // Captured by the chunk lambda below together with firstTokenReceived; time to first
            // token is measured from this point and logged once, only in debug mode.
            float startTime = Time.realtimeSinceStartup;
            bool firstTokenReceived = false;

            // using disposes the request and its handlers when the coroutine leaves this block,
            // including on each yield break below.
            using (var webRequest = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                // The stream handler invokes onToken, onRagDecision, onError, audio and
                // message-end callbacks while the download is still running, before SendWebRequest
                // completes. An SSE error event reaches onError this way without ending the
                // request, so onComplete can still follow if the HTTP status is a success.
                webRequest.downloadHandler = new GatewayStreamHandler(
                    onChunk: (chunk) =>
                    {
                        // The flag flips on the first non-empty chunk only, so the timing log
                        // appears at most once per request.
                        if (!firstTokenReceived)
                        {
                            firstTokenReceived = true;
                            if (debugMode)
                            {
                                float ttft = Time.realtimeSinceStartup - startTime;
                                Debug.Log($"[ClaraGateway] Time to first token: {ttft:F2}s");
                            }
                        }
                        onToken?.Invoke(chunk);
                    },
                    onRagDecision: onRagDecision,
                    onGatewayError: onError,
                    onAudioChunk: onAudioChunk,
                    onAudioComplete: onAudioComplete,
                    debugMode: debugMode,
                    onMessageEnd: onMessageEnd
                );

                webRequest.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                // X-API-Key is always sent; X-User-Id only for a non-empty identity given at
                // construction.
                webRequest.SetRequestHeader("X-API-Key", apiKey);
                if (!string.IsNullOrEmpty(userId))
                {
                    webRequest.SetRequestHeader("X-User-Id", userId);
                }

                // Forward the visitor's Spaces auth token, when present.
                string spacesToken = PlayerPrefs.GetString(SpacesAuthTokenPlayerPrefsKey, "");
                // The token is read from PlayerPrefs on each request, so a value stored after
                // construction is still forwarded; a missing key yields the empty default and no
                // header.
                if (!string.IsNullOrEmpty(spacesToken))
                {
                    webRequest.SetRequestHeader("X-Spaces-Token", spacesToken);
                }

                // Providers are optional; a null provider or an empty result leaves the header
                // out.
                string spacesBackendUrl = spacesBackendUrlProvider?.Invoke();
                if (!string.IsNullOrEmpty(spacesBackendUrl))
                {
                    webRequest.SetRequestHeader("X-Spaces-Backend-Url", spacesBackendUrl);
                }

                string spacesUserUuid = spacesUserUuidProvider?.Invoke();
                if (!string.IsNullOrEmpty(spacesUserUuid))
                {
                    webRequest.SetRequestHeader("X-Spaces-User-Uuid", spacesUserUuid);
                }

                // Control returns here only after the whole stream has arrived or the request has
                // failed; handler callbacks have already run by then.
                yield return webRequest.SendWebRequest();

                // Checked before result because a 429 also reports a non-success result; in the
                // other order the limit callback would never fire and the generic error path would
                // take the reply.
                if (webRequest.responseCode == 429)
                {
                    // GetText on the stream handler returns the same raw text, so the fallback to
                    // downloadHandler.text reads the same buffer.
                    string raw = (webRequest.downloadHandler as GatewayStreamHandler)?.GetRawResponse();
                    if (string.IsNullOrEmpty(raw))
                        raw = webRequest.downloadHandler?.text;

                    GatewayLimitError limitError = null;
                    if (!string.IsNullOrEmpty(raw))
                        limitError = TryParseLimitError(raw);

                    // An empty or unrecognized body still yields a limit error, defaulted to a
                    // user limit with retry 0, so onLimitReached on this path receives a non-null
                    // object.
                    if (limitError == null)
                    {
                        limitError = new GatewayLimitError
                        {
                            error = "Usage limit reached",
                            type = "user_limit",
                            scope = "user",
                            retry_after_seconds = 0
                        };
                    }

                    Debug.LogWarning($"[ClaraGateway] Usage limit reached ({limitError.type}): {limitError.error} — retry in {limitError.retry_after_seconds}s");
                    // onLimitReached runs first, then onError with the same error text, so an
                    // onError handler also runs for limits.
                    onLimitReached?.Invoke(limitError);
                    onError?.Invoke(limitError.error);
                    yield break;
                }

                // For other failures the transport error text is used unless the raw body parses
                // as JSON with a non-empty error field.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    string errorMessage = webRequest.error;

                    // Try to get more detail from response body
                    string responseBody = (webRequest.downloadHandler as GatewayStreamHandler)?.GetRawResponse();
                    if (!string.IsNullOrEmpty(responseBody))
                    {
                        try
                        {
                            // JsonUtility throws on text that is not JSON, which sends control to
                            // the catch; for example a 2000-character HTML page is reported as its
                            // first 500 characters.
                            var errorResponse = JsonUtility.FromJson<GatewayErrorResponse>(responseBody);
                            if (!string.IsNullOrEmpty(errorResponse?.error))
                            {
                                errorMessage = errorResponse.error;
                            }
                        }
                        catch
                        {
                            // Response might be truncated or non-JSON, include partial body
                            errorMessage = responseBody.Length > 500 ? responseBody.Substring(0, 500) : responseBody;
                        }
                    }

                    Debug.LogError($"[ClaraGateway] Request failed ({webRequest.responseCode}): {errorMessage}");
                    Debug.LogError($"[ClaraGateway] Request payload was {jsonBody.Length} chars with {conversationHistory.Count} history messages");
                    onError?.Invoke(errorMessage);
                    yield break;
                }

                // Get the full response from the handler
                var handler = webRequest.downloadHandler as GatewayStreamHandler;
                // The full response joins every non-empty chunk content in arrival order; audio,
                // status and other events add nothing. The empty fallback covers a missing
                // handler.
                string fullResponse = handler?.GetFullResponse() ?? "";

                if (debugMode)
                {
                    float totalTime = Time.realtimeSinceStartup - startTime;
                    Debug.Log($"[ClaraGateway] Total time: {totalTime:F2}s");
                }

                // onComplete runs only on HTTP success and only after all stream callbacks.
                onComplete?.Invoke(fullResponse);
            }
        }

        /// <summary>
        /// Clear the cached aggregator reference. Call when scene changes or aggregator is destroyed.
        /// </summary>
        public static void ClearCachedAggregator()
        {
            // Resets both static fields so the next chat request searches the scene again, even
            // after an earlier search found nothing.
            cachedAggregator = null;
            aggregatorSearched = false;
        }

        /// <summary>
        /// Find an IClaraContextAggregator in the scene.
        /// </summary>
        private Melritec.Spaces.ClaraContext.IClaraContextAggregator FindContextAggregator()
        {
            // Return cached result if available (check for destroyed Unity objects)
            if (cachedAggregator != null)
            {
                // Unity objects implement == null when destroyed, but C# null check doesn't catch this
                // We need to check if the underlying MonoBehaviour was destroyed
                var unityObj = cachedAggregator as UnityEngine.Object;
                // Casting to object bypasses Unity's overloaded equality: a non-null reference
                // that Unity reports as null means the component was destroyed. A cached
                // aggregator that is not a UnityEngine.Object casts to null and is returned
                // unchecked.
                if ((object)unityObj != null && unityObj == null)
                {
                    // Object was destroyed, clear cache
                    cachedAggregator = null;
                    aggregatorSearched = false;
                }
                else
                {
                    return cachedAggregator;
                }
            }

            // Don't search repeatedly if we've already searched and found nothing
            if (aggregatorSearched)
            {
                return null;
            }
            // Marked before scanning so a search that finds nothing is not repeated on later
            // requests.
            aggregatorSearched = true;

            // FindObjectsOfType without arguments skips inactive objects; the first MonoBehaviour
            // implementing the interface wins, so with several in the scene the choice follows the
            // order the scan returns them.
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (mb is Melritec.Spaces.ClaraContext.IClaraContextAggregator aggregator)
                {
                    cachedAggregator = aggregator;
                    return cachedAggregator;
                }
            }

            return null;
        }

        /// <summary>
        /// Attempt to parse a 429 response body as a GatewayLimitError.
        /// Returns null if the JSON doesn't match limit error format.
        /// </summary>
        private static GatewayLimitError TryParseLimitError(string json)
        {
            try
            {
                // A body that parses but lacks a recognized type, such as one holding only an
                // error field, returns null so the caller substitutes its default; invalid JSON
                // also returns null through the catch.
                var limitError = JsonUtility.FromJson<GatewayLimitError>(json);
                if (limitError != null && (limitError.type == "user_limit" || limitError.type == "client_limit"))
                {
                    return limitError;
                }
            }
            catch
            {
                // Not a valid limit error JSON
            }
            return null;
        }

        /// <summary>
        /// Download handler that parses the gateway's SSE stream as data arrives.
        /// </summary>
        private class GatewayStreamHandler : DownloadHandlerScript
        {
            private readonly Action<string> onChunk;
            private readonly Action<bool> onRagDecision;
            private readonly Action<string> onGatewayError;
            private readonly Action<string, string, ClaraFunctionMark[]> onAudioChunk;
            private readonly Action onAudioComplete;
            private readonly Action onMessageEnd;
            private readonly bool debugMode;
            /// <summary>
            /// fullResponse holds only chunk text, while rawResponse keeps every decoded character,
            /// which the 429 and failure paths read after the download.
            /// </summary>
            private readonly StringBuilder fullResponse = new StringBuilder();
            private readonly StringBuilder rawResponse = new StringBuilder();
            /// <summary>
            /// Created per handler, so each request starts with fresh decoder state.
            /// </summary>
            private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
            /// <summary>
            /// buffer holds the text after the last newline seen, a line still waiting for its end;
            /// currentEvent holds the last event name until a blank line clears it.
            /// </summary>
            private string buffer = "";
            private string currentEvent = "";

            public GatewayStreamHandler(
                Action<string> onChunk,
                Action<bool> onRagDecision,
                Action<string> onGatewayError,
                Action<string, string, ClaraFunctionMark[]> onAudioChunk,
                Action onAudioComplete,
                bool debugMode,
                Action onMessageEnd = null)
            {
                this.onChunk = onChunk;
                this.onRagDecision = onRagDecision;
                this.onGatewayError = onGatewayError;
                this.onAudioChunk = onAudioChunk;
                this.onAudioComplete = onAudioComplete;
                this.onMessageEnd = onMessageEnd;
                this.debugMode = debugMode;
            }

            /// <summary>
            /// Returning true tells Unity to keep downloading; empty calls are ignored.
            /// </summary>
            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                if (data == null || dataLength == 0)
                {
                    return true;
                }

                // Decoder keeps multi-byte characters split across chunks intact
                char[] chars = new char[decoder.GetCharCount(data, 0, dataLength)];
                decoder.GetChars(data, 0, dataLength, chars, 0);
                string text = new string(chars);
                rawResponse.Append(text);
                buffer += text;

                // Each complete line is cut off and processed, and Trim also removes a carriage
                // return, so CRLF and LF streams parse alike. Example: if a call delivers event:
                // chunk, a newline, then data: {"con, the event line is processed and data: {"con
                // waits in buffer for the rest of its line. Only newline-terminated lines are
                // parsed.
                while (buffer.Contains("\n"))
                {
                    int newlineIndex = buffer.IndexOf('\n');
                    string line = buffer.Substring(0, newlineIndex).Trim();
                    buffer = buffer.Substring(newlineIndex + 1);
                    ProcessSSELine(line);
                }

                return true;
            }

            private void ProcessSSELine(string line)
            {
                // A blank line ends an SSE event, so the name is reset and a data line that
                // follows without a new event line matches no case.
                if (string.IsNullOrEmpty(line))
                {
                    currentEvent = "";
                    return;
                }

                if (line.StartsWith("event: "))
                {
                    // Prefixes need exactly one space after the colon: event: takes 7 characters
                    // and data: takes 6; other lines, such as comments or id fields, are ignored.
                    currentEvent = line.Substring(7);
                    return;
                }

                if (!line.StartsWith("data: "))
                {
                    return;
                }

                string data = line.Substring(6);

                // A parse failure on one line is caught here, logged only in debug mode, and the
                // stream goes on with the next line. Event names not listed below are ignored.
                try
                {
                    switch (currentEvent)
                    {
                        case "rag_decision":
                        {
                            var ragDecision = JsonUtility.FromJson<RagDecisionData>(data);
                            if (debugMode)
                            {
                                Debug.Log($"[ClaraGateway] RAG decision: {ragDecision.use_rag}");
                            }
                            onRagDecision?.Invoke(ragDecision.use_rag);
                            break;
                        }

                        case "chunk":
                        {
                            var chunk = JsonUtility.FromJson<ChunkData>(data);
                            // Empty content is skipped, so neither the full response nor onToken
                            // sees it.
                            if (!string.IsNullOrEmpty(chunk?.content))
                            {
                                fullResponse.Append(chunk.content);
                                onChunk?.Invoke(chunk.content);
                            }
                            break;
                        }

                        case "error":
                        {
                            var errorEvent = JsonUtility.FromJson<GatewayErrorEvent>(data);
                            Debug.LogError($"[ClaraGateway] Server error: {errorEvent.message} ({errorEvent.type})");
                            // Forwarded to onError without stopping the download; later events are
                            // still processed.
                            onGatewayError?.Invoke(errorEvent.message);
                            break;
                        }

                        case "status":
                        {
                            // status and start data are parsed only in debug mode, so malformed
                            // data there goes unnoticed otherwise.
                            if (debugMode)
                            {
                                var status = JsonUtility.FromJson<StatusData>(data);
                                Debug.Log($"[ClaraGateway] Status: {status.message}");
                            }
                            break;
                        }

                        case "start":
                        {
                            if (debugMode)
                            {
                                var start = JsonUtility.FromJson<StartData>(data);
                                Debug.Log($"[ClaraGateway] Using model: {start.model}");
                            }
                            break;
                        }

                        case "audio_chunk":
                        {
                            var audioChunk = JsonUtility.FromJson<AudioChunkData>(data);
                            // Chunks without audio are dropped even when they carry a sentence or
                            // marks.
                            if (string.IsNullOrEmpty(audioChunk?.audio))
                            {
                                break;
                            }

                            if (debugMode)
                            {
                                // Logs at most the first 30 characters of the sentence; a null
                                // sentence logs nothing before the ellipsis.
                                Debug.Log($"[ClaraGateway] Audio chunk received: {audioChunk.sentence?.Substring(0, Math.Min(30, audioChunk.sentence?.Length ?? 0))}...");
                            }

                            ClaraFunctionMark[] marks = null;
                            // marks stays null when the event has no marks or an empty array, so
                            // callers get null rather than an empty array. Example: two marks at
                            // 0.5 and 1.2 seconds become two ClaraFunctionMark entries in the same
                            // order.
                            if (audioChunk.function_marks != null && audioChunk.function_marks.Length > 0)
                            {
                                marks = new ClaraFunctionMark[audioChunk.function_marks.Length];
                                for (int i = 0; i < audioChunk.function_marks.Length; i++)
                                {
                                    marks[i] = new ClaraFunctionMark
                                    {
                                        TimeSeconds = audioChunk.function_marks[i].time_seconds,
                                        FunctionCall = audioChunk.function_marks[i].function_call
                                    };
                                }
                            }

                            onAudioChunk?.Invoke(audioChunk.audio, audioChunk.sentence, marks);
                            break;
                        }

                        case "audio_complete":
                        {
                            if (debugMode)
                            {
                                Debug.Log("[ClaraGateway] Audio complete");
                            }
                            onAudioComplete?.Invoke();
                            break;
                        }

                        case "message_end":
                        {
                            if (debugMode)
                            {
                                Debug.Log("[ClaraGateway] Message end (thinking continues)");
                            }
                            // Signals the end of the spoken message while the stream stays open;
                            // later lines are still processed.
                            onMessageEnd?.Invoke();
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (debugMode)
                    {
                        Debug.LogWarning($"[ClaraGateway] Failed to parse SSE data: {ex.Message}");
                    }
                }
            }

            public string GetFullResponse()
            {
                return fullResponse.ToString();
            }

            /// <summary>
            /// Read by the 429 and failure paths after the download ends; contains every event
            /// line, not only chunks.
            /// </summary>
            public string GetRawResponse()
            {
                return rawResponse.ToString();
            }

            /// <summary>
            /// Makes downloadHandler.text return every decoded character received, the same text as
            /// GetRawResponse.
            /// </summary>
            protected override string GetText()
            {
                return rawResponse.ToString();
            }
        }

        #region TTS Request

        [Serializable]
        private class TTSRequest
        {
            /// <summary>
            /// Serialized as the tts request body; field names are the JSON keys.
            /// </summary>
            public string text;
            public string voice_preset;
        }

        [Serializable]
        private class TTSResponse
        {
            /// <summary>
            /// success must be true and audio non-empty for onSuccess to run; any other combination
            /// goes to onError.
            /// </summary>
            public string audio;
            public string text;
            public bool success;
        }

        /// <summary>
        /// Request TTS audio from gateway's /tts endpoint.
        /// </summary>
        /// <param name="text">Text to convert to speech</param>
        /// <param name="onSuccess">Callback with base64 WAV audio</param>
        /// <param name="onError">Callback on error</param>
        /// <param name="voicePreset">Optional Chatterbox voice_id override</param>
        public IEnumerator RequestTTS(string text, Action<string> onSuccess, Action<string> onError, string voicePreset = null, Action<GatewayLimitError> onLimitReached = null)
        {
            // Same URL and key checks as chat, plus an empty-text check; each ends the coroutine
            // after one onError call without sending anything.
            if (string.IsNullOrEmpty(gatewayUrl))
            {
                Debug.LogWarning("[ClaraGateway] Gateway URL not configured");
                onError?.Invoke("Gateway URL not configured");
                yield break;
            }

            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogWarning("[ClaraGateway] Gateway API key not configured");
                onError?.Invoke("Gateway API key not configured");
                yield break;
            }

            if (string.IsNullOrEmpty(text))
            {
                onError?.Invoke("Text cannot be empty");
                yield break;
            }

            var request = new TTSRequest
            {
                text = text,
                voice_preset = voicePreset
            };
            string jsonBody = JsonUtility.ToJson(request);
            // Unlike the chat request, this one adds no Spaces token, backend URL or user UUID
            // headers.
            string url = gatewayUrl.TrimEnd('/') + "/tts";

            if (debugMode)
            {
                Debug.Log($"[ClaraGateway] TTS request for: {text.Substring(0, Math.Min(50, text.Length))}...");
            }

            using (var webRequest = new UnityWebRequest(url, "POST"))
            {
                byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonBody);
                webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                // A buffered handler delivers nothing until the full reply has arrived; the body
                // is then read once as text.
                webRequest.downloadHandler = new DownloadHandlerBuffer();

                webRequest.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                webRequest.SetRequestHeader("X-API-Key", apiKey);
                if (!string.IsNullOrEmpty(userId))
                {
                    webRequest.SetRequestHeader("X-User-Id", userId);
                }

                yield return webRequest.SendWebRequest();

                // A 429 is handled inside this failure branch; both branches end at the single
                // yield break below.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    string errorMessage = webRequest.error;
                    string responseBody = webRequest.downloadHandler?.text;

                    // Check for 429 usage limit error — try to parse structured response
                    if (webRequest.responseCode == 429)
                    {
                        GatewayLimitError limitError = null;
                        if (!string.IsNullOrEmpty(responseBody))
                        {
                            limitError = TryParseLimitError(responseBody);
                        }

                        // Same default as the chat path, a user limit with retry 0, when the body
                        // is missing or not a recognized limit object.
                        if (limitError == null)
                        {
                            limitError = new GatewayLimitError
                            {
                                error = "Usage limit reached",
                                type = "user_limit",
                                scope = "user",
                                retry_after_seconds = 0
                            };
                        }

                        Debug.LogWarning($"[ClaraGateway] TTS usage limit reached ({limitError.type}): {limitError.error} — retry in {limitError.retry_after_seconds}s");
                        onLimitReached?.Invoke(limitError);
                        onError?.Invoke(limitError.error);
                    }
                    else
                    {
                    try
                    {
                        // If the body parses but has no error field, the transport text from
                        // webRequest.error is kept.
                        var errorResponse = JsonUtility.FromJson<GatewayErrorResponse>(responseBody);
                        if (!string.IsNullOrEmpty(errorResponse?.error))
                        {
                            errorMessage = errorResponse.error;
                        }
                    }
                    catch
                    {
                        // Ignore parse errors, use default message
                    }

                    Debug.LogError($"[ClaraGateway] TTS request failed: {errorMessage}");
                    onError?.Invoke(errorMessage);
                    }
                    yield break;
                }

                // Parse successful response
                try
                {
                    // Any exception while parsing, including invalid JSON, is reported through
                    // onError with its message instead of escaping the coroutine.
                    var response = JsonUtility.FromJson<TTSResponse>(webRequest.downloadHandler.text);
                    if (response.success && !string.IsNullOrEmpty(response.audio))
                    {
                        if (debugMode)
                        {
                            Debug.Log($"[ClaraGateway] TTS response received: {response.audio.Length} chars base64");
                        }
                        onSuccess?.Invoke(response.audio);
                    }
                    else
                    {
                        onError?.Invoke("TTS response missing audio data");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[ClaraGateway] Failed to parse TTS response: {ex.Message}");
                    onError?.Invoke($"Failed to parse TTS response: {ex.Message}");
                }
            }
        }

        #endregion
    }
}
