/*
 * Sends an NPC's text-to-speech audio over Photon Voice from the machine that holds authority, and
 * plays it back positioned in 3D on the other machines. One of the two Initialize methods picks
 * the role. The authority role configures the recorder and registers it with the scene's
 * VoiceConnection; Update then copies whether local playback is running into the networked
 * IsSpeaking flag. The remote role enables the speaker and links it to the remote voice whose user
 * data equals this object's NetworkObject.Id, listening for RemoteVoiceAdded if that voice has not
 * arrived yet. Re-initializing or destroying the object runs Cleanup first, which stops and
 * removes the recorder and drops the event subscription.
 */
using Fusion;
using Photon.Voice.Unity;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC.Networking
{
    /// <summary>
    /// Broadcasts NPC TTS audio over the network via Photon Voice using a local Recorder.
    ///
    /// Owned by the <see cref="SpacesNPCNetworkObject"/> on the same GameObject.
    /// Handles both authority (TTS active) and remote (hear NPC) roles.
    /// </summary>
    public class SpacesNPCVoiceBroadcaster : MonoBehaviour
    {
        #region Inspector Fields

        /// <summary>
        /// Carries the TTS audio; its UserData is set to this object's NetworkObject.Id so remote
        /// speakers can find it.
        /// </summary>
        [Header("Photon Voice")]
        [SerializeField] [Tooltip("Dedicated Recorder for NPC TTS audio")]
        private Recorder recorder;

        [SerializeField] [Tooltip("Speaker that receives and plays remote TTS audio")]
        private Speaker speaker;

        [Header("Local Audio")]
        [SerializeField] [Tooltip("AudioSource for local TTS playback (authority holder only)")]
        private AudioSource localPlaybackAudioSource;

        [Header("Debug")]
        [SerializeField] private bool debugMode;

        #endregion

        #region Private Fields

        /// <summary>
        /// Cached by the Register methods through a scene search and cleared by Cleanup, which also
        /// uses it to unsubscribe from RemoteVoiceAdded.
        /// </summary>
        private VoiceConnection voiceConnection;
        private SpacesNPCNetworkObject networkObject;
        private bool isAuthority;
        private bool isInitialized;
        private bool isLocallyMuted;
        /// <summary>
        /// Playback state seen on the previous frame, so IsSpeaking is written only when it
        /// changes.
        /// </summary>
        private bool lastSpeakingState;

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialize as authority (local machine running TTS).
        /// </summary>
        public void InitializeAsAuthority(AudioSource ttsAudioSource)
        {
            // Tearing down the previous role first keeps the recorder from being added twice and
            // the event handler from being subscribed twice.
            if (isInitialized) Cleanup();

            isAuthority = true;
            networkObject = GetComponent<SpacesNPCNetworkObject>();

            // Configure local playback audio source
            if (ttsAudioSource != null && localPlaybackAudioSource != null)
            {
                // The passed source is only checked for null; the 3D settings go onto the
                // serialized local playback source.
                ConfigureAudioSourceFor3D(localPlaybackAudioSource);
            }

            // Both steps return early when no recorder is assigned, so in that case the component
            // is still marked initialized but sends nothing.
            ConfigureRecorder();
            RegisterRecorderWithVoiceConnection();

            isInitialized = true;
            Log("Initialized as authority");
        }

        /// <summary>
        /// Initialize as remote client. The speaker links with the remote voice
        /// based on userData matching the networkObject.Id.
        /// </summary>
        public void InitializeAsRemote()
        {
            if (isInitialized) Cleanup();

            isAuthority = false;
            networkObject = GetComponent<SpacesNPCNetworkObject>();

            if (speaker != null)
            {
                speaker.enabled = true;
                RegisterSpeakerWithVoiceConnection();

                // Configure speaker's audio source for 3D
                var spkAudioSource = speaker.GetComponent<AudioSource>();
                // Same falloff as ConfigureAudioSourceFor3D but at full volume and without spread:
                // linear rolloff gives full level within 1 unit, fading to silence at 20 units.
                if (spkAudioSource != null)
                {
                    spkAudioSource.volume = 1.0f;
                    spkAudioSource.spatialBlend = 1.0f;
                    spkAudioSource.rolloffMode = AudioRolloffMode.Linear;
                    spkAudioSource.minDistance = 1.0f;
                    spkAudioSource.maxDistance = 20f;
                }
            }

            isInitialized = true;
            Log("Initialized as remote client");
        }

        /// <summary>
        /// Mute/unmute local playback. Does NOT disable transmission/recording.
        /// </summary>
        public void SetLocalMuted(bool muted)
        {
            // The flag is not reset by Cleanup, so a mute survives re-initialization; it applies
            // at once to both sources whatever the role.
            isLocallyMuted = muted;
            UpdateMuteState();
        }

        /// <summary>
        /// Called from both Initialize methods and from OnDestroy, so it may run before any setup;
        /// each step checks for null first.
        /// </summary>
        public void Cleanup()
        {
            // Reset speaking state
            if (isAuthority && networkObject != null && networkObject.HasStateAuthority)
            {
                // Only the state-authority peer may write the networked flag; clearing it stops
                // remote peers from seeing the NPC still speaking after teardown.
                networkObject.IsSpeaking = false;
            }

            Recorder r = recorder;
            if (r != null)
            {
                r.TransmitEnabled = false;
                r.RecordingEnabled = false;

                // When no connection was cached, the scene is searched again so the recorder is
                // still removed if a connection exists.
                VoiceConnection voiceConn = voiceConnection ?? FindObjectOfType<VoiceConnection>();
                if (voiceConn != null)
                {
                    voiceConn.RemoveRecorder(r);
                }
            }

            if (voiceConnection != null)
            {
                // Removing a handler that was never added does nothing, so this is harmless when
                // the speaker linked at once.
                voiceConnection.RemoteVoiceAdded -= OnRemoteVoiceAdded;
            }

            voiceConnection = null;
            isAuthority = false;
            isInitialized = false;
            lastSpeakingState = false;
            Log("Cleaned up");
        }

        private void OnDestroy()
        {
            Cleanup();
        }

        #endregion

        #region Configuration

        private void ConfigureAudioSourceFor3D(AudioSource source)
        {
            // Linear rolloff keeps full level up to 1 unit and reaches zero at 20 units;
            // playOnAwake is off so the source plays only when started.
            source.spatialBlend = 1.0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.0f;
            source.maxDistance = 20f;
            source.spread = 60f;
            source.playOnAwake = false;
        }

        private void ConfigureRecorder()
        {
            if (recorder == null)
            {
                Debug.LogError("[SpacesNPCVoiceBroadcaster] Recorder not assigned!");
                return;
            }

            // Disable voice detection — we transmit all TTS audio directly
            recorder.VoiceDetection = false;
            // Both flags are turned off again in Cleanup before the recorder is removed from the
            // connection.
            recorder.TransmitEnabled = true;
            recorder.RecordingEnabled = true;
        }

        private void UpdateMuteState()
        {
            // The mute is applied to the speaker's source, used by the remote role, and to the
            // local playback source, used by the authority role.
            bool shouldMute = isLocallyMuted;

            if (speaker != null)
            {
                var audioSource = speaker.GetComponent<AudioSource>();
                if (audioSource != null)
                    audioSource.mute = shouldMute;
            }

            if (localPlaybackAudioSource != null)
                localPlaybackAudioSource.mute = shouldMute;
        }

        /// <summary>
        /// Get the NetworkObject.Id for use as Photon Voice userData.
        /// This ID determines which peer's remote voice the speaker/recorder links to.
        /// </summary>
        private object GetNetworkObjectId()
        {
            // Returns null when this GameObject has no NetworkObject; the recorder then keeps its
            // earlier UserData and the speaker never links.
            var netObj = GetComponent<NetworkObject>();
            return netObj != null ? (object)netObj.Id : null;
        }

        private void RegisterRecorderWithVoiceConnection()
        {
            if (recorder == null) return;

            // Find VoiceConnection
            voiceConnection = FindObjectOfType<VoiceConnection>();
            if (voiceConnection == null)
            {
                Debug.LogError("[SpacesNPCVoiceBroadcaster] No VoiceConnection found!");
                return;
            }

            // Set userData so remote speakers can match by NetworkObject.Id
            object userData = GetNetworkObjectId();
            if (userData != null)
            {
                recorder.UserData = userData;
            }

            // The recorder is added even when no user data could be set.
            voiceConnection.AddRecorder(recorder);
            Log($"Recorder registered (UserData={userData})");
        }

        private void RegisterSpeakerWithVoiceConnection()
        {
            if (speaker == null) return;

            voiceConnection = FindObjectOfType<VoiceConnection>();
            if (voiceConnection == null)
            {
                Debug.LogError("[SpacesNPCVoiceBroadcaster] No VoiceConnection found!");
                return;
            }

            // The speaker links to a remote voice based on userData matching the networkObject.Id.
            object userData = GetNetworkObjectId();
            if (userData == null)
            {
                return;
            }

            // A false result means no matching remote voice is present yet, so linking is retried
            // as each new remote voice is announced.
            bool linked = voiceConnection.AddSpeaker(speaker, userData);
            if (!linked)
            {
                voiceConnection.RemoteVoiceAdded += OnRemoteVoiceAdded;
                Log($"Speaker waiting for remote voice (UserData={userData})");
            }
            else
            {
                Log($"Speaker linked (UserData={userData})");
            }
        }

        private void OnRemoteVoiceAdded(RemoteVoiceLink remoteVoice)
        {
            // The event fires for every remote voice in the session, so once the speaker is linked
            // further calls return at once.
            if (speaker == null || speaker.IsLinked) return;

            object userData = GetNetworkObjectId();
            object remoteUserData = remoteVoice.VoiceInfo.UserData;

            // Only a voice whose user data equals this object's Id is linked; after a successful
            // link the handler unsubscribes so later voices are ignored.
            if (userData != null && userData.Equals(remoteUserData))
            {
                if (voiceConnection != null && voiceConnection.AddSpeaker(speaker, userData))
                {
                    Log($"Speaker linked after remote voice arrived");
                    voiceConnection.RemoteVoiceAdded -= OnRemoteVoiceAdded;
                }
            }
        }

        #endregion

        #region Update

        private void Update()
        {
            // Only the authority plays TTS locally, so remote instances skip tracking.
            if (!isAuthority || !isInitialized) return;

            // Track speaking state for remote peers to read
            bool nowSpeaking = localPlaybackAudioSource != null && localPlaybackAudioSource.isPlaying;
            // Writing only on transitions means one write when playback starts and one when it
            // ends, not one every frame.
            if (nowSpeaking != lastSpeakingState)
            {
                lastSpeakingState = nowSpeaking;
                // Networked properties may only be written by the peer with state authority.
                if (networkObject != null && networkObject.HasStateAuthority)
                {
                    networkObject.IsSpeaking = nowSpeaking;
                }
                Log($"Speaking state: {nowSpeaking}");
            }
        }

        #endregion

        #region Public Accessors

        /// <summary>
        /// Get the speaker's audio source for 3D positioning.
        /// </summary>
        public AudioSource GetSpeakerAudioSource()
        {
            // Returns null when no speaker is assigned or it has no AudioSource.
            return speaker?.GetComponent<AudioSource>();
        }

        /// <summary>
        /// Reports the recorder's live transmission state; false when no recorder is assigned.
        /// </summary>
        public bool IsTransmitting => recorder != null && recorder.IsCurrentlyTransmitting;
        public bool IsInitialized => isInitialized;
        public bool IsAuthority => isAuthority;

        #endregion

        #region Logging

        /// <summary>
        /// Messages print only in debug mode; errors use Debug.LogError directly and always print.
        /// </summary>
        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[SpacesNPCVoiceBroadcaster] {message}");
        }

        #endregion
    }
}
