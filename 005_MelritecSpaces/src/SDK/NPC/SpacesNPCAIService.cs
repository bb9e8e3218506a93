using System;
using System.Collections;
using System.Collections.Generic;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.SDK.NPC.Networking;
using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Service for handling NPC AI interactions via the Clara Gateway.
    /// Uses GTS streaming (SSE) for low-latency text + pipelined audio responses.
    /// Context is assembled at runtime and passed alongside the message.
    /// </summary>
    public class SpacesNPCAIService
    {
        private readonly ClaraGatewayClient gatewayClient;
        private readonly SpacesNPC npcConfig;
        private readonly bool debugMode;
        private SpacesNPCContextBuilder contextBuilder;
        private Coroutine activeRequest;
        private MonoBehaviour coroutineRunner;
        private AudioPlaybackQueue playbackQueue;
        private bool audioStreamComplete;
        private bool receivedAnyAudio;

        // Manual speech path state
        private ClaraManualSpeechRequest pendingManualRequest;

        // Inline function-call runner: parses action markers out of streamed text
        // and aggregates audio events into the shared TTS pipeline.
        private SpacesNPCInlineFunctionRunner inlineRunner;

        // Wrapper preamble for ScriptedSpeech calls. The user did not ask anything, so we
        // require a self-contained response and warn that follow-up questions may arrive
        // afterwards.
        private const string ScriptedSpeechPreamble =
            "This is a scripted, unprompted moment — the user did not ask anything. " +
            "Respond directly in the user's UI language. " +
            "Keep your response self-contained: you may not have your usual chat history available. " +
            "After this turn, the user may ask follow-up questions about what you said.";

        /// <summary>Maximum number of messages to send to the Gateway per request (sliding window).</summary>
        private const int GatewayHistoryLimit = 30;

        /// <summary>
        /// Local conversation history. Each NPC has its own instance, so conversations are fully isolated.
        /// History is passed to the Gateway (trimmed to the last <see cref="GatewayHistoryLimit"/> messages)
        /// with every request. Unlike Clara, the NPC doesn't need a server-side conversation ID.
        /// </summary>
        private readonly List<ChatMessage> conversationHistory = new List<ChatMessage>();

        /// <summary>Event fired when a text token is received (called N times during streaming).</summary>
        public event Action<string> OnTokenReceived;

        /// <summary>Event fired when a single audio chunk is received (base64 PCM, called N times).</summary>
        public event Action<string, string, ClaraFunctionMark[]> OnAudioChunkReceived;

        /// <summary>Event fired when all audio chunks have been received.</summary>
        public event Action OnAudioComplete;

        /// <summary>Event fired when a response completes successfully.</summary>
        public event Action<string> OnResponseComplete;

        /// <summary>Event fired when an error occurs.</summary>
        public event Action<string> OnError;

        /// <summary>Event fired when the monthly message or audio limit is hit (typed 429 from Gateway).</summary>
        public event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;

        /// <summary>True while this NPC has a request in flight (isolation flag — other NPCs can still chat).</summary>
        public bool IsProcessing { get; private set; }

        /// <summary>
        /// Creates a new AI service with isolated GTS streaming.
        /// </summary>
        public SpacesNPCAIService(
            string gatewayUrl,
            string apiKey,
            SpacesNPC npcConfig,
            bool debugMode,
            Func<string> spacesBackendUrlProvider = null,
            Func<string> contentIdProvider = null,
            Func<string> workspaceIdProvider = null)
        {
            this.npcConfig = npcConfig;
            this.debugMode = debugMode;

            // Each NPC creates its own ClaraGatewayClient instance
            // This provides service isolation while reusing the common transport
            gatewayClient = new ClaraGatewayClient(
                gatewayUrl, apiKey, ClaraUserIdentity.GetOrCreate(), debugMode,
                spacesBackendUrlProvider: spacesBackendUrlProvider,
                contentIdProvider: contentIdProvider,
                workspaceIdProvider: workspaceIdProvider);
        }

        /// <summary>
        /// Sets the context builder used to resolve and build runtime context per request.
        /// </summary>
        public void SetContextBuilder(SpacesNPCContextBuilder builder)
        {
            contextBuilder = builder;
        }

        /// <summary>
        /// Sets the playback queue so the service can track when audio finishes playing.
        /// </summary>
        public void SetPlaybackQueue(AudioPlaybackQueue queue)
        {
            // Unsubscribing from the previous queue stops a replaced queue from still triggering
            // end-of-speech flushes.
            if (playbackQueue == queue) return;
            if (playbackQueue != null)
                playbackQueue.OnQueueEmpty -= HandlePlaybackQueueEmpty;
            playbackQueue = queue;
            if (playbackQueue != null)
                playbackQueue.OnQueueEmpty += HandlePlaybackQueueEmpty;
        }

        private void HandlePlaybackQueueEmpty()
        {
            // Flushes only after the audio stream has ended. A queue that empties between streamed
            // chunks must not end the speech early.
            if (audioStreamComplete)
            {
                inlineRunner?.FlushEndOfSpeech();
                audioStreamComplete = false;
            }
        }

        /// <summary>
        /// Processes an incoming user message through the Gateway with streaming.
        /// </summary>
        /// <param name="userMessage">Full text to send (may include participant name prefix).</param>
        /// <param name="senderName">Name of the sender (for logging purposes).</param>
        public void ProcessMessage(string userMessage, string senderName, MonoBehaviour runner)
        {
            // Isolation check: only reject when THIS NPC is busy. The caller is responsible
            // for deferring — this is a safety net, not the primary concurrency mechanism.
            if (IsProcessing)
            {
                Log($"Ignoring message from {senderName} — NPC is already processing");
                return;
            }

            // The runner is kept so CancelActiveRequest can stop the coroutine, and the inline
            // function runner starts its sub-coroutines on it.
            this.coroutineRunner = runner;
            activeRequest = runner.StartCoroutine(ProcessMessageCoroutine(userMessage, senderName));
        }

        /// <summary>
        /// Returns a copy of the full client-side conversation history.
        /// </summary>
        public ConversationHistoryMessage[] GetFullHistorySnapshot()
        {
            // Copies every entry, not just the trimmed gateway window, and does not share the list
            // itself.
            ConversationHistoryMessage[] snapshot = new ConversationHistoryMessage[conversationHistory.Count];
            for (int i = 0; i < conversationHistory.Count; i++)
            {
                snapshot[i] = new ConversationHistoryMessage
                {
                    Role = conversationHistory[i].role,
                    Content = conversationHistory[i].content,
                };
            }
            return snapshot;
        }

        public int FullHistoryCount => conversationHistory.Count;

        /// <summary>
        /// Handles a system-triggered ScriptedSpeech request. Bypasses the user-message
        /// flow: wraps the author instruction in a preamble + runtime context (own
        /// context, author data, peer-conversation data), sends it to GTS, and plays
        /// the resulting audio. Only the response is appended to conversationHistory.
        /// </summary>
        public void ProcessScriptedMessage(ClaraScriptedSpeechRequest request, MonoBehaviour runner)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Instruction))
            {
                Log("Scripted speech ignored — empty instruction");
                return;
            }

            if (IsProcessing)
            {
                Log("Scripted speech ignored — NPC is already processing");
                return;
            }

            this.coroutineRunner = runner;
            activeRequest = runner.StartCoroutine(ProcessScriptedMessageCoroutine(request));
        }

        /// <summary>
        /// Speaks a literal string verbatim through the NPC's voice. Bypasses GTS entirely:
        /// no LLM call, no streaming, no function-call markers. Does not append the text
        /// to conversation history unless <see cref="ClaraManualSpeechRequest.AppendToHistory"/>
        /// is set.
        /// </summary>
        public void SpeakManual(ClaraManualSpeechRequest request, MonoBehaviour runner)
        {
            if (request == null || string.IsNullOrWhiteSpace(request.Text))
            {
                Log("Manual speech ignored — empty text");
                // The request may be null here, hence the conditional call.
                request?.OnError?.Invoke("Text is empty");
                return;
            }

            if (IsProcessing)
            {
                Log("Manual speech ignored — NPC is already processing");
                // Busy callers get an error callback rather than being queued.
                request.OnError?.Invoke("NPC is busy");
                return;
            }

            this.coroutineRunner = runner;
            activeRequest = runner.StartCoroutine(SpeakManualCoroutine(request));
        }

        private IEnumerator SpeakManualCoroutine(ClaraManualSpeechRequest request)
        {
            IsProcessing = true;
            pendingManualRequest = request;
            bool errored = false;
            bool enqueued = false;

            yield return gatewayClient.RequestTTS(
                request.Text,
                onSuccess: base64Audio =>
                {
                    try
                    {
                        byte[] pcmData = Convert.FromBase64String(base64Audio);
                        var audioClip = SpacesNPCNetworkBridge.CreateAudioClipFromPCM(pcmData, request.Text);
                        if (audioClip != null && playbackQueue != null)
                        {
                            playbackQueue.Enqueue(audioClip, true, request.Text, null);
                            enqueued = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        errored = true;
                        Debug.LogError($"[SpacesNPCAIService:{npcConfig.NpcName}] Manual speech audio decode error: {ex.Message}");
                        request.OnError?.Invoke(ex.Message);
                    }

                    // After a decode error, no history entry, OnStarted or OnComplete is produced.
                    if (errored) return;

                    if (request.AppendToHistory)
                    {
                        conversationHistory.Add(new ChatMessage("assistant", request.Text));
                        Log($"Manual speech appended to history ({request.Text.Length} chars)");
                    }

                    OnAudioComplete?.Invoke();
                    request.OnStarted?.Invoke();
                },
                onError: error =>
                {
                    errored = true;
                    Debug.LogError($"[SpacesNPCAIService] Manual speech TTS error for NPC '{npcConfig.NpcName}': {error}");
                    request.OnError?.Invoke(error);
                },
                voicePreset: npcConfig.VoicePreset,
                onLimitReached: limitError =>
                {
                    Debug.LogWarning($"[SpacesNPCAIService] Usage limit reached for manual speech on NPC '{npcConfig.NpcName}': " +
                                     $"retry in {limitError.retry_after_seconds}s");
                    OnLimitReached?.Invoke(limitError);
                });

            // Await playback so IsProcessing reflects user-visible state (the NPC is still
            // "busy" until the last word actually leaves the speaker). This also means manual
            // speech can't overlap a GTS response in flight, which matches the busy-guard on
            // ProcessMessage.
            if (enqueued && playbackQueue != null)
            {
                // Waits only if a clip was actually enqueued. If the clip was null or there is no
                // queue, completion is reported right away.
                while (playbackQueue.IsPlaying)
                    yield return null;
            }

            IsProcessing = false;
            activeRequest = null;
            pendingManualRequest = null;

            // OnComplete still fires when nothing was enqueued, as long as neither error path ran.
            if (!errored)
            {
                request.OnComplete?.Invoke();
            }
        }

        /// <summary>
        /// Cancels the active request.
        /// </summary>
        public void CancelActiveRequest()
        {
            // IsProcessing is cleared even without a running coroutine, so this also unsticks a
            // stale busy flag.
            if (activeRequest != null && coroutineRunner != null)
            {
                coroutineRunner.StopCoroutine(activeRequest);
                activeRequest = null;
            }
            inlineRunner?.Cancel();
            IsProcessing = false;

            // Fire manual speech error callback so caller doesn't hang
            if (pendingManualRequest != null)
            {
                var manual = pendingManualRequest;
                // The field is cleared before the callback runs, so the callback fires at most
                // once even if the caller cancels again from inside it.
                pendingManualRequest = null;
                manual.OnError?.Invoke("Speech interrupted");
            }
        }

        /// <summary>
        /// Clears the conversation history, making the NPC forget all prior exchanges.
        /// </summary>
        public void ClearHistory()
        {
            conversationHistory.Clear();
            Log("Conversation history cleared");
        }

        /// <summary>
        /// Cancels any active request and clears conversation history.
        /// Used when a player takes control of the NPC and needs a fresh start.
        /// </summary>
        public void RestartConversation()
        {
            CancelActiveRequest();
            ClearHistory();
        }

        /// <summary>
        /// Cleans up resources.
        /// </summary>
        public void Cleanup()
        {
            // Identical to RestartConversation: cancel first, so an in-flight completion cannot
            // append to the history after it is cleared.
            CancelActiveRequest();
            ClearHistory();
        }

        /// <summary>
        /// Sends the user message through GTS streaming with the runtime context and the
        /// enabled tools, forwards tokens and audio chunks, and stamps the user message and
        /// the cleaned response into the conversation history on completion.
        /// </summary>
        private IEnumerator ProcessMessageCoroutine(string userMessage, string senderName)
        {
            IsProcessing = true;
            // Cancels tool sub-coroutines still running from an earlier stream before a fresh
            // runner replaces it.
            inlineRunner?.Cancel();
            audioStreamComplete = false;
            receivedAnyAudio = false;

            inlineRunner = new SpacesNPCInlineFunctionRunner(coroutineRunner, npcConfig.NpcName, debugMode, playbackQueue);

            string runtimeContext = null;
            if (contextBuilder != null && npcConfig.ContextLayers != NPCContextLayers.None)
            {
                // A failing context build is only logged. The request still goes out, without
                // runtime context.
                try { runtimeContext = contextBuilder.BuildRuntimeContext(); }
                catch (Exception ex) { Log($"Failed to build context: {ex.Message}"); }
            }
            // Tools follow the same layer flags as the context, so an NPC with no layers gets an
            // empty array.
            string[] enabledTools = BuildEnabledTools(npcConfig.ContextLayers);

            System.Text.StringBuilder cleanedResponse = new System.Text.StringBuilder();

            yield return gatewayClient.SendMessageStreaming(
                userMessage,
                GetTrimmedForGateway(),
                token =>
                {
                    string cleanedToken = inlineRunner.ProcessToken(token);
                    cleanedResponse.Append(cleanedToken);
                    if (!string.IsNullOrEmpty(cleanedToken)) OnTokenReceived?.Invoke(cleanedToken);
                },
                response =>
                {
                    cleanedResponse.Append(inlineRunner.Finalize());
                    string finalText = cleanedResponse.ToString();
                    // With no audio, the queue never drains for this response, so end-of-speech is
                    // flushed here instead of in HandlePlaybackQueueEmpty.
                    if (!receivedAnyAudio)
                        inlineRunner?.FlushEndOfSpeech();

                    // The user message and the reply are appended together, and only on success.
                    // The error path adds nothing, so a failed turn leaves no half exchange in the
                    // history.
                    conversationHistory.Add(new ChatMessage("user", userMessage));
                    conversationHistory.Add(new ChatMessage("assistant", finalText));
                    OnResponseComplete?.Invoke(finalText);
                },
                error =>
                {
                    Debug.LogError($"[SpacesNPCAIService] Error for NPC '{npcConfig.NpcName}': {error}");
                    OnError?.Invoke(error);
                },
                null,
                true,
                (audio, sentence, marks) =>
                {
                    receivedAnyAudio = true;
                    OnAudioChunkReceived?.Invoke(audio, sentence, marks);
                },
                () =>
                {
                    audioStreamComplete = true;
                    // If nothing is playing when the stream ends, end-of-speech is flushed now.
                    // Otherwise it waits for HandlePlaybackQueueEmpty, which checks
                    // audioStreamComplete.
                    if (playbackQueue == null || !playbackQueue.IsPlaying)
                    {
                        inlineRunner?.FlushEndOfSpeech();
                        audioStreamComplete = false;
                    }
                    OnAudioComplete?.Invoke();
                },
                npcConfig.PersonaDescription,
                npcConfig.VoicePreset,
                true,
                runtimeContext,
                limitError =>
                {
                    Debug.LogWarning($"[SpacesNPCAIService] Usage limit reached ({limitError.type}) for NPC '{npcConfig.NpcName}': " +
                                     $"retry in {limitError.retry_after_seconds}s");
                    OnLimitReached?.Invoke(limitError);
                },
                null,
                null,
                null,
                enabledTools);

            // Reached only when the streaming coroutine finishes, whether it succeeded or failed.
            // A stopped coroutine never gets here, which is why CancelActiveRequest resets
            // IsProcessing itself.
            IsProcessing = false;
            activeRequest = null;
        }

        /// <summary>
        /// One-shot ScriptedSpeech invocation. Assembles preamble + data layers into a
        /// single runtime-context string, sends the author instruction through GTS
        /// streaming and plays the resulting audio. Only the response is appended to
        /// <see cref="conversationHistory"/>, never the instruction.
        /// </summary>
        private IEnumerator ProcessScriptedMessageCoroutine(ClaraScriptedSpeechRequest request)
        {
            IsProcessing = true;

            // Cancel any prior stream's in-flight tool sub-coroutines so ScriptedSpeech
            // can't overlap a prior ProcessMessage that's still awaiting get_* responses.
            inlineRunner?.Cancel();
            audioStreamComplete = false;
            receivedAnyAudio = false;
            inlineRunner = new SpacesNPCInlineFunctionRunner(coroutineRunner, npcConfig.NpcName, debugMode, playbackQueue);

            string runtimeContext = BuildScriptedRuntimeContext(request);

            // ScriptedSpeech is author-triggered; the author IS the user here, so
            // honor the author's layer-configured NPC settings for the aiFunctions slots.
            string[] scriptedEnabledTools = BuildEnabledTools(npcConfig.ContextLayers);

            // Scripted calls send prior history only when the request asks for it. Otherwise they
            // send an empty list.
            var scriptedHistory = ((request.Layers & ClaraScriptedContextLayers.OwnHistory) != 0)
                ? GetTrimmedForGateway()
                : new System.Collections.Generic.List<ChatMessage>();

            System.Text.StringBuilder cleanedResponse = new System.Text.StringBuilder();

            yield return gatewayClient.SendMessageStreaming(
                request.Instruction,
                scriptedHistory,
                rawToken =>
                {
                    string cleanedToken = inlineRunner.ProcessToken(rawToken);
                    cleanedResponse.Append(cleanedToken);
                    if (!string.IsNullOrEmpty(cleanedToken)) OnTokenReceived?.Invoke(cleanedToken);
                },
                response =>
                {
                    cleanedResponse.Append(inlineRunner.Finalize());
                    string finalText = cleanedResponse.ToString();
                    if (!receivedAnyAudio)
                        inlineRunner?.FlushEndOfSpeech();

                    // Only the response is recorded. The instruction never enters the history, so
                    // later turns see the NPC speaking unprompted.
                    conversationHistory.Add(new ChatMessage("assistant", finalText));
                    OnResponseComplete?.Invoke(finalText);
                },
                error =>
                {
                    Debug.LogError($"[SpacesNPCAIService] Scripted speech error for NPC '{npcConfig.NpcName}': {error}");
                    OnError?.Invoke(error);
                },
                null,
                true,
                (audio, sentence, marks) =>
                {
                    receivedAnyAudio = true;
                    OnAudioChunkReceived?.Invoke(audio, sentence, marks);
                },
                () =>
                {
                    audioStreamComplete = true;
                    if (playbackQueue == null || !playbackQueue.IsPlaying)
                    {
                        inlineRunner?.FlushEndOfSpeech();
                        audioStreamComplete = false;
                    }
                    OnAudioComplete?.Invoke();
                },
                npcConfig.PersonaDescription,
                npcConfig.VoicePreset,
                true,
                runtimeContext,
                limitError =>
                {
                    Debug.LogWarning($"[SpacesNPCAIService] Usage limit reached for scripted speech on NPC '{npcConfig.NpcName}': " +
                                     $"retry in {limitError.retry_after_seconds}s");
                    OnLimitReached?.Invoke(limitError);
                },
                null,
                null,
                null,
                scriptedEnabledTools);

            IsProcessing = false;
            activeRequest = null;
        }

        /// <summary>
        /// Assembles the runtime context string for a ScriptedSpeech call: preamble,
        /// the NPC's own context, author data and peer-conversation data. Any missing
        /// input is omitted.
        /// </summary>
        private string BuildScriptedRuntimeContext(ClaraScriptedSpeechRequest request)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# Scripted Speech");
            sb.AppendLine(ScriptedSpeechPreamble);
            sb.AppendLine();

            if (contextBuilder != null && npcConfig.ContextLayers != NPCContextLayers.None)
            {
                string ownContext = null;
                try { ownContext = contextBuilder.BuildRuntimeContext(); }
                catch (Exception ex) { Log($"Scripted: failed to build own context: {ex.Message}"); }
                // An empty own context is left out, so no blank section is appended.
                if (!string.IsNullOrEmpty(ownContext))
                {
                    sb.AppendLine(ownContext);
                    sb.AppendLine();
                }
            }

            if (!string.IsNullOrEmpty(request.DynamicData))
            {
                sb.AppendLine("## Author Data");
                sb.AppendLine(request.DynamicData);
                sb.AppendLine();
            }

            // Peer-conversation data is appended as-is, without its own heading.
            if (!string.IsNullOrEmpty(request.NpcConversationsContext))
                sb.AppendLine(request.NpcConversationsContext);

            return sb.ToString();
        }

        /// <summary>
        /// Maps the currently-enabled NPC context layers to the per-turn aiFunctions slot
        /// values sent with every GTS request.
        /// </summary>
        private static string[] BuildEnabledTools(NPCContextLayers layers)
        {
            var list = new System.Collections.Generic.List<string>();
            // Each layer flag enables a fixed group of tool names. Flags not listed here add
            // nothing.
            if ((layers & NPCContextLayers.UserContext) != 0)
            {
                list.Add("get_session_context");
                list.Add("get_user_context");
            }
            if ((layers & NPCContextLayers.Objects) != 0)
            {
                list.Add("get_objects");
                list.Add("get_object_context");
            }
            if ((layers & NPCContextLayers.EventStream) != 0)
            {
                list.Add("get_event_stream");
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns <see cref="conversationHistory"/> trimmed to the last
        /// <see cref="GatewayHistoryLimit"/> messages for Gateway requests.
        /// </summary>
        private System.Collections.Generic.List<ChatMessage> GetTrimmedForGateway()
        {
            // Keeps the newest 30 messages. With 45 stored, start is 15 and 30 are returned. With
            // 12 stored, start is 0 and all 12 are returned. GetRange returns a new list, so the
            // gateway call cannot change the stored history.
            int start = Mathf.Max(0, conversationHistory.Count - GatewayHistoryLimit);
            return conversationHistory.GetRange(start, conversationHistory.Count - start);
        }

        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[SpacesNPCAIService:{npcConfig.NpcName}] {message}");
        }
    }
}
