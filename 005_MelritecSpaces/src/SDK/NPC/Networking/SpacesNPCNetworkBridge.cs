/*
 * Connects one NPC instance's AI service to its networked object so that a single client, the
 * state authority, runs the AI and every client sees the same conversation state. A player's
 * message travels by RPC, and only the authority client that is also the sending player passes it
 * to the AI service. That client then rebroadcasts streamed tokens, the final response and errors
 * through RPCs and the networked IsResponding and IsSpeaking flags. Synthesized audio is decoded
 * into clips and queued for playback on the authority, and IsSpeaking is cleared only once both
 * the audio stream and the playback queue have finished. Whenever either flag changes, the
 * authority gives up authority once both are false, and Cleanup detaches the handlers the
 * constructor added.
 */
using System;
using Fusion;
using UnityEngine;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using ThinkingState = Melritec.Spaces.Clara.Avatar.ClaraThinkingIndicator.ThinkingState;

namespace Melritec.Spaces.SDK.NPC.Networking
{
    public class SpacesNPCNetworkBridge
    {
        private readonly SpacesNPCManager.NPCInstance instance;
        private readonly SpacesNPCNetworkObject networkObject;
        private readonly SpacesNPCManager manager;
        private readonly bool debugMode;

        private bool isSubscribed;
        private string localPlayerName;
        private bool pendingAuthorityRelease;
        /// <summary>
        /// Set when a gateway limit is reached; the next HandleAIError call then returns once
        /// without broadcasting and clears this flag.
        /// </summary>
        private bool suppressNextAIError;

        // Sentence-level audio pipeline state
        private bool isPlayingAudio;
        /// <summary>
        /// Together with isPlayingAudio, this decides who clears the networked IsSpeaking flag:
        /// HandleAIAudioComplete clears it at once when nothing is playing, otherwise it sets this
        /// flag and HandlePlaybackQueueEmpty clears IsSpeaking when the queue drains.
        /// </summary>
        private bool audioStreamComplete;

        /// <summary>
        /// Format of the PCM received from the AI service: 24000 Hz, mono, 16-bit, so one second of
        /// audio is 48000 bytes.
        /// </summary>
        private const int SampleRate = 24000;
        private const int Channels = 1;
        private const int BitsPerSample = 16;

        public SpacesNPCNetworkBridge(SpacesNPCManager.NPCInstance instance, SpacesNPCNetworkObject networkObject, SpacesNPCManager manager, bool debugMode)
        {
            this.instance = instance;
            this.networkObject = networkObject;
            this.manager = manager;
            this.debugMode = debugMode;

            Subscribe();
            // The broadcaster is wired for the current authority now; HandleAuthorityChanged
            // rewires it whenever authority moves.
            WireVoiceBroadcaster();

            // Playback queue events are attached here rather than in Subscribe, so Cleanup removes
            // them separately.
            if (instance.PlaybackQueue != null)
            {
                instance.PlaybackQueue.OnClipStarted += HandlePlaybackClipStarted;
                instance.PlaybackQueue.OnQueueEmpty += HandlePlaybackQueueEmpty;
            }
        }

        #region Event Subscription

        private void Subscribe()
        {
            // Guard so a repeated call never adds each handler twice.
            if (isSubscribed) return;

            networkObject.OnUserMessageReceived += HandleUserMessageReceived;
            networkObject.OnStreamTokenReceived += HandleStreamToken;
            networkObject.OnResponseCompleted += HandleResponseComplete;
            networkObject.OnNPCErrorReceived += HandleError;
            networkObject.OnIsRespondingUpdated += HandleIsRespondingChanged;
            networkObject.OnIsSpeakingUpdated += HandleIsSpeakingChanged;
            networkObject.OnAuthorityChanged += HandleAuthorityChanged;

            instance.AIService.OnTokenReceived += HandleAIToken;
            instance.AIService.OnAudioChunkReceived += HandleAIAudioChunk;
            instance.AIService.OnAudioComplete += HandleAIAudioComplete;
            instance.AIService.OnResponseComplete += HandleAIResponseComplete;
            instance.AIService.OnError += HandleAIError;
            instance.AIService.OnLimitReached += HandleAILimitReached;

            isSubscribed = true;
            Log("Subscribed to events");
        }

        private void Unsubscribe()
        {
            if (!isSubscribed) return;

            networkObject.OnUserMessageReceived -= HandleUserMessageReceived;
            networkObject.OnStreamTokenReceived -= HandleStreamToken;
            networkObject.OnResponseCompleted -= HandleResponseComplete;
            networkObject.OnNPCErrorReceived -= HandleError;
            networkObject.OnIsRespondingUpdated -= HandleIsRespondingChanged;
            networkObject.OnIsSpeakingUpdated -= HandleIsSpeakingChanged;
            networkObject.OnAuthorityChanged -= HandleAuthorityChanged;

            instance.AIService.OnTokenReceived -= HandleAIToken;
            instance.AIService.OnAudioChunkReceived -= HandleAIAudioChunk;
            instance.AIService.OnAudioComplete -= HandleAIAudioComplete;
            instance.AIService.OnResponseComplete -= HandleAIResponseComplete;
            instance.AIService.OnError -= HandleAIError;
            instance.AIService.OnLimitReached -= HandleAILimitReached;

            isSubscribed = false;
        }

        public void Cleanup()
        {
            Unsubscribe();

            if (instance.PlaybackQueue != null)
            {
                instance.PlaybackQueue.OnClipStarted -= HandlePlaybackClipStarted;
                instance.PlaybackQueue.OnQueueEmpty -= HandlePlaybackQueueEmpty;
            }
        }

        public void StopSpeech()
        {
            // Cancels the in-flight AI request and drops queued clips; both audio flags are reset
            // so the next audio stream starts from a clean state.
            instance.AIService.CancelActiveRequest();
            instance.PlaybackQueue?.Clear();
            isPlayingAudio = false;
            audioStreamComplete = false;

            // Networked flags are written only by the state authority, while the manager state and
            // the indicator are reset locally on any client.
            if (networkObject != null && networkObject.HasStateAuthority)
            {
                networkObject.IsResponding = false;
                networkObject.IsSpeaking = false;
            }

            manager.UpdateNPCState(instance, false, false, false);
            SetThinkingState(ThinkingState.Idle);

            Log("Speech stopped — user started recording");
        }

        #endregion

        #region Public API

        public void SubmitMessage(string message, string playerName)
        {
            localPlayerName = playerName;

            // The check happens before the RPC, so a busy NPC never receives the message.
            if (networkObject.IsBusy)
            {
                Log("NPC is busy, cannot submit message");
                return;
            }

            networkObject.RPC_SubmitUserMessage(playerName, message);
        }

        #endregion

        #region Network Event Handlers

        private void HandleUserMessageReceived(string senderName, int senderPlayerId, string message)
        {
            Log($"User message from {senderName}: {message}");

            if (networkObject.HasStateAuthority)
            {
                // Only the authority client that is the sending player runs the AI; other clients,
                // including an authority that did not send the message, just log it.
                if (networkObject.AuthorityPlayer.PlayerId == senderPlayerId)
                {
                    networkObject.IsResponding = true;
                    manager.UpdateNPCState(instance, false, true, false);
                    SetThinkingState(ThinkingState.Thinking);
                    instance.AIService.ProcessMessage(message, senderName, networkObject);
                }
            }
        }

        private void HandleStreamToken(string token)
        {
            // The authority already switched to Responding in HandleAIToken; remote clients switch
            // on each streamed token.
            if (!networkObject.HasStateAuthority)
            {
                SetThinkingState(ThinkingState.Responding);
            }
        }

        private void HandleResponseComplete(string fullResponse)
        {
            Log($"Response complete: {fullResponse.Length} chars");
        }

        private void HandleError(string error)
        {
            Debug.LogWarning($"[SpacesNPCNetworkBridge] NPC error: {error}");
            manager.UpdateNPCState(instance, false, false, false);
            SetThinkingState(ThinkingState.Idle);
            instance.MessagePopup?.Show(error);
        }

        private void HandleIsRespondingChanged(bool isResponding)
        {
            // Listening and speaking come from the local config, so only the responding part of
            // the state changes here.
            manager.UpdateNPCState(instance, instance.Config.IsListening, isResponding, instance.Config.IsSpeaking);
            if (isResponding)
            {
                SetThinkingState(ThinkingState.Thinking);
            }
            else if (!instance.Config.IsSpeaking)
            {
                SetThinkingState(ThinkingState.Idle);
            }
            // Each flag change is a chance to give up authority once both flags are false.
            TryReleaseAuthority();
        }

        private void HandleIsSpeakingChanged(bool isSpeaking)
        {
            manager.UpdateNPCState(instance, instance.Config.IsListening, instance.Config.IsResponding, isSpeaking);
            if (!isSpeaking && !instance.Config.IsResponding)
            {
                SetThinkingState(ThinkingState.Idle);
            }
            TryReleaseAuthority();
        }

        private void HandleAuthorityChanged()
        {
            Log($"Authority changed. HasStateAuthority: {networkObject.HasStateAuthority}");
            WireVoiceBroadcaster();
        }

        /// <summary>
        /// The voice broadcaster beside the network object takes its role from the state authority: the
        /// authority transmits the NPC's TTS, every other client hears it through the speaker.
        /// </summary>
        private void WireVoiceBroadcaster()
        {
            var voiceBroadcaster = networkObject.GetComponent<SpacesNPCVoiceBroadcaster>();
            if (voiceBroadcaster == null) return;
            if (networkObject.HasStateAuthority) voiceBroadcaster.InitializeAsAuthority(instance.Config.AudioSource);
            else voiceBroadcaster.InitializeAsRemote();
        }

        #endregion

        #region AI Event Handlers

        private void HandleAIToken(string token)
        {
            if (!networkObject.HasStateAuthority) return;

            SetThinkingState(ThinkingState.Responding);

            // Each token goes to all clients as an RPC, and StreamVersion is bumped once per
            // token.
            networkObject.RPC_StreamToken(token);
            networkObject.StreamVersion++;
        }

        private void HandleAIAudioChunk(string base64Audio, string sentence, ClaraFunctionMark[] marks)
        {
            if (!networkObject.HasStateAuthority) return;

            // Without a playback queue the chunk is dropped.
            if (instance.PlaybackQueue == null)
            {
                return;
            }

            try
            {
                // Chunks arrive base64-encoded; a malformed string throws and is only logged, so a
                // bad chunk skips just that sentence.
                byte[] pcmData = Convert.FromBase64String(base64Audio);
                AudioClip clip = CreateAudioClipFromPCM(pcmData, sentence);
                if (clip != null)
                {
                    // Each sentence becomes its own clip, carrying its text and function marks
                    // into the queue.
                    instance.PlaybackQueue.Enqueue(clip, true, sentence, marks);
                    Log($"Queued audio: \"{TruncateSentence(sentence)}\" marks={marks?.Length ?? 0}");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SpacesNPCNetworkBridge:{instance.Config.NpcName}] Audio decode error: {ex.Message}");
            }
        }

        private void HandleAIAudioComplete()
        {
            if (!networkObject.HasStateAuthority) return;

            audioStreamComplete = true;

            // With no clip playing, IsSpeaking is cleared now and the flag reset; otherwise
            // HandlePlaybackQueueEmpty clears IsSpeaking when playback ends.
            if (!isPlayingAudio)
            {
                audioStreamComplete = false;
                networkObject.IsSpeaking = false;
            }

            Log("AI audio complete");
        }

        private void HandlePlaybackClipStarted(AudioClip clip)
        {
            // Runs on any client whose queue plays a clip, so the indicator and the local config
            // are updated before the authority check.
            SetThinkingState(ThinkingState.Responding);
            instance.Config.IsSpeaking = true;

            if (!networkObject.HasStateAuthority) return;

            // Only the first clip of a run sets the networked flag; later clips find
            // isPlayingAudio already true.
            if (!isPlayingAudio)
            {
                isPlayingAudio = true;
                networkObject.IsSpeaking = true;
            }
        }

        private void HandlePlaybackQueueEmpty()
        {
            instance.Config.IsSpeaking = false;

            if (!networkObject.HasStateAuthority) return;

            // Example: the queue drains between two sentences, so isPlayingAudio goes false but
            // IsSpeaking stays true; the next clip sets it true again, and IsSpeaking is cleared
            // only when the stream is complete and the queue empties.
            isPlayingAudio = false;

            if (audioStreamComplete)
            {
                audioStreamComplete = false;
                networkObject.IsSpeaking = false;
            }
        }

        private void HandleAIResponseComplete(string fullResponse)
        {
            if (!networkObject.HasStateAuthority) return;

            // The full text is broadcast before IsResponding is cleared.
            networkObject.RPC_ResponseComplete(fullResponse);
            networkObject.IsResponding = false;

            Log("AI response complete, broadcast to all clients");
        }

        private void HandleAIError(string error)
        {
            if (!networkObject.HasStateAuthority) return;

            // After a limit error, the next AI error is swallowed once instead of being sent as a
            // second error RPC.
            if (suppressNextAIError)
            {
                suppressNextAIError = false;
                return;
            }

            networkObject.RPC_NPCError(error);
            networkObject.IsResponding = false;
            networkObject.IsSpeaking = false;
            SetThinkingState(ThinkingState.Idle);
        }

        private void HandleAILimitReached(ClaraGatewayClient.GatewayLimitError limitError)
        {
            Debug.Log($"[SpacesNPCNetworkBridge] HandleAILimitReached fired (hasAuthority={networkObject?.HasStateAuthority})");
            if (networkObject == null || !networkObject.HasStateAuthority)
            {
                return;
            }

            // The limit is turned into a readable message and sent through the same error RPC as
            // ordinary AI errors.
            string message = ClaraGatewayLimitFormatter.Format(limitError);
            Debug.LogWarning($"[SpacesNPCNetworkBridge] NPC limit reached ({limitError.type}): {message}");

            networkObject.RPC_NPCError(message);
            networkObject.IsResponding = false;
            networkObject.IsSpeaking = false;
            SetThinkingState(ThinkingState.Idle);
            suppressNextAIError = true;
        }

        #endregion

        #region Authority Management

        private void TryReleaseAuthority()
        {
            // Releases only when this client holds authority, neither networked flag is set and an
            // authority player is recorded; for example, IsResponding false with IsSpeaking true
            // keeps authority until speech ends.
            if (!networkObject.HasStateAuthority)
                return;

            if (networkObject.IsResponding || networkObject.IsSpeaking)
                return;

            if (networkObject.AuthorityPlayer == PlayerRef.None)
                return;

            networkObject.ReleaseAuthority();
            // After the release, the manager is told this NPC is no longer the active one.
            manager.ClearActiveNpc(instance);

            Log("Authority released — NPC idle");
        }

        #endregion

        #region Audio PCM Parsing

        internal static AudioClip CreateAudioClipFromPCM(byte[] pcmBytes, string clipName)
        {
            // Null or empty input returns null; an odd trailing byte is ignored by the integer
            // division below.
            if (pcmBytes == null || pcmBytes.Length == 0) return null;

            int bytesPerSample = BitsPerSample / 8;
            int sampleCount = pcmBytes.Length / bytesPerSample;

            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                // Little-endian signed 16-bit samples become floats in [-1, 1): bytes 0x00,0x80
                // give -32768 and -1.0, while bytes 0xFF,0x7F give 32767 and about 0.99997.
                short sample = (short)(pcmBytes[i * 2] | (pcmBytes[i * 2 + 1] << 8));
                samples[i] = sample / 32768.0f;
            }

            // The clip name combines the sentence hash and the sample count; 48000 bytes give
            // 24000 samples, a one-second clip at 24000 Hz.
            AudioClip clip = AudioClip.Create(
                $"NPC_TTS_{(clipName != null ? clipName.GetHashCode() : 0)}_{sampleCount}",
                sampleCount,
                Channels,
                SampleRate,
                false
            );

            clip.SetData(samples, 0);
            return clip;
        }

        private static string TruncateSentence(string sentence)
        {
            if (string.IsNullOrEmpty(sentence)) return "";
            // Example: a 50-character sentence is logged as its first 40 characters plus "...".
            return sentence.Length <= 40 ? sentence : sentence.Substring(0, 40) + "...";
        }

        #endregion

        private void SetThinkingState(ThinkingState state)
        {
            // Every indicator update goes through here, so an NPC without an indicator is skipped.
            if (instance.ThinkingIndicator != null)
            {
                instance.ThinkingIndicator.CurrentState = state;
            }
        }

        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[SpacesNPCNetworkBridge:{instance.Config.NpcName}] {message}");
        }
    }
}
