using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Fusion.XR.Shared;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.TTS;
using UnityEngine;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Lifecycle controller for the dual-mode authority model.
    ///
    /// Only ONE player owns the AI/TTS services at a time (the "zone owner").
    /// The first player in a zone becomes the owner. When they leave (or TTS finishes),
    /// authority transfers to the next player in the zone.
    ///
    /// Owner:  routes chat through network, runs AI, sends tokens via RPCs
    /// Proxy:  routes chat through network, receives tokens, displays locally
    /// </summary>
    public class StationaryClaraNetworkBridge : MonoBehaviour
    {
        private StationaryClaraNetworkObject networkObject;
        private ClaraChatManager chatManager;
        private ClaraAIService aiService;
        private ClaraTTSService ttsService;
        private StationaryClaraVoiceBroadcaster voiceBroadcaster;

        private bool isZoneOwner = false;
        private string localPlayerName;
        private int localPlayerId;
        private string zoneId;
        private bool isActive = false;

        private readonly Queue<(string sender, string message)> pendingMessages = new();
        private bool lastVoiceEnabledState = true;

        /// <summary>
        /// True while the owner is deferring authority release because AI or TTS is still active.
        /// </summary>
        public bool IsDeferredReleasePending => pendingAuthorityRelease || pendingTTSComplete;

        /// <summary>
        /// True after a deferred authority release has completed its RPC and cleanup.
        /// </summary>
        public bool IsDeferredReleaseCompleted => deferredReleaseCompleted;

        private bool pendingAuthorityRelease = false;
        private bool pendingTTSComplete = false;
        private bool deferredReleaseCompleted = false;
        private bool isReceivingStream = false;
        private bool pendingSelfRegistration = false;

        // Streaming function parser for filtering function calls from display
        private ClaraFunctionParser streamingFunctionParser;

        public void Initialize(ClaraChatManager chatManager, ClaraAIService aiService, ClaraTTSService ttsService)
        {
            this.chatManager = chatManager;
            this.aiService = aiService;
            this.ttsService = ttsService;
        }

        public void EnterZone(string zoneId, string playerName, int playerId)
        {
            this.zoneId = zoneId;
            this.localPlayerName = playerName;
            this.localPlayerId = playerId;
            this.isActive = true;

            Debug.Log($"[StationaryClaraNetworkBridge] EnterZone: {zoneId} as {playerName} (player {playerId})");

            // Find the network object for this zone
            networkObject = FindNetworkObjectForZone(zoneId);
            if (networkObject != null)
            {
                Debug.Log($"[StationaryClaraNetworkBridge] Found network object for zone {zoneId}");
                OnNetworkObjectReady();
            }
            else
            {
                Debug.Log($"[StationaryClaraNetworkBridge] Network object not found yet for zone {zoneId}, waiting...");
                StartCoroutine(WaitForNetworkObject());
            }
        }

        /// <summary>
        /// Exit the zone. Returns true if authority release was deferred (AI/TTS still active).
        /// Call ForceCleanup() from the view controller when the deferred release completes.
        /// </summary>
        public bool ExitZone()
        {
            if (!isActive) return false;

            Debug.Log($"[StationaryClaraNetworkBridge] ExitZone: {zoneId}");

            // Server handles departure: removes from player list and transfers authority if needed
            if (networkObject != null)
            {
                var runner = FusionConnectionManager.runner;
                if (runner != null && runner.LocalPlayer != PlayerRef.None)
                {
                    if (isZoneOwner && networkObject.HasStateAuthority)
                        networkObject.HandleOwnerLeft(runner.LocalPlayer);
                    else
                        networkObject.RPC_RequestLeaveZone(runner.LocalPlayer);
                }

                // If AI or TTS is active while we own authority, defer the release
                if (isZoneOwner)
                {
                    bool aiActive = networkObject.IsResponding;
                    bool ttsActive = ttsService != null && ttsService.IsPlaying;

                    if (aiActive || ttsActive)
                    {
                        Debug.Log($"[StationaryClaraNetworkBridge] Deferring authority release (AI: {aiActive}, TTS: {ttsActive})");
                        pendingAuthorityRelease = true;

                        // Start suppressing local processing immediately
                        if (chatManager != null) chatManager.SuppressAIProcessing = true;
                        if (aiService != null) aiService.SuppressHistoryUpdates = true;

                        // Only subscribe to TTS complete — AI must finish first
                        if (!aiActive && ttsActive)
                        {
                            pendingTTSComplete = true;
                            ttsService.OnSpeechComplete += HandleDeferredSpeechComplete;
                        }

                        // Don't teardown yet — keep state for completion
                        return true;
                    }
                }
            }

            isActive = false;
            Teardown();
            return false;
        }

        private void HandleDeferredSpeechComplete()
        {
            // This guard makes a late or repeated speech-complete event harmless after
            // ResumeFromDeferral or Teardown has already cancelled the wait.
            if (!pendingTTSComplete) return;
            Debug.Log($"[StationaryClaraNetworkBridge] Deferred authority release: TTS complete");

            if (ttsService != null)
                ttsService.OnSpeechComplete -= HandleDeferredSpeechComplete;

            pendingTTSComplete = false;
            CompleteDeferredRelease();
        }

        private void CompleteDeferredRelease()
        {
            // This runs only once per deferral. A resume clears the flag, so a completion arriving
            // after the player came back does not hand authority away.
            if (!pendingAuthorityRelease) return;
            Debug.Log($"[StationaryClaraNetworkBridge] Completing deferred authority release");

            pendingAuthorityRelease = false;

            // Transfer authority now
            if (networkObject != null && networkObject.HasStateAuthority)
            {
                networkObject.TransferAuthorityToLowestPlayer();
            }

            // Restore local services
            if (chatManager != null)
            {
                chatManager.SuppressAIProcessing = false;
                chatManager.RequestOrigin = ClaraRequestOrigin.Personal;
            }
            if (aiService != null)
                aiService.SuppressHistoryUpdates = false;

            deferredReleaseCompleted = true;
        }

        /// <summary>
        /// Resume from a deferred release - re-enable components that were pre-disabled.
        /// Called when the player re-enters the zone before authority release completed.
        /// </summary>
        public void ResumeFromDeferral()
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Resuming from deferred release");

            // Cancel deferred TTS wait if pending
            if (pendingTTSComplete && ttsService != null)
            {
                ttsService.OnSpeechComplete -= HandleDeferredSpeechComplete;
                pendingTTSComplete = false;
            }

            pendingAuthorityRelease = false;
            deferredReleaseCompleted = false;

            // Restore proper state based on current ownership
            if (isZoneOwner && chatManager != null)
            {
                chatManager.SuppressAIProcessing = false;
                chatManager.RequestOrigin = ClaraRequestOrigin.Stationary;
            }
            if (aiService != null)
                aiService.SuppressHistoryUpdates = false;

            // Re-register with server
            if (networkObject != null)
            {
                var runner = FusionConnectionManager.runner;
                if (runner != null && runner.LocalPlayer != PlayerRef.None)
                {
                    networkObject.RPC_RequestJoinZone(runner.LocalPlayer);
                }
            }

            // Rebuild chat since we may have missed events during deferral; a turn still running
            // keeps its chat, which streams on and already holds every message.
            if (chatManager != null && !chatManager.IsConversationActive)
            {
                chatManager.ClearForRebuild();
                RebuildChatFromHistory();
            }
        }

        /// <summary>
        /// Force cleanup without deferral. Used for unexpected disconnects.
        /// </summary>
        public void ForceCleanup()
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Force cleanup");
            isActive = false;
            Teardown();
        }

        private StationaryClaraNetworkObject FindNetworkObjectForZone(string zoneId)
        {
            var allNetObjects = FindObjectsOfType<StationaryClaraNetworkObject>();
            foreach (var netObj in allNetObjects)
            {
                // Objects that are not yet spawned or already despawned are skipped, so a stale
                // instance with the same zone id is never picked.
                if (netObj.Object == null || !netObj.Object.IsValid) continue;
                if (netObj.ZoneId.ToString() == zoneId)
                    return netObj;
            }
            return null;
        }

        private IEnumerator WaitForNetworkObject()
        {
            float elapsed = 0f;
            float nextWarnAt = 5f;
            // Polling stops when the player leaves (isActive false); otherwise it runs every frame
            // with no time limit and logs a warning every 5 seconds, at 5 s, 10 s, 15 s and so on.
            while (isActive)
            {
                networkObject = FindNetworkObjectForZone(zoneId);
                if (networkObject != null)
                {
                    OnNetworkObjectReady();
                    yield break;
                }
                elapsed += Time.deltaTime;
                if (elapsed >= nextWarnAt)
                {
                    Debug.LogWarning($"[StationaryClaraNetworkBridge] Still waiting for network object for zone {zoneId} after {elapsed:F1}s");
                    nextWarnAt += 5f;
                }
                yield return null;
            }
        }

        private void OnNetworkObjectReady()
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Network object ready for zone {zoneId}");

            var runner = FusionConnectionManager.runner;
            if (runner == null) return;

            // If someone holds authority, ask them to register us.
            // Otherwise claim authority and register ourselves once it arrives.
            if (networkObject.Object.StateAuthority != PlayerRef.None)
            {
                networkObject.RPC_RequestJoinZone(runner.LocalPlayer);
            }
            else
            {
                Debug.Log($"[StationaryClaraNetworkBridge] No authority on zone {zoneId}, requesting it directly");
                // RequestStateAuthority does not take effect immediately, so HasStateAuthority
                // just below is usually still false and setup starts in proxy mode. The
                // authority-changed callback then switches roles.
                networkObject.Object.RequestStateAuthority();
                pendingSelfRegistration = true;
            }

            // Track ownership state
            isZoneOwner = networkObject.HasStateAuthority;

            // Subscribe to authority changes (for future transfers)
            networkObject.OnAuthorityChanged += HandleAuthorityChanged;

            // Subscribe to IsResponding changes (drives input lockout)
            networkObject.OnIsRespondingUpdated += HandleIsRespondingChanged;

            // Subscribe to player count changes (drives skip permission)
            networkObject.OnPlayerCountUpdated += HandlePlayerCountChanged;

            // Subscribe to SpeechClip sync on the network object (all instances)
            networkObject.OnSpeechClipReceived += HandleNetworkSpeechClip;

            // Subscribe on the TTS service for locally-triggered SpeechClips.
            // Use stationary-specific event to avoid triggering XR VoiceBroadcaster.
            if (ttsService != null)
                ttsService.OnStationarySpeechClipRequested += HandleLocalSpeechClipTriggered;

            if (isZoneOwner)
            {
                SetupAsZoneOwner();
            }
            else
            {
                SetupAsProxy();
            }

            // Set skip permission based on current player count
            if (ttsService != null && networkObject != null)
                ttsService.SkipAllowed = networkObject.PlayerCount <= 1;
        }

        private void SetupAsZoneOwner()
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Setting up as zone owner - chatManager={chatManager != null}, aiService={aiService != null}, ttsService={ttsService != null}");

            isZoneOwner = true;

            // Create function parser to filter function calls from streamed display text
            streamingFunctionParser = new ClaraFunctionParser();

            // Chat manager settings
            if (chatManager != null)
            {
                chatManager.SuppressAIProcessing = false;  // We run the AI
                chatManager.RequestOrigin = ClaraRequestOrigin.Stationary;
                chatManager.LocalSenderName = networkObject.PlayerCount > 1 ? localPlayerName : null;

                // Listen for locally-submitted user messages (e.g. from UI)
                chatManager.OnUserMessageSent += HandleLocalUserMessageSent;
            }

            // TTS settings (full normal behavior)
            if (ttsService != null)
            {
                ttsService.SuppressLocalPlayback = false;
                // The owner keeps playing TTS even when muted, so the timing of the shared
                // playback stays the same for everyone.
                ttsService.ContinuePlaybackWhenMuted = true;
            }

            // Subscribe to AI service events for token routing
            if (aiService != null)
            {
                aiService.OnTokenReceived += HandleLocalTokenReceived;
                aiService.OnResponseComplete += HandleLocalResponseComplete;
                aiService.OnError += HandleLocalError;
                Debug.Log($"[StationaryClaraNetworkBridge] Subscribed to AI service events");
            }
            else
            {
                Debug.LogError($"[StationaryClaraNetworkBridge] aiService is NULL - cannot subscribe to AI events!");
            }

            // Subscribe to remote user messages (from other players via RPC)
            if (networkObject != null)
            {
                networkObject.OnUserMessageReceived += HandleRemoteUserMessage;
                Debug.Log($"[StationaryClaraNetworkBridge] Subscribed to OnUserMessageReceived for remote messages");
            }
            else
            {
                Debug.LogError($"[StationaryClaraNetworkBridge] networkObject is NULL - cannot subscribe to OnUserMessageReceived!");
            }

            // Wire voice broadcaster to send audio
            WireVoiceBroadcasterAsOwner();

            // Zone is initialized
            var movementSync = networkObject?.GetComponent<StationaryClaraMovementSync>();
            movementSync?.SetLocalPlayerInZone(true);

            // Rebuild chat if late joiner
            RebuildChatFromHistory();

        }

        private void SetupAsProxy()
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Setting up as proxy for zone {zoneId}, networkObject={networkObject != null}");
            isZoneOwner = false;

            // Chat manager settings
            if (chatManager != null)
            {
                chatManager.SuppressAIProcessing = true;   // Owner runs the AI
                chatManager.RequestOrigin = ClaraRequestOrigin.Stationary;
                chatManager.LocalSenderName = networkObject.PlayerCount > 1 ? localPlayerName : null;

                // Listen for locally-submitted user messages to route to owner
                chatManager.OnUserMessageSent += HandleProxyUserMessageSent;
            }

            // TTS settings
            if (ttsService != null)
            {
                // A proxy never plays TTS itself; its audio arrives through the voice broadcaster
                // from the owner.
                ttsService.SuppressLocalPlayback = true;   // Owner handles TTS playback
            }

            // Subscribe to network events
            if (networkObject != null)
            {
                Debug.Log($"[StationaryClaraNetworkBridge] Subscribing to network events as proxy");
                networkObject.OnUserMessageReceived += HandleNetworkUserMessage;
                networkObject.OnStreamTokenReceived += HandleNetworkStreamToken;
                networkObject.OnResponseCompleted += HandleNetworkResponseComplete;
                networkObject.OnClaraErrorReceived += HandleNetworkClaraError;
            }
            else
            {
                Debug.LogError($"[StationaryClaraNetworkBridge] SetupAsProxy: networkObject is NULL! Cannot subscribe to events.");
            }

            // Wire voice broadcaster to receive audio
            WireVoiceBroadcasterAsRemote();

            // Zone is initialized
            var movementSync = networkObject?.GetComponent<StationaryClaraMovementSync>();
            movementSync?.SetLocalPlayerInZone(true);

            // Rebuild chat if late joiner
            RebuildChatFromHistory();
        }

        private void Teardown()
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Teardown");

            var movementSync = networkObject?.GetComponent<StationaryClaraMovementSync>();
            movementSync?.SetLocalPlayerInZone(false);

            // Disable voice broadcasting
            if (voiceBroadcaster != null)
            {
                voiceBroadcaster.SetLocalPlayerInZone(false);
            }

            // Unsubscribing comes before flags are reset so no network event can reach a
            // half-cleared bridge.
            UnsubscribeAll();

            // Clean up deferred TTS callback if pending
            if (pendingTTSComplete && ttsService != null)
            {
                ttsService.OnSpeechComplete -= HandleDeferredSpeechComplete;
                pendingTTSComplete = false;
            }

            // Restore chat manager to local mode
            if (chatManager != null)
            {
                chatManager.SuppressAIProcessing = false;
                chatManager.RequestOrigin = ClaraRequestOrigin.Personal;
                chatManager.LocalSenderName = null;
            }

            // Restore AI service
            if (aiService != null)
                aiService.SuppressHistoryUpdates = false;

            // Restore TTS service
            if (ttsService != null)
            {
                ttsService.SuppressLocalPlayback = false;
                ttsService.ContinuePlaybackWhenMuted = false;
                ttsService.SkipAllowed = true;
                // This clears every subscriber to the event, not only this bridge's handler,
                // because the stationary clip event is reset in full when the zone is left.
                ttsService.OnStationarySpeechClipRequested = null;
            }

            // Clean up voice broadcaster
            if (voiceBroadcaster != null)
            {
                voiceBroadcaster.Cleanup();
                voiceBroadcaster = null;
            }

            // Re-enable input so chat works normally outside sessions
            chatManager?.SetInputEnabled(true);

            pendingMessages.Clear();
            networkObject = null;
            isZoneOwner = false;
            pendingAuthorityRelease = false;
            pendingTTSComplete = false;
            deferredReleaseCompleted = false;
            isReceivingStream = false;
            pendingSelfRegistration = false;
            streamingFunctionParser = null;
        }

        private void UnsubscribeAll()
        {
            if (networkObject != null)
            {
                networkObject.OnAuthorityChanged -= HandleAuthorityChanged;
                networkObject.OnIsRespondingUpdated -= HandleIsRespondingChanged;
                networkObject.OnPlayerCountUpdated -= HandlePlayerCountChanged;
                networkObject.OnUserMessageReceived -= HandleRemoteUserMessage;
                // Both owner and proxy handlers are removed without regard to the current role;
                // removing a handler that was never added does nothing.
                networkObject.OnUserMessageReceived -= HandleNetworkUserMessage;
                networkObject.OnStreamTokenReceived -= HandleNetworkStreamToken;
                networkObject.OnResponseCompleted -= HandleNetworkResponseComplete;
                networkObject.OnClaraErrorReceived -= HandleNetworkClaraError;
                networkObject.OnSpeechClipReceived -= HandleNetworkSpeechClip;
            }
            if (aiService != null)
            {
                aiService.OnTokenReceived -= HandleLocalTokenReceived;
                aiService.OnResponseComplete -= HandleLocalResponseComplete;
                aiService.OnError -= HandleLocalError;
            }
            if (chatManager != null)
            {
                chatManager.OnUserMessageSent -= HandleLocalUserMessageSent;
                chatManager.OnUserMessageSent -= HandleProxyUserMessageSent;
            }
            if (ttsService != null)
            {
                ttsService.OnStationarySpeechClipRequested -= HandleLocalSpeechClipTriggered;
            }
        }

        private void OnDestroy()
        {
            UnsubscribeAll();
            if (voiceBroadcaster != null) voiceBroadcaster.Cleanup();
        }

        #region Voice Broadcasting

        private void WireVoiceBroadcasterAsOwner()
        {
            if (networkObject == null) return;

            voiceBroadcaster = networkObject.GetComponent<StationaryClaraVoiceBroadcaster>();
            if (voiceBroadcaster != null && aiService != null && ttsService != null)
            {
                voiceBroadcaster.InitializeAsOwner(aiService, ttsService);
                // The owner gets audio from its own TTS through InitializeAsOwner; proxies are
                // wired with the avatar speech driver instead.
                voiceBroadcaster.SetLocalPlayerInZone(true);
                Debug.Log($"[StationaryClaraNetworkBridge] VoiceBroadcaster initialized as owner (audio enabled)");
            }

            // Wire local SpeechDriver to local TTS AudioSource (owner plays own audio)
            if (ttsService != null)
            {
                // The owner's avatar lip-sync reads straight from the local TTS audio source,
                // because the owner does not receive its own broadcast.
                var speechDriver = networkObject.GetComponentInChildren<Melritec.Spaces.Clara.Avatar.ClaraSpeechDriver>();
                if (speechDriver != null)
                {
                    speechDriver.SetAudioSource(ttsService.VoiceAudioSource);
                    Debug.Log($"[StationaryClaraNetworkBridge] SpeechDriver wired to TTS AudioSource (owner)");
                }

                WireVoiceToggleToMute();
            }
        }

        private void WireVoiceBroadcasterAsRemote()
        {
            if (networkObject == null) return;

            voiceBroadcaster = networkObject.GetComponent<StationaryClaraVoiceBroadcaster>();
            if (voiceBroadcaster != null)
            {
                var speechDriver = networkObject.GetComponentInChildren<Melritec.Spaces.Clara.Avatar.ClaraSpeechDriver>();
                if (speechDriver != null)
                {
                    voiceBroadcaster.InitializeAsRemote(speechDriver);
                    voiceBroadcaster.SetLocalPlayerInZone(true);
                    Debug.Log($"[StationaryClaraNetworkBridge] VoiceBroadcaster initialized as remote (audio enabled)");
                }

                WireVoiceToggleToMute();
            }
        }

        /// <summary>
        /// Sync the broadcaster mute state with the local TTS voice toggle.
        /// Called on wiring and polled in Update() to catch SpeechToggle changes.
        /// </summary>
        private void WireVoiceToggleToMute()
        {
            if (ttsService == null || voiceBroadcaster == null) return;

            lastVoiceEnabledState = ttsService.IsVoiceEnabled;
            // Mute audio if voice is off, regardless of owner/proxy status.
            voiceBroadcaster.SetLocalMuted(!ttsService.IsVoiceEnabled);

            Debug.Log($"[StationaryClaraNetworkBridge] Initial voice mute state set (muted={!ttsService.IsVoiceEnabled}, isOwner={isZoneOwner})");
        }

        #endregion

        #region Authority Transfer

        private void HandleAuthorityChanged()
        {
            if (networkObject == null || !isActive)
            {
                Debug.Log($"[StationaryClaraNetworkBridge] HandleAuthorityChanged skipped: networkObject={networkObject != null}, isActive={isActive}");
                return;
            }

            // If we requested authority to self-register, complete the registration now.
            if (pendingSelfRegistration)
            {
                var runner = FusionConnectionManager.runner;
                if (runner != null && runner.LocalPlayer != PlayerRef.None)
                {
                    if (networkObject.HasStateAuthority)
                    {
                        // We obtained authority — register directly through the local object.
                        Debug.Log($"[StationaryClaraNetworkBridge] Self-registering after claiming authority");
                        pendingSelfRegistration = false;
                        networkObject.RegisterPlayerDirect(runner.LocalPlayer);
                    }
                    else if (networkObject.Object.StateAuthority != PlayerRef.None)
                    {
                        // Someone else holds authority — ask them to register us
                        Debug.Log($"[StationaryClaraNetworkBridge] Sending deferred join RPC to new authority");
                        pendingSelfRegistration = false;
                        networkObject.RPC_RequestJoinZone(runner.LocalPlayer);
                    }
                }
            }

            // The self-registration step above must run before this early return, because
            // obtaining authority we asked for can also be the ownership flip handled below.
            bool wasOwner = isZoneOwner;
            isZoneOwner = networkObject.HasStateAuthority;

            if (wasOwner == isZoneOwner)
            {
                Debug.Log($"[StationaryClaraNetworkBridge] HandleAuthorityChanged: no change (wasOwner={wasOwner}, isOwner={isZoneOwner})");
                return;
            }

            Debug.Log($"[StationaryClaraNetworkBridge] Authority changed: wasOwner={wasOwner}, isOwner={isZoneOwner}, aiService={aiService != null}, ttsService={ttsService != null}");

            // Unsubscribe from old configuration
            UnsubscribeAll();

            // Clear state
            isReceivingStream = false;
            if (voiceBroadcaster != null) voiceBroadcaster.Cleanup();
            // Any request the old role had in flight is cancelled and queued messages are dropped,
            // so a demoted owner stops sending tokens and a promoted proxy starts with an empty
            // queue.
            aiService?.CancelCurrentRequest();
            pendingMessages.Clear();

            // Re-subscribe transfer/UI events only (NOT messages yet)
            networkObject.OnAuthorityChanged += HandleAuthorityChanged;
            networkObject.OnIsRespondingUpdated += HandleIsRespondingChanged;
            networkObject.OnPlayerCountUpdated += HandlePlayerCountChanged;
            networkObject.OnSpeechClipReceived += HandleNetworkSpeechClip;
            if (ttsService != null)
                ttsService.OnStationarySpeechClipRequested += HandleLocalSpeechClipTriggered;

            // Clear chat so it can be rebuilt from network history
            chatManager?.ClearForRebuild();

            if (isZoneOwner)
                SetupAsZoneOwner();
            else
                SetupAsProxy();
        }

        // Owner receives user message from their local ClaraChatManager - broadcast to all
        private void HandleLocalUserMessageSent(ClaraChatMessage message)
        {
            Debug.Log($"[StationaryClaraNetworkBridge] HandleLocalUserMessageSent: isZoneOwner={isZoneOwner}, networkObject={networkObject != null}");

            if (!isZoneOwner || networkObject == null) return;

            // Record the message in network history and mark a response as in progress
            if (networkObject.HasStateAuthority)
            {
                networkObject.IsResponding = true;
                networkObject.AddMessage(true, localPlayerName, message.Content);
            }

            Debug.Log($"[StationaryClaraNetworkBridge] Broadcasting user message to all clients: {localPlayerName} (player {localPlayerId}): {message.Content}");
            // Send with player ID so receiving clients can filter out their own echo
            networkObject.RPC_UserMessageBroadcast(localPlayerName, localPlayerId, message.Content);
        }

        // Owner receives AI tokens and routes them
        private void HandleLocalTokenReceived(string token)
        {
            if (!isZoneOwner || networkObject == null) return;
            // Tokens from requests with another origin, such as direct chat, are not sent to the
            // zone.
            if (aiService == null || aiService.ActiveRequestOrigin != ClaraRequestOrigin.Stationary) return;

            if (streamingFunctionParser == null)
                streamingFunctionParser = new ClaraFunctionParser();

            // Text held back as a possible function call is sent later by FlushBuffer in
            // HandleLocalResponseComplete.
            var parseResult = streamingFunctionParser.ParseStreamingChunk(token);

            // Send display-safe text (function calls stripped)
            if (!string.IsNullOrEmpty(parseResult.DisplayText))
                networkObject.RPC_StreamToken(parseResult.DisplayText);
            // Note: we intentionally do NOT send FunctionTokens - non-owners don't execute functions
        }

        // Owner's AI response completed
        private void HandleLocalResponseComplete(string fullResponse)
        {
            if (networkObject == null) return;
            if (aiService == null || aiService.ActiveRequestOrigin != ClaraRequestOrigin.Stationary) return;

            // Flush any remaining buffered text from the streaming parser
            string flushedText = streamingFunctionParser?.FlushBuffer();
            if (!string.IsNullOrEmpty(flushedText))
                networkObject.RPC_StreamToken(flushedText);
            streamingFunctionParser = null;

            // Send clean response as authoritative final text (no function calls)
            var completeResult = new ClaraFunctionParser().ParseComplete(fullResponse);
            networkObject.RPC_ResponseComplete(completeResult.DisplayText);

            if (networkObject.HasStateAuthority)
                networkObject.IsResponding = false;


            // During a deferred release, queued messages are not processed, so the leaving owner
            // starts no new response.
            if (pendingAuthorityRelease)
            {
                if (ttsService != null && ttsService.IsPlaying)
                {
                    Debug.Log($"[StationaryClaraNetworkBridge] AI complete, waiting for TTS to finish");
                    pendingTTSComplete = true;
                    ttsService.OnSpeechComplete += HandleDeferredSpeechComplete;
                }
                else
                {
                    CompleteDeferredRelease();
                }
            }
            else
                ProcessNextPendingMessage();
        }

        // Owner's AI encountered an error
        private void HandleLocalError(string error)
        {
            if (networkObject == null) return;
            if (aiService == null || aiService.ActiveRequestOrigin != ClaraRequestOrigin.Stationary) return;

            networkObject.RPC_ClaraError(error);
            if (networkObject.HasStateAuthority)
                networkObject.IsResponding = false;

            if (pendingAuthorityRelease)
            {
                if (ttsService != null && ttsService.IsPlaying)
                {
                    Debug.Log($"[StationaryClaraNetworkBridge] Error occurred, waiting for TTS to finish");
                    pendingTTSComplete = true;
                    ttsService.OnSpeechComplete += HandleDeferredSpeechComplete;
                }
                else
                {
                    CompleteDeferredRelease();
                }
            }
            else
                ProcessNextPendingMessage();
        }

        private void ProcessNextPendingMessage()
        {
            // Messages are taken one at a time; the next one starts only when the current response
            // completes or fails, and IsResponding stays true in between.
            if (pendingMessages.Count == 0) return;

            var (sender, message) = pendingMessages.Dequeue();
            Debug.Log($"[StationaryClaraNetworkBridge] Processing queued message from {sender} ({pendingMessages.Count} remaining)");

            // Set IsResponding before processing so proxies know it's in progress
            if (networkObject != null && networkObject.HasStateAuthority)
                networkObject.IsResponding = true;

            // The queued message was already added to chat when it was queued, so only the
            // streaming reply is started here.
            chatManager.StartClaraStreamingMessage();
            aiService.ProcessMessage(message, ClaraRequestOrigin.Stationary);
        }

        // Owner receives a remote client's typed message via RPC
        private void HandleRemoteUserMessage(string senderName, int senderPlayerId, string message)
        {
            Debug.Log($"[StationaryClaraNetworkBridge] HandleRemoteUserMessage: isZoneOwner={isZoneOwner}, chatManager={chatManager != null}, aiService={aiService != null}, from={senderName}");
            if (!isZoneOwner || chatManager == null || aiService == null)
            {
                Debug.LogWarning($"[StationaryClaraNetworkBridge] HandleRemoteUserMessage SKIPPED: isZoneOwner={isZoneOwner}, chatManager={chatManager != null}, aiService={aiService != null}");
                return;
            }

            // If already responding, queue the message for later processing
            if (networkObject.IsResponding)
            {
                Debug.Log($"[StationaryClaraNetworkBridge] Queuing remote message from {senderName} (already responding)");
                pendingMessages.Enqueue((senderName, message));

                // Still add user message to chat immediately so participants see it
                chatManager.AddRemoteUserMessage(senderName, message);
                return;
            }

            ProcessRemoteMessage(senderName, message);
        }

        private void ProcessRemoteMessage(string senderName, string message)
        {
            Debug.Log($"[StationaryClaraNetworkBridge] Owner processing remote user message from {senderName}");

            // Add user message to owner's display and AI history (sender's name as prefix)
            chatManager.AddRemoteUserMessage(senderName, message);

            // Set IsResponding so it syncs to proxies and locks their input
            if (networkObject != null && networkObject.HasStateAuthority)
                networkObject.IsResponding = true;

            // Trigger streaming display and AI processing
            chatManager.StartClaraStreamingMessage();
            aiService.ProcessMessage(message, ClaraRequestOrigin.Stationary);
        }

        // Proxy receives user message from other players
        private void HandleNetworkUserMessage(string senderName, int senderPlayerId, string message)
        {
            if (chatManager == null) return;

            // Skip our own messages — we already added them locally via WriteInput → OnUserMessageSent
            if (senderPlayerId == localPlayerId) return;

            chatManager.AddRemoteUserMessage(senderName, message);
        }

        // Proxy receives stream token from owner
        private void HandleNetworkStreamToken(string token)
        {
            if (chatManager == null) return;

            // Owner displays its own stream locally
            if (isZoneOwner) return;

            // The first token opens a placeholder message; later tokens append to it until
            // complete or error closes it.
            if (!isReceivingStream)
            {
                isReceivingStream = true;
                Debug.Log($"[StationaryClaraNetworkBridge] Starting remote streaming message");
                chatManager.StartRemoteStreamingMessage();
            }

            chatManager.AppendToRemoteStreamingMessage(token);
        }

        // Proxy receives response complete from owner
        private void HandleNetworkResponseComplete(string fullCleanResponse)
        {
            Debug.Log($"[StationaryClaraNetworkBridge] HandleNetworkResponseComplete: isZoneOwner={isZoneOwner}, chatManager={chatManager != null}");

            if (chatManager == null) return;
            if (isZoneOwner)
            {
                return;
            }

            isReceivingStream = false;
            Debug.Log($"[StationaryClaraNetworkBridge] Finalizing remote streaming message");
            chatManager.FinalizeRemoteStreamingMessage(fullCleanResponse);
        }

        // Proxy receives error from owner
        private void HandleNetworkClaraError(string error)
        {
            if (chatManager == null) return;

            // An error also closes the open stream, so the next response starts a fresh
            // placeholder.
            isReceivingStream = false;
            chatManager.FinalizeRemoteStreamingMessage($"Error: {error}");
        }

        // Proxy receives locally-submitted user message from MelritecInputFieldView
        private void HandleProxyUserMessageSent(ClaraChatMessage message)
        {
            if (isZoneOwner || networkObject == null) return;

            Debug.Log($"[StationaryClaraNetworkBridge] Proxy submitting message to owner: {message.Content}");
            networkObject.RPC_SubmitUserMessage(localPlayerName, message.Content);
        }

        // Local ClaraTTSService requests a stationary SpeechClip broadcast (from [speech:] blocks)
        private void HandleLocalSpeechClipTriggered(string text)
        {
            if (networkObject == null) return;

            Debug.Log($"[StationaryClaraNetworkBridge] Routing local SpeechClip to network: {text.Length} chars");
            // The clip is sent through the network instead of being played directly, so every
            // instance, this one included, adds it in the same order and only the owner speaks it.
            networkObject.RPC_SubmitSpeechClip(text);
        }

        // All instances: SpeechClip received - add to chat and play TTS on owner only
        private void HandleNetworkSpeechClip(string text)
        {
            if (chatManager == null) return;

            Debug.Log($"[StationaryClaraNetworkBridge] Received SpeechClip broadcast: {text.Length} chars, isOwner={isZoneOwner}");

            // Read-only: add to chat like a Clara message
            chatManager.AddSpeechClipMessage(text, isForStationaryClara: true);

            // Owner plays TTS
            if (isZoneOwner && ttsService != null)
            {
                ttsService.SpeakText(text);
            }
        }

        private void HandleIsRespondingChanged(bool isResponding)
        {
            if (chatManager == null) return;
            // Input is locked on every client while a response is in progress, and unlocked when
            // it ends.
            chatManager.SetInputEnabled(!isResponding);
        }

        private void HandlePlayerCountChanged()
        {
            if (ttsService != null && networkObject != null)
                ttsService.SkipAllowed = networkObject.PlayerCount <= 1;

            if (chatManager != null && networkObject != null)
                chatManager.LocalSenderName = networkObject.PlayerCount > 1 ? localPlayerName : null;
        }

        private void Update()
        {
            // The toggle is polled only while the bridge is active and wired to a broadcaster.
            if (!isActive || ttsService == null || voiceBroadcaster == null) return;

            // Poll for voice toggle changes (no event on ClaraTTSService for this)
            bool currentVoiceState = ttsService.IsVoiceEnabled;
            if (currentVoiceState != lastVoiceEnabledState)
            {
                lastVoiceEnabledState = currentVoiceState;
                // Mute audio if voice is off, regardless of owner/proxy status.
                voiceBroadcaster.SetLocalMuted(!currentVoiceState);
                Debug.Log($"[StationaryClaraNetworkBridge] Voice toggle changed: muted={!currentVoiceState}, isOwner={isZoneOwner}");
            }
        }

        #endregion

        #region Chat Rebuild

        /// <summary>
        /// Rebuild chat UI and AI history from network message objects.
        /// </summary>
        private void RebuildChatFromHistory()
        {
            if (networkObject == null || chatManager == null) return;

            // Whether the owner is currently streaming a response
            bool currentlyResponding = networkObject.IsResponding;

            // Find all message objects for this zone, sorted by index
            string zoneIdStr = networkObject.ZoneId.ToString();
            var allMsgObjects = FindObjectsOfType<ClaraNetMessageObject>();
            var zoneMessages = new List<ClaraNetMessageObject>();

            foreach (var msgObj in allMsgObjects)
            {
                if (msgObj.Object == null || !msgObj.Object.IsValid) continue;
                if (msgObj.ZoneId.ToString() != zoneIdStr) continue;
                zoneMessages.Add(msgObj);
            }

            // Sort by message index
            zoneMessages.Sort((a, b) => a.MessageIndex.CompareTo(b.MessageIndex));

            // Returning here leaves the AI history alone in a fresh zone, so a solo conversation
            // started before joining is not wiped.
            if (zoneMessages.Count == 0 && !currentlyResponding)
                return; // Fresh zone, nothing to rebuild

            Debug.Log($"[StationaryClaraNetworkBridge] Rebuilding chat from {zoneMessages.Count} message objects, IsResponding={currentlyResponding}");

            // Clear AI conversation history so it gets rebuilt from network
            var logger = FindObjectsOfType<MonoBehaviour>().OfType<Melritec.Spaces.ClaraContext.IClaraConversationLogger>().FirstOrDefault();
            logger?.ClearHistory();

            foreach (var msgObj in zoneMessages)
            {
                // Reassemble chunked messages
                string content = msgObj.GetFullContent();
                string speaker = msgObj.SenderName.ToString();

                if (msgObj.IsFromUser)
                {
                    chatManager.AddRemoteUserMessage(speaker, content);
                    logger?.AddUserMessage(content);
                }
                else if (msgObj.IsSpeechClip)
                {
                    chatManager.AddSpeechClipMessage(content, isForStationaryClara: true);
                    logger?.AddAssistantMessage(content);
                }
                else
                {
                    chatManager.AddClaraMessage(content);
                    logger?.AddAssistantMessage(content);
                }
            }

            // For late joiners: if IsResponding is true, the owner is streaming right now.
            // Start a streaming placeholder that will receive incremental tokens.
            if (currentlyResponding && !isZoneOwner)
            {
                isReceivingStream = true;
                chatManager.StartRemoteStreamingMessage();
                Debug.Log($"[StationaryClaraNetworkBridge] Late joiner: started streaming placeholder for in-progress response");
            }

            if (logger != null)
                Debug.Log($"[StationaryClaraNetworkBridge] Restored {logger.MessageCount} messages to AI conversation memory");
        }

        #endregion
    }
}
