/*
 * Runs one chat session with Clara by connecting a chat UI, an AI streaming service and optional
 * text-to-speech, speech-to-text and function executor services found at runtime. Typed or
 * submitted text becomes a user message and starts a turn. An empty Clara bubble is then filled
 * token by token through a streaming helper, and the turn ends when both the response and any
 * playing speech have finished. The local history list is shared with the remote-message helper,
 * and every event subscription is recorded so it can be undone on destroy. Start must run its
 * setup steps in a fixed order, because later steps use helpers built by earlier ones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Manages a chat session between the user and Clara.
    /// Handles message flow, AI processing, and UI updates.
    /// </summary>
    public class ClaraChatManager : MonoBehaviour, Melritec.Spaces.ClaraContext.IClaraChatDisplay, Melritec.Spaces.ClaraContext.IClaraConversationState
    {
        /// <summary>
        /// Awake fills chatUI and aiService from the same GameObject when they are not assigned in
        /// the Inspector; either can still end up null.
        /// </summary>
        [Header("References")]
        [SerializeField] private ClaraChatUI chatUI;
        /// <summary>
        /// When null, typed messages get a localized "no AI service" reply instead of a streamed
        /// response.
        /// </summary>
        [SerializeField] private ClaraAIService aiService;
        /// <summary>
        /// debugMode gates Log output and is handed to the streaming helper once in BuildHelpers,
        /// so changing it at runtime does not reach that helper.
        /// </summary>
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;
        
        /// <summary>
        /// The welcome message is added at Start, after every restart or rebuild, and is re-added
        /// in the new language when strings change.
        /// </summary>
        [Header("Welcome Message")]
        [SerializeField] private bool showWelcomeMessage = true;
        /// <summary>
        /// An empty string selects the localized Clara.Chat.Welcome text. A non-empty override is
        /// never retranslated by HandleStringsChanged.
        /// </summary>
        [Tooltip("Optional per-scene override for the welcome message. Leave empty to use the localized default.")]
        [SerializeField, TextArea(2, 4)] private string welcomeMessage = "";
        
        // Discovered at runtime
        private Melritec.Spaces.ClaraContext.IClaraTTSService ttsService;
        /// <summary>
        /// Only error and limit events are taken from the STT source; transcripts do not arrive
        /// here.
        /// </summary>
        private IClaraSTTEventSource sttService;
        /// <summary>
        /// May stay null: function calls are then parsed by the streaming helper but not executed,
        /// and StopAll is skipped on reset.
        /// </summary>
        private IClaraFunctionExecutor functionExecutor;

        /// <summary>
        /// These helpers are created in BuildHelpers during Start, so members that use them without
        /// a null check must not run before Start.
        /// </summary>
        private ClaraStreamingMessageHandler streaming;
        private ClaraConversationTurn turn;
        private ClaraGatewayErrorReporter errorReporter;
        private ClaraRemoteMessageHandler remote;
        /// <summary>
        /// The same list instance is passed to the remote handler, so remote messages and local
        /// ones share one ordered history.
        /// </summary>
        private readonly List<ClaraChatMessage> conversationHistory = new List<ClaraChatMessage>();

        /// <summary>
        /// OnClaraMessageSent also fires with empty content whenever an empty streaming bubble is
        /// created, and fires again with the cleaned text when a local response completes.
        /// </summary>
        public event Action<ClaraChatMessage> OnUserMessageSent;
        public event Action<ClaraChatMessage> OnClaraMessageSent;
        public event Action<ClaraChatMessage> OnRemoteUserMessageReceived;
        public event Action OnConversationRestarted;
        public event Action OnConversationTurnStarted;
        public event Action OnConversationTurnEnded;
        public event Action OnClaraStreamingStarted;
        public event Action<string> OnClaraStreamingToken;
        public event Action OnChatOpened;
        public event Action OnChatClosed;
        public event Action OnClaraStreamingSegmentEnded;
        
        // NPC processing state - when true, ignore local AI events
        public bool SuppressAIProcessing { get; set; } = false;
        /// <summary>
        /// Passed to the AI service with every locally processed message.
        /// </summary>
        public ClaraRequestOrigin RequestOrigin { get; set; }
        /// <summary>Local human's display name, stamped onto outgoing chat messages so remote peers/NPCs
        /// can tell human speakers apart in multi-user voice conversations. Empty = unnamed.</summary>
        public string LocalSenderName { get; set; }
        /// <summary>
        /// Each entry removes one handler that Subscribe added. UnsubscribeAll runs them in reverse
        /// order.
        /// </summary>
        private readonly List<Action> unsubscribers = new List<Action>();
        
        /// <summary>
        /// The null checks let these properties be read before Start has built the helpers.
        /// </summary>
        public bool IsStreaming => streaming != null && streaming.IsStreaming;
        
        public bool IsConversationActive => turn != null && turn.IsActive;
        public bool IsChatOpen => chatUI != null && chatUI.IsChatOpen;
        public int MessageCount => conversationHistory.Count;
        
        /// <summary>
        /// References are resolved in Awake so they exist before any other component's Start runs.
        /// </summary>
        private void Awake()
        {
            ValidateReferences();
        }
        
        /// <summary>
        /// DiscoverServices runs first because the streaming helper takes the function executor.
        /// BuildHelpers runs before SubscribeAll because the handlers use streaming, turn and
        /// errorReporter. The chat is closed last, after the welcome bubble is already in place.
        /// </summary>
        private void Start()
        {
            DiscoverServices();
            BuildHelpers();
            SubscribeAll();
            SeedWelcomeMessage();
            CloseChat();
        }
        
        private void OnDestroy()
        {
            UnsubscribeAll();
        }
        
        private void ValidateReferences()
        {
            chatUI = EnsureReference(chatUI, nameof(ClaraChatUI));
            aiService = EnsureReference(aiService, nameof(ClaraAIService));
        }
        
        /// <summary>
        /// Returns the Inspector value if it is set, otherwise a component of type T on this
        /// GameObject. The error is logged even when debugMode is off, and null is returned so the
        /// caller decides what to do.
        /// </summary>
        private T EnsureReference<T>(T existing, string typeName) where T : Component
        {
            if (existing != null)
            {
                return existing;
            }
            
            T fallback = GetComponent<T>();
            if (fallback == null)
            {
                Debug.LogError($"[{nameof(ClaraChatManager)}] {typeName} reference is not assigned and could not be found on this GameObject!");
            }
            return fallback;
        }
        
        /// <summary>
        /// Looks up each service by interface. A missing service only reduces features and is
        /// logged as such, never treated as an error.
        /// </summary>
        private void DiscoverServices()
        {
            ttsService = ClaraServiceLocator.FindByInterface<Melritec.Spaces.ClaraContext.IClaraTTSService>();
            sttService = ClaraServiceLocator.FindByInterface<IClaraSTTEventSource>();
            functionExecutor = ClaraServiceLocator.FindByInterface<IClaraFunctionExecutor>();
            
            if (ttsService == null)
            {
                Log("TTS service not found - functions will not be synchronized with speech");
            }
            if (functionExecutor == null)
            {
                Log("IClaraFunctionExecutor not found. Function calls will be parsed but not executed.");
            }
        }

        /// <summary>
        /// The helpers receive callbacks that raise this manager's events. Subscribers of the
        /// manager therefore see turn, streaming and remote activity without knowing the helpers
        /// exist.
        /// </summary>
        private void BuildHelpers()
        {
            streaming = new ClaraStreamingMessageHandler(chatUI, functionExecutor, debugMode);

            turn = new ClaraConversationTurn();
            turn.OnStarted += () => OnConversationTurnStarted?.Invoke();
            turn.OnEnded += () => OnConversationTurnEnded?.Invoke();

            // Error and limit notices are posted through AddClaraMessage, so they enter both the
            // history and the UI.
            errorReporter = new ClaraGatewayErrorReporter(streaming, content => AddClaraMessage(content));

            remote = new ClaraRemoteMessageHandler(
                chatUI, streaming, conversationHistory,
                msg => OnRemoteUserMessageReceived?.Invoke(msg),
                enabled => SetInputEnabled(enabled),
                () => OnClaraStreamingStarted?.Invoke(),
                token => OnClaraStreamingToken?.Invoke(token),
                msg => OnClaraMessageSent?.Invoke(msg));
        }

        /// <summary>
        /// Each source is subscribed only if it was found. The two speech-synced call events are
        /// forwarded to the streaming helper, which schedules and dispatches function calls timed
        /// to speech.
        /// </summary>
        private void SubscribeAll()
        {
            if (chatUI != null)
            {
                Subscribe<string>(h => chatUI.OnMessageSubmitted += h, h => chatUI.OnMessageSubmitted -= h, HandleUserMessage);
                Subscribe(h => chatUI.OnRestartRequested += h, h => chatUI.OnRestartRequested -= h, HandleRestartRequest);
                Subscribe(h => chatUI.OnChatOpened += h, h => chatUI.OnChatOpened -= h, HandleChatOpened);
                Subscribe(h => chatUI.OnChatClosed += h, h => chatUI.OnChatClosed -= h, HandleChatClosed);
            }

            if (aiService != null)
            {
                Subscribe<string>(h => aiService.OnTokenReceived += h, h => aiService.OnTokenReceived -= h, HandleAIToken);
                Subscribe<string>(h => aiService.OnResponseComplete += h, h => aiService.OnResponseComplete -= h, HandleAIResponseComplete);
                Subscribe<string>(h => aiService.OnError += h, h => aiService.OnError -= h, HandleAIError);
                Subscribe<ClaraGatewayClient.GatewayLimitError>(h => aiService.OnLimitReached += h, h => aiService.OnLimitReached -= h, HandleAILimitReached);
                Subscribe(h => aiService.OnMessageEnd += h, h => aiService.OnMessageEnd -= h, HandleAIMessageEnd);
            }

            if (sttService != null)
            {
                Subscribe<string>(h => sttService.OnError += h, h => sttService.OnError -= h, HandleSTTError);
                Subscribe<ClaraGatewayClient.GatewayLimitError>(h => sttService.OnLimitReached += h, h => sttService.OnLimitReached -= h, HandleSTTLimitReached);
                Log("Subscribed to STT events for chat error display");
            }

            if (ttsService != null)
            {
                Subscribe(h => ttsService.OnSpeechComplete += h, h => ttsService.OnSpeechComplete -= h, HandleSpeechComplete);
                Subscribe<string>(h => ttsService.OnSpeechSyncedCallScheduled += h, h => ttsService.OnSpeechSyncedCallScheduled -= h,
                          rawCall => streaming?.OnSpeechSyncedCallScheduled(rawCall));
                Subscribe<string>(h => ttsService.OnSpeechSyncedCallReady += h, h => ttsService.OnSpeechSyncedCallReady -= h,
                          rawCall => streaming?.DispatchSpeechSyncedCall(rawCall));
                Log("Subscribed to TTS events for conversation state tracking");
            }

            Subscribe(h => ClaraStrings.OnStringsChanged += h, h => ClaraStrings.OnStringsChanged -= h,
                      HandleStringsChanged);
        }
        
        private void UnsubscribeAll()
        {
            // Walking backwards undoes subscriptions in the reverse order they were made; the list
            // is then cleared so a second call does nothing.
            for (int i = unsubscribers.Count - 1; i >= 0; i--)
            {
                unsubscribers[i]();
            }
            unsubscribers.Clear();
        }
        
        /// <summary>
        /// The remove closure captures the same delegate instance that was added. This matters for
        /// lambda handlers, because a new lambda would not match the one registered and -= would
        /// remove nothing.
        /// </summary>
        private void Subscribe(Action<Action> add, Action<Action> remove, Action handler)
        {
            add(handler);
            unsubscribers.Add(() => remove(handler));
        }
        
        private void Subscribe<T>(Action<Action<T>> add, Action<Action<T>> remove, Action<T> handler)
        {
            add(handler);
            unsubscribers.Add(() => remove(handler));
        }
        
        private void SeedWelcomeMessage()
        {
            TryAddWelcomeMessage();
        }
        
        /// <summary>
        /// Posts through AddClaraMessage, so the welcome counts as a Clara entry in the history and
        /// raises OnClaraMessageSent.
        /// </summary>
        private void TryAddWelcomeMessage()
        {
            if (!showWelcomeMessage)
            {
                return;
            }
            string welcome = string.IsNullOrEmpty(welcomeMessage) ? ClaraStrings.Get("Clara.Chat.Welcome") : welcomeMessage;
            AddClaraMessage(welcome);
        }

        /// <summary>
        /// Retranslates the welcome only when the localized default is in use and no stream is
        /// running.
        /// </summary>
        private void HandleStringsChanged()
        {
            if (!showWelcomeMessage || !string.IsNullOrEmpty(welcomeMessage))
            {
                return;
            }
            if (IsStreaming)
            {
                return;
            }
            // Only a pristine single welcome message gets retranslated; real conversations are never touched.
            if (conversationHistory.Count != 1)
            {
                // For example, a history holding just the Clara welcome gets cleared and reposted
                // in the new language. A history of welcome plus one user message has a count of
                // two and is left unchanged.
                return;
            }
            // A speech-clip entry fails this check, because only Sender.Clara counts here.
            if (conversationHistory[0].MessageSender != ClaraChatMessage.Sender.Clara)
            {
                return;
            }
            conversationHistory.Clear();
            chatUI.ClearAllMessages();
            // Posted without raising OnClaraMessageSent, so listeners do not treat the
            // retranslation as a new reply.
            PostHistoryMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, ClaraStrings.Get("Clara.Chat.Welcome")));
        }

        /// <summary>
        /// Shared reset path for every conversation refresh: drop the per-turn streaming state first,
        /// then clear the UI.
        /// </summary>
        private void ClearLocalState(bool endTurn)
        {
            // The turn is reset silently, so OnConversationTurnEnded is not raised by a clear.
            // Rebuild passes endTurn false to leave the current turn as it is.
            streaming.Reset();
            if (endTurn)
            {
                turn.ResetSilently();
            }
            functionExecutor?.StopAll();
            conversationHistory.Clear();
            chatUI.ClearAllMessages();
        }

        /// <summary>
        /// Blank input is dropped. A debug-log command is answered in the UI only and never enters
        /// the history. Guest-gated users are ignored. Anything else starts a turn and is recorded
        /// before AI processing begins.
        /// </summary>
        private void HandleUserMessage(string messageContent)
        {
            if (string.IsNullOrWhiteSpace(messageContent))
            {
                return;
            }
            if (ClaraDebugLog.IsCommand(messageContent))
            {
                bool enabled = ClaraDebugLog.Toggle();
                // This reply goes straight to the UI, bypassing conversationHistory and
                // OnClaraMessageSent.
                chatUI.AddMessage(new ClaraChatMessage(ClaraChatMessage.Sender.Clara,
                    enabled ? "Debug-Log aktiviert. Anfragen ab jetzt werden gespeichert unter:\n" + ClaraDebugLog.OutputFolder + "\n(Deaktiviert sich bei Raumwechsel und Neustart automatisch; erneut /debuglog senden zum Ausschalten.)"
                            : "Debug-Log deaktiviert."));
                return;
            }
            if (ClaraGuestGate.IsPersonalClaraBlocked())
            {
                Log("User message ignored - guest user without an active stationary Clara");
                return;
            }
            Log($"User message received: {messageContent}");
            
            // The turn starts before the message is recorded, so turn-start listeners run before
            // OnUserMessageSent.
            turn.Start();
            
            var userMessage = new ClaraChatMessage(ClaraChatMessage.Sender.User, messageContent);
            // An empty or null name leaves SenderName unset.
            if (!string.IsNullOrEmpty(LocalSenderName)) userMessage.SenderName = LocalSenderName;
            conversationHistory.Add(userMessage);
            chatUI.AddMessage(userMessage);
            OnUserMessageSent?.Invoke(userMessage);
            
            // Skip local AI processing if NPC processing is active
            // The network event manager handles the AI request instead
            if (SuppressAIProcessing)
            {
                // Input stays enabled and the turn stays active. HandleAIResponseComplete ends the
                // turn later, even while suppressed.
                Log("AI processing suppressed - network bridge will handle");
                return;
            }
            
            if (aiService != null)
            {
                // Input is locked until the response completes, fails or hits a limit. The empty
                // bubble is created before the request so the first token has somewhere to go.
                SetInputEnabled(false);
                StartClaraStreamingMessage();
                aiService.ProcessMessage(messageContent, RequestOrigin);
            }
            else
            {
                Debug.LogWarning($"[{nameof(ClaraChatManager)}] No ClaraAIService assigned; replying with unavailable notice.");
                // With no AI service, the turn is closed at once after posting the notice.
                AddClaraMessage(ClaraStrings.Get("Clara.Chat.NoAiService"));
                turn.End();
            }
        }
        
        /// <summary>
        /// Public entry point for code other than the chat UI; it goes through the same handling as
        /// typed input.
        /// </summary>
        public void SubmitMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            HandleUserMessage(message);
        }
        
        /// <summary>
        /// Returns the UI bubble so callers such as the streaming path can keep writing into it.
        /// </summary>
        public ClaraChatMessageUI AddClaraMessage(string content)
        {
            var message = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, content);
            return PostClaraMessage(message, "Clara message sent");
        }

        public ClaraChatMessageUI AddSpeechClipMessage(string content, bool isForStationaryClara = false)
        {
            var message = new ClaraChatMessage(ClaraChatMessage.Sender.ClaraSpeechClip, content)
            {
                IsForStationaryClara = isForStationaryClara
            };
            return PostClaraMessage(message, $"SpeechClip message sent (stationary={isForStationaryClara})");
        }

        /// <summary>
        /// Order matters: the history is updated first, then the UI, then listeners, so listeners
        /// see the message already in the history.
        /// </summary>
        private ClaraChatMessageUI PostClaraMessage(ClaraChatMessage message, string logPrefix)
        {
            conversationHistory.Add(message);
            var ui = chatUI.AddMessage(message);
            OnClaraMessageSent?.Invoke(message);
            Log($"{logPrefix}: {message.Content}");
            return ui;
        }
        
        /// <summary>
        /// Creates a message bubble for streaming response and returns it.
        /// </summary>
        public ClaraChatMessageUI StartClaraStreamingMessage()
        {
            // The stream is marked active before the bubble exists, so IsStreaming is already true
            // when OnClaraStreamingStarted listeners run. The new empty bubble is also a Clara
            // history entry that the final response later replaces.
            streaming.BeginStream();
            OnClaraStreamingStarted?.Invoke();
            ClaraChatMessageUI bubble = AddClaraMessage("");
            streaming.AttachBubble(bubble);
            return bubble;
        }

        public void ShowNpcLimitMessage(string npcName, ClaraGatewayClient.GatewayLimitError limitError)
            => errorReporter.ShowNpcLimit(npcName, limitError);

        public void ShowNpcErrorMessage(string npcName, string error)
            => errorReporter.ShowNpcError(npcName, error);

        /// <summary>
        /// Suppressed tokens belong to a request handled elsewhere and are dropped.
        /// </summary>
        private void HandleAIToken(string token)
        {
            if (SuppressAIProcessing)
            {
                return;
            }
            // The helper returns only the displayable part of the token; listeners are told only
            // when something visible remains.
            string cleanToken = streaming.AppendLocalToken(token);
            if (!string.IsNullOrEmpty(cleanToken))
            {
                OnClaraStreamingToken?.Invoke(cleanToken);
            }
        }

        /// <summary>
        /// Each segment end flushes the current bubble and opens another empty one. A multi-part
        /// response therefore adds one Clara history entry per segment.
        /// </summary>
        private void HandleAIMessageEnd()
        {
            if (SuppressAIProcessing)
            {
                return;
            }
            Log($"Message end - starting new message bubble for thinking continuation");
            streaming.FlushAndResetForContinuation();
            ClaraChatMessageUI bubble = AddClaraMessage("");
            streaming.AttachBubble(bubble);
            OnClaraStreamingSegmentEnded?.Invoke();
        }
        
        private void HandleAIResponseComplete(string fullResponse)
        {
            if (SuppressAIProcessing)
            {
                // In the suppressed case, no text is written to history; only streaming, input and
                // turn state are reset.
                streaming.Reset();
                SetInputEnabled(true);
                turn.End();
                return;
            }
            Log($"AI response complete: {fullResponse.Length} chars");

            // The helper yields the response text with function calls removed. That text replaces
            // only the most recent Clara history entry, which is the latest streaming bubble.
            string clean = streaming.FinalizeLocalResponse(fullResponse);
            ReplaceLastClaraInHistory(clean);

            SetInputEnabled(true);

            OnClaraMessageSent?.Invoke(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, clean));

            // If speech is still playing, calls timed to the end of speech and the end of the turn
            // are left to HandleSpeechComplete.
            if (ttsService == null || !ttsService.IsPlaying)
            {
                streaming?.FlushEndOfSpeechCalls();
                turn.End();
            }
        }
        
        /// <summary>
        /// After a limit has been shown, the next AI error is swallowed once so the user does not
        /// see a second notice for the same failure. When suppressed, the flag is still consumed so
        /// it does not leak into a later local request.
        /// </summary>
        private void HandleAIError(string error)
        {
            if (SuppressAIProcessing)
            {
                errorReporter.TryConsumeAIErrorSuppression();
                FinishAILifecycle();
                return;
            }
            // A consumed suppression also skips FinishAILifecycle, because the limit handler has
            // already run it.
            if (errorReporter.TryConsumeAIErrorSuppression())
            {
                return;
            }
            errorReporter.ShowAIError(error);
            FinishAILifecycle();
        }
        
        private void HandleAILimitReached(ClaraGatewayClient.GatewayLimitError limitError)
        {
            if (SuppressAIProcessing)
            {
                FinishAILifecycle();
                errorReporter.MarkSuppressNextAIError();
                return;
            }
            // The suppression flag is set after finishing, so it only affects the error that
            // follows this limit.
            errorReporter.ShowAILimit(limitError);
            FinishAILifecycle();
            errorReporter.MarkSuppressNextAIError();
        }

        /// <summary>
        /// Shared by the error and limit paths: it closes the stream, unlocks input and ends the
        /// turn. Ending the turn raises OnConversationTurnEnded.
        /// </summary>
        private void FinishAILifecycle()
        {
            streaming.EndStream();
            SetInputEnabled(true);
            turn.End();
        }
        
        /// <summary>
        /// STT problems are only shown; they do not touch streaming or turn state.
        /// </summary>
        private void HandleSTTError(string error)
        {
            errorReporter.ShowSTTError(error);
        }
        
        private void HandleSTTLimitReached(ClaraGatewayClient.GatewayLimitError limitError)
        {
            errorReporter.ShowSTTLimit(limitError);
        }
        
        /// <summary>
        /// Runs when speech finishes. If tokens are still arriving, the turn stays open and
        /// HandleAIResponseComplete ends it once no speech is playing.
        /// </summary>
        private void HandleSpeechComplete()
        {
            streaming?.FlushEndOfSpeechCalls();
            if (!streaming.IsStreaming)
            {
                turn.End();
            }
        }
        
        private void ReplaceLastClaraInHistory(string content)
        {
            ClaraChatMessage.ReplaceLastClaraEntry(conversationHistory, content);
        }
        
        
        // === Remote messages (network) ===

        public void AddRemoteUserMessage(string senderName, string content)
            => remote.AddUserMessage(senderName, content);

        /// <summary>
        /// Remote streaming uses the shared history and the UI through the remote handler,
        /// independent of the local stream.
        /// </summary>
        public void StartRemoteStreamingMessage()
        {
            Log($"Starting remote streaming message");
            remote.StartStreamingMessage();
        }

        public void AppendToRemoteStreamingMessage(string token)
            => remote.AppendToken(token);

        public void FinalizeRemoteStreamingMessage(string fullResponse)
        {
            Log($"Finalizing remote streaming message: {fullResponse?.Length ?? 0} chars");
            remote.FinalizeStreamingMessage(fullResponse);
        }
        
        // === Conversation control ===
        
        private void HandleRestartRequest()
        {
            Log("Conversation restart requested");
            RestartConversation();
        }
        
        /// <summary>
        /// The parameterless overload exists so UI events and callers without arguments get a
        /// restart that includes the welcome.
        /// </summary>
        public void RestartConversation()
        {
            RestartConversation(showWelcome: true);
        }
        
        public void RestartConversation(bool showWelcome)
        {
            // Unlike ClearForRebuild, this also clears the AI service's own history, so the model
            // starts with no earlier context.
            ClearLocalState(endTurn: true);
            aiService?.ClearHistory();
            if (showWelcome)
            {
                TryAddWelcomeMessage();
            }
            OnConversationRestarted?.Invoke();
            Log("Conversation restarted");
        }
        
        /// <summary>
        /// Returns a copy of the conversation history.
        /// </summary>
        public List<ClaraChatMessage> GetConversationHistory()
        {
            // Copies the list only, so the message objects themselves are shared with this
            // manager.
            return new List<ClaraChatMessage>(conversationHistory);
        }
        
        /// <summary>
        /// Clears the chat UI and local conversation history without clearing AI service history.
        /// Use this before rebuilding the chat from preserved history.
        /// </summary>
        public void ClearForRebuild()
        {
            // The AI service history is kept, so a following rebuild can show the same
            // conversation the model still remembers.
            ClearLocalState(endTurn: true);
            Log("Chat cleared for rebuild (AI history preserved)");
        }
        
        /// <summary>
        /// Rebuilds the chat UI from the persistent conversation logger.
        /// Uses the full conversation history which persists across restarts.
        /// </summary>
        public void RebuildChatFromHistory()
        {
            // The turn is not reset here, so a conversation in progress stays active across the
            // rebuild.
            ClearLocalState(endTurn: false);
            
            // The welcome is placed first, so rebuilt messages appear after it, as in a fresh
            // conversation.
            TryAddWelcomeMessage();
            
            var logger = ClaraServiceLocator.FindByInterface<Melritec.Spaces.ClaraContext.IClaraConversationLogger>();
            if (logger == null)
            {
                // With no logger, the chat keeps only the welcome and OnConversationRestarted is
                // not raised.
                Log("Cannot rebuild chat - no conversation logger found");
                return;
            }
            
            var apiMessages = logger.GetMessagesForAPI();
            foreach (var apiMsg in apiMessages)
            {
                // Only the role "user" maps to a user message; every other role is shown as Clara.
                // For example, a "user" entry stays as typed, while an "assistant" entry is shown
                // as Clara with function calls stripped.
                ClaraChatMessage.Sender sender = apiMsg.Role == "user"
                    ? ClaraChatMessage.Sender.User
                    : ClaraChatMessage.Sender.Clara;
                string displayContent = sender == ClaraChatMessage.Sender.Clara
                    ? streaming.StripFunctionCalls(apiMsg.Content)
                    : apiMsg.Content;
                PostHistoryMessage(new ClaraChatMessage(sender, displayContent));
            }
            OnConversationRestarted?.Invoke();
            Log("Chat UI rebuilt from conversation history");
        }

        /// <summary>
        /// Adds to history and UI without raising OnClaraMessageSent, so replayed or retranslated
        /// messages are not reported as new ones.
        /// </summary>
        private void PostHistoryMessage(ClaraChatMessage message)
        {
            conversationHistory.Add(message);
            chatUI.AddMessage(message);
        }
        
        // === UI Control ===
        
        public void OpenChat(bool focusInput = true)
        {
            chatUI?.OpenChat(focusInput);
        }
        
        public void CloseChat()
        {
            chatUI?.CloseChat();
        }
        
        public void ToggleChat()
        {
            chatUI?.ToggleChat();
        }
        
        /// <summary>
        /// Also called by the remote handler through the callback given in BuildHelpers, so remote
        /// streams lock and unlock the same input.
        /// </summary>
        public void SetInputEnabled(bool enabled)
        {
            chatUI?.SetInputEnabled(enabled);
        }
        
        private void HandleChatOpened()
        {
            Log("Chat opened");
            OnChatOpened?.Invoke();
        }
        
        private void HandleChatClosed()
        {
            Log("Chat closed");
            OnChatClosed?.Invoke();
        }

        /// <summary>
        /// These explicit interface members discard the returned bubble; callers through the
        /// interface cannot stream into it.
        /// </summary>
        void Melritec.Spaces.ClaraContext.IClaraChatDisplay.AddClaraMessage(string content)
            => AddClaraMessage(content);

        void Melritec.Spaces.ClaraContext.IClaraChatDisplay.AddSpeechClipMessage(string content, bool isForStationaryClara)
            => AddSpeechClipMessage(content, isForStationaryClara);

        void Melritec.Spaces.ClaraContext.IClaraChatDisplay.OpenChat()
            => OpenChat(focusInput: true);

        bool Melritec.Spaces.ClaraContext.IClaraChatDisplay.IsChatOpen => IsChatOpen;

        /// <summary>
        /// Messages appear only when debugMode is on; errors from EnsureReference bypass this gate.
        /// </summary>
        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[{nameof(ClaraChatManager)}] {message}");
            }
        }
    }
    
    /// <summary>
    /// One chat entry with a sender kind, text, local creation time and optional speaker name.
    /// Sender, content and timestamp are fixed at construction, so changing text means building a
    /// new entry.
    /// </summary>
    [Serializable]
    public class ClaraChatMessage
    {
        /// <summary>
        /// ClaraSpeechClip entries count as Clara for IsFromClara but are distinguished by
        /// IsSpeechClip.
        /// </summary>
        public enum Sender { User, Clara, ClaraSpeechClip }
        
        public Sender MessageSender { get; }
        public string Content { get; }
        public DateTime Timestamp { get; }

        public string SenderName { get; set; }

        public ClaraChatMessage(Sender sender, string content)
        {
            MessageSender = sender;
            Content = content;
            // DateTime.Now records local time when the entry is created, not when it is shown.
            Timestamp = DateTime.Now;
        }
        
        public bool IsForStationaryClara { get; set; }
        public bool IsFromUser => MessageSender == Sender.User;
        public bool IsFromClara => MessageSender == Sender.Clara || MessageSender == Sender.ClaraSpeechClip;
        public bool IsSpeechClip => MessageSender == Sender.ClaraSpeechClip;

        /// <summary>
        /// Replaces the most recent Clara-authored entry in a conversation history list.
        /// </summary>
        public static void ReplaceLastClaraEntry(List<ClaraChatMessage> history, string content)
        {
            // Scans from the end and replaces the first entry whose IsFromClara is true, which
            // includes speech clips. For example, [User, Clara "", User] has index 1 replaced. An
            // empty list, or one with no Clara entry, is left unchanged.
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (history[i].IsFromClara)
                {
                    // The replacement is a new Sender.Clara entry with a new timestamp; SenderName
                    // and IsForStationaryClara from the old entry are not carried over.
                    history[i] = new ClaraChatMessage(Sender.Clara, content);
                    break;
                }
            }
        }
    }
}
