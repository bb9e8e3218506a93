using UnityEngine;
using Photon.Voice.Unity;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.TTS;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Handles broadcasting Clara's TTS audio to remote clients via Photon Voice.
    /// The zone owner captures TTS output and transmits it; remote clients receive and play it.
    /// </summary>
    public class StationaryClaraVoiceBroadcaster : MonoBehaviour
    {
        [Header("Photon Voice")]
        [Tooltip("Dedicated Recorder for Clara TTS audio (independent of player mic Recorder)")]
        [SerializeField] private Recorder recorder;
        [Tooltip("Speaker that receives and plays remote TTS audio")]
        [SerializeField] private Speaker speaker;

        [Header("Local Audio")]
        [Tooltip("AudioSource on this stationary Clara for local TTS playback (owner only). This replaces the shared TTS AudioSource to ensure 3D positioning.")]
        [SerializeField] private AudioSource localPlaybackAudioSource;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;
        
        private ClaraTTSService ttsService;
        private ClaraSpeechDriver speechDriver;
        private VoiceConnection voiceConnection;
        private DirectAudioPusher directAudioPusher;
        private AudioSource originalTTSAudioSource;
        private StationaryClaraNetworkObject networkObject;
        
        // Speaker mute state management for distance-based muting
        private bool isLocalPlayerInZone = false;
        private bool isLocallyMuted = false;
        private bool lastSpeakingState = false;
        private bool isZoneOwner = false;
        private bool isInitialized = false;
        
        /// <summary>
        /// Initialize as zone owner - hooks into TTS system and starts broadcasting via Recorder.
        /// </summary>
        public void InitializeAsOwner(ClaraAIService aiService, ClaraTTSService ttsService)
        {
            // Re-initializing tears down the previous role first, so event handlers, the recorder
            // registration and the swapped AudioSource are not left behind.
            if (isInitialized)
            {
                Cleanup();
            }
            
            this.ttsService = ttsService;
            isZoneOwner = true;
            networkObject = GetComponent<StationaryClaraNetworkObject>();
            
            if (ttsService == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] TTS service is null!");
                // Returns before isInitialized is set, so Update stays idle. Cleanup can still run
                // because the early check is on isZoneOwner.
                return;
            }
            
            // Store original TTS AudioSource
            originalTTSAudioSource = ttsService.VoiceAudioSource;
            
            // STEP 1: Switch TTS output to our LOCAL AudioSource FIRST (before any playback can occur)
            AudioSource playbackSource;
            if (localPlaybackAudioSource != null)
            {
                // The redirect happens before any other setup, so no clip can start on the shared
                // source while initialization is still running.
                ttsService.SetVoiceAudioSource(localPlaybackAudioSource);
                playbackSource = localPlaybackAudioSource;
                Log($"Redirected TTS output to local AudioSource: {localPlaybackAudioSource.name}");
            }
            else
            {
                // Fallback - use TTS service's current AudioSource but WARN
                playbackSource = ttsService.VoiceAudioSource;
                Debug.LogWarning("[StationaryClaraVoiceBroadcaster] No local AudioSource assigned - using shared TTS AudioSource");
            }
            
            if (playbackSource == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] No AudioSource available for playback!");
                return;
            }
            
            // STEP 2: Configure playback AudioSource with correct 3D spatial settings
            ConfigureAudioSourceFor3D(playbackSource);
            
            // STEP 3: Lock spatial blend so this stationary avatar keeps its 3D audio.
            ttsService.SpatialBlendLocked = true;
            
            // STEP 4: Set up Photon Voice for network transmission
            ConfigureRecorderForDirectCapture();
            // The recorder is configured before it is registered, so the connection picks it up
            // with the Factory source and pusher already in place.
            RegisterRecorderWithVoiceConnection();

            // STEP 5: Listen for audio clips - push them directly to Photon Voice
            ttsService.OnAudioClipStarted += HandleAudioClipStarted;
            
            isInitialized = true;
            Log("Initialized as zone owner (using direct audio capture)");
        }
        
        /// <summary>
        /// Called when TTS starts playing an audio clip.
        /// Pushes the clip directly to Photon Voice for network transmission.
        /// </summary>
        private void HandleAudioClipStarted(AudioClip clip)
        {
            if (directAudioPusher != null && clip != null)
            {
                directAudioPusher.PushClipAudio(clip);
                Log($"Pushing audio clip: {clip.name} ({clip.length:F2}s)");
            }
        }
        
        /// <summary>
        /// Configure AudioSource for proper 3D spatial audio.
        /// </summary>
        private void ConfigureAudioSourceFor3D(AudioSource source)
        {
            // Full 3D spatialization
            source.spatialBlend = 1f;
            
            // Distance-based attenuation
            source.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff: full volume within 1 m, dropping to silence at 20 m. At 10.5 m the
            // level is about half.
            source.minDistance = 1f;
            source.maxDistance = 20f;
            source.spread = 60f;
            
            // Don't auto-play
            source.playOnAwake = false;
            
            Log($"AudioSource configured for 3D spatial audio (spatialBlend={source.spatialBlend})");
        }
        
        /// <summary>
        /// Initialize as remote client - sets up speaker and finds speech driver.
        /// IMPORTANT: Speaker starts MUTED - only unmute when local player enters zone.
        /// </summary>
        public void InitializeAsRemote(ClaraSpeechDriver speechDriver)
        {
            if (isInitialized)
            {
                Cleanup();
            }
            
            this.speechDriver = speechDriver;
            isZoneOwner = false;
            networkObject = GetComponent<StationaryClaraNetworkObject>();
            
            if (speaker != null)
            {
                // Enable speaker so it can receive voice data
                speaker.enabled = true;

                // Try to link speaker with voice connection
                RegisterSpeakerWithVoiceConnection();

                // Set up AudioSource for the speaker
                AudioSource speakerSource = speaker.GetComponent<AudioSource>();
                if (speakerSource != null)
                {
                    speakerSource.volume = 1.0f;
                    // Matches the owner's 3D settings (linear rolloff, 1 to 20 m) so remote
                    // listeners hear the same falloff as the host.
                    speakerSource.spatialBlend = 1f;  // Full 3D spatialization
                    speakerSource.rolloffMode = AudioRolloffMode.Linear;
                    speakerSource.minDistance = 1f;
                    speakerSource.maxDistance = 20f;
                    
                    // Start muted until the local player enters the zone
                    speakerSource.mute = true;
                    isLocalPlayerInZone = false;
                    
                    // Set up lip sync - pass the AudioSource directly to the speech driver
                    if (speechDriver != null)
                    {
                        // Lip sync reads the Speaker's AudioSource, so the mouth moves to the
                        // received stream even while it is muted.
                        speechDriver.SetAudioSource(speakerSource);
                        Log("ClaraSpeechDriver monitoring Speaker's AudioSource for lip sync");
                    }
                }
                else
                {
                    Debug.LogWarning("[StationaryClaraVoiceBroadcaster] Speaker has no AudioSource");
                }
            }
            
            isInitialized = true;
            Log($"Initialized as remote client (Speaker.IsLinked={speaker?.IsLinked}, muted until zone entry)");
        }
        
        /// <summary>
        /// Set whether the local player is within this Clara's zone.
        /// This controls whether remote TTS audio is heard.
        /// </summary>
        public void SetLocalPlayerInZone(bool inZone)
        {
            isLocalPlayerInZone = inZone;
            UpdateMuteState();
        }

        /// <summary>
        /// Set whether the local player has manually muted this stationary Clara.
        /// </summary>
        public void SetLocalMuted(bool muted)
        {
            isLocallyMuted = muted;
            UpdateMuteState();
            Log($"Local mute set to {muted}");
        }

        private void UpdateMuteState()
        {
            // Muted when the local player is outside the zone or has muted manually
            bool shouldMute = !isLocalPlayerInZone || isLocallyMuted;
            
            if (speaker != null)
            {
                AudioSource speakerSource = speaker.GetComponent<AudioSource>();
                if (speakerSource != null)
                {
                    speakerSource.mute = shouldMute;
                }
            }
            
            // Also mute local playback source if present
            if (localPlaybackAudioSource != null)
            {
                // The owner's local playback source follows the same zone and mute rule as the
                // Speaker. On the hosting client this mutes only what it plays locally. The
                // Recorder is fed from the clip, not from this AudioSource, so the stream is not
                // muted.
                localPlaybackAudioSource.mute = shouldMute;
            }
            
            Log($"Audio mute={shouldMute} (inZone={isLocalPlayerInZone}, locallyMuted={isLocallyMuted})");
        }

        public bool IsLocalPlayerInZone => isLocalPlayerInZone;
        public bool IsLocallyMuted => isLocallyMuted;
        
        /// <summary>
        /// Clean up resources and unsubscribe from events.
        /// </summary>
        public void Cleanup()
        {
            // Reset IsSpeaking network state before cleanup (owner only)
            if (isZoneOwner && networkObject != null && networkObject.HasStateAuthority)
            {
                networkObject.IsSpeaking = false;
                Log("Reset IsSpeaking to false on cleanup");
            }
            
            // Unsubscribe from TTS events
            if (ttsService != null)
            {
                ttsService.OnAudioClipStarted -= HandleAudioClipStarted;
            }
            
            // Stop and cleanup direct audio pusher
            if (recorder != null)
            {
                recorder.TransmitEnabled = false;
                recorder.RecordingEnabled = false;
            }
            
            if (directAudioPusher != null)
            {
                // Transmission and recording are switched off above before the pusher is disposed,
                // so the recorder stops pulling from the pusher before it goes away.
                directAudioPusher.Dispose();
                directAudioPusher = null;
            }
            
            // Remove recorder from voice connection
            if (recorder != null)
            {
                // EnsureVoiceConnection may look the connection up again here, since it is cleared
                // to null further down and a second Cleanup (for example from OnDestroy after a
                // manual call) starts with no cached reference.
                VoiceConnection vc = EnsureVoiceConnection();
                vc?.RemoveRecorder(recorder);
            }
            
            // Unsubscribe from voice connection events
            if (voiceConnection != null)
            {
                voiceConnection.RemoteVoiceAdded -= OnRemoteVoiceAdded;
            }
            voiceConnection = null;
            
            // Restore original TTS AudioSource if we switched it
            // IMPORTANT: Clear speechDriver's AudioSource FIRST to prevent it from playing
            // on the local AudioSource after we restore the original
            if (speechDriver != null)
            {
                // Cleared before the TTS source is restored, so the speech driver stops reading
                // the Speaker's AudioSource once this instance is torn down.
                speechDriver.SetAudioSource(null);
                Log("Cleared ClaraSpeechDriver's AudioSource");
            }
            
            // Release the spatial blend lock before restoring the original source
            if (ttsService != null)
            {
                // The lock is released before the original source goes back, so settings applied
                // to the restored source are not held to this avatar's 3D blend.
                ttsService.SpatialBlendLocked = false;
            }
            
            // Restores only when a local playback source is set, the one case where
            // InitializeAsOwner switched the service's source. Without one, the original is still
            // in place and nothing is swapped back.
            if (ttsService != null && originalTTSAudioSource != null && localPlaybackAudioSource != null)
            {
                // Only restore if we actually switched to a different AudioSource
                ttsService.SetVoiceAudioSource(originalTTSAudioSource);
                Log("Restored original TTS AudioSource");
            }
            originalTTSAudioSource = null;
            
            ttsService = null;
            speechDriver = null;
            isZoneOwner = false;
            isInitialized = false;
            lastSpeakingState = false;
            
            Log("Cleaned up");
        }
        
        private void OnDestroy()
        {
            Cleanup();
        }
        
        /// <summary>
        /// Configures the recorder for direct audio capture mode.
        /// Uses a custom audio pusher that receives audio directly from TTS clips.
        /// VoiceDetection is disabled since Clara's TTS audio is always intentional speech.
        /// </summary>
        private void ConfigureRecorderForDirectCapture()
        {
            if (recorder == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] Recorder is not assigned!");
                return;
            }
            
            // Set source type to Factory - we'll push audio directly
            recorder.SourceType = Recorder.InputSourceType.Factory;
            
            // Get audio settings from Unity
            int sampleRate = AudioSettings.outputSampleRate;
            // The Recorder gets a mono stream at Unity's output rate. The pusher is built with
            // these values, so it presumably converts clips of other formats.
            int channels = 1; // Mono for voice
            
            // Create the direct audio pusher
            directAudioPusher = new DirectAudioPusher(this, sampleRate, channels);
            
            // Set the custom input factory
            recorder.InputFactory = () => directAudioPusher;
            
            // Disable VoiceDetection - Clara's TTS output is always intentional speech.
            recorder.VoiceDetection = false;
            
            // Enable transmission
            recorder.TransmitEnabled = true;
            recorder.RecordingEnabled = true;
            
            Log($"Recorder configured for direct audio capture (rate={sampleRate}, channels={channels}, bitrate={recorder.Bitrate})");
        }
        
        /// <summary>
        /// Gets the UserData value (NetworkObject ID) for Photon Voice linking.
        /// </summary>
        private object GetNetworkObjectId()
        {
            var networkObject = GetComponent<Fusion.NetworkObject>();
            // The Fusion NetworkObject Id is used as Photon Voice UserData on both sides. It is
            // how a remote Speaker finds this object's Recorder. It is null if no NetworkObject is
            // present.
            return networkObject != null ? (object)networkObject.Id : null;
        }
        
        /// <summary>
        /// Ensures we have a valid VoiceConnection reference.
        /// </summary>
        private VoiceConnection EnsureVoiceConnection()
        {
            if (voiceConnection == null)
            {
                // The first VoiceConnection found in the scene is cached and used until Cleanup
                // clears it.
                voiceConnection = FindObjectOfType<VoiceConnection>();
            }
            return voiceConnection;
        }
        
        /// <summary>
        /// Registers our recorder with the VoiceConnection for transmission.
        /// </summary>
        private void RegisterRecorderWithVoiceConnection()
        {
            if (recorder == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] Recorder is null!");
                return;
            }
            
            VoiceConnection vc = EnsureVoiceConnection();
            if (vc == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] No VoiceConnection found!");
                return;
            }
            
            // Set UserData for voice discovery
            object userData = GetNetworkObjectId();
            if (userData != null)
            {
                recorder.UserData = userData;
            }
            
            // Register with VoiceConnection
            if (vc.AddRecorder(recorder))
            {
                Log($"Recorder registered (UserData={userData})");
            }
            else
            {
                Debug.LogWarning("[StationaryClaraVoiceBroadcaster] AddRecorder returned false");
            }
        }
        
        /// <summary>
        /// Registers our speaker with the VoiceConnection.
        /// Uses UserData = NetworkObject ID for proper voice discovery.
        /// </summary>
        private void RegisterSpeakerWithVoiceConnection()
        {
            if (speaker == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] Speaker is null!");
                return;
            }
            
            VoiceConnection vc = EnsureVoiceConnection();
            if (vc == null)
            {
                Debug.LogError("[StationaryClaraVoiceBroadcaster] No VoiceConnection found!");
                return;
            }
            
            object userData = GetNetworkObjectId();
            if (userData == null)
            {
                Debug.LogWarning("[StationaryClaraVoiceBroadcaster] NetworkObject ID is null");
                return;
            }
            
            // Use our NetworkObject ID as UserData so VoiceConnection can link speaker to recorder
            if (vc.AddSpeaker(speaker, userData))
            {
                Log($"Speaker linked (UserData={userData}, IsLinked={speaker.IsLinked})");
            }
            else
            {
                // Speaker not linked yet - subscribe to remote voice events
                vc.RemoteVoiceAdded += OnRemoteVoiceAdded;
                Log($"Speaker waiting for remote voice (UserData={userData})");
            }
        }
        
        /// <summary>
        /// Called when a remote voice is added. Used to link our speaker.
        /// </summary>
        private void OnRemoteVoiceAdded(RemoteVoiceLink remoteVoice)
        {
            // Another voice arriving after the link is ignored.
            if (speaker == null || speaker.IsLinked)
                return;

            object userData = GetNetworkObjectId();
            // Only a voice whose UserData equals this object's network Id is taken, so each
            // Speaker links to its own Clara when several exist.
            if (userData == null || !userData.Equals(remoteVoice.VoiceInfo.UserData))
                return;

            if (voiceConnection != null && voiceConnection.AddSpeaker(speaker, userData))
            {
                Log($"Speaker linked after remote voice arrived (IsLinked={speaker.IsLinked})");
                voiceConnection.RemoteVoiceAdded -= OnRemoteVoiceAdded;
            }
        }
        
        /// <summary>
        /// Gets the AudioSource used by the speaker for lip sync integration.
        /// </summary>
        public AudioSource GetSpeakerAudioSource()
        {
            return speaker?.GetComponent<AudioSource>();
        }
        
        /// <summary>
        /// Whether we are currently broadcasting audio.
        /// </summary>
        public bool IsTransmitting => recorder != null && recorder.IsCurrentlyTransmitting;
        
        /// <summary>
        /// Whether this component is initialized.
        /// </summary>
        public bool IsInitialized => isInitialized;
        
        /// <summary>
        /// Whether this is the zone owner (transmitter) instance.
        /// </summary>
        public bool IsOwner => isZoneOwner;

        void Update()
        {
            // Monitor speaking state for network sync (zone owner only)
            if (!isZoneOwner || !isInitialized || ttsService == null)
                return;
            
            // Speaking is read from whichever AudioSource the TTS service currently holds. After
            // InitializeAsOwner that is the local playback source, or the shared one in the
            // fallback case.
            bool currentSpeakingState = ttsService.VoiceAudioSource != null && 
                                       ttsService.VoiceAudioSource.isPlaying;
            
            // Only update on state changes to minimize network traffic
            if (currentSpeakingState != lastSpeakingState)
            {
                lastSpeakingState = currentSpeakingState;
                
                if (networkObject != null && networkObject.Object != null && 
                    networkObject.Object.HasStateAuthority)
                {
                    networkObject.IsSpeaking = currentSpeakingState;
                }
                
                Log($"Speaking state: {currentSpeakingState}");
            }
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[StationaryClaraVoiceBroadcaster] {message}");
            }
        }
    }
}
