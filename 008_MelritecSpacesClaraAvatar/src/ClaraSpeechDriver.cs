using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Drives talking animations from AudioSource state.
    /// Simple approach: if AudioSource.isPlaying, mouth flaps. That's it.
    /// No clip detection, no TTS event parsing, just audio state.
    /// </summary>
    public class ClaraSpeechDriver : MonoBehaviour
    {
        [Header("Audio Source")]
        [Tooltip("The AudioSource playing Clara's voice")]
        [SerializeField] private AudioSource voiceAudioSource;

        [Header("Amplitude Settings")]
        [Tooltip("Enable amplitude-based mouth movement")]
        [SerializeField]
        private bool useAmplitude = true;

        [Tooltip("Number of samples to analyze for amplitude")]
        [SerializeField]
        private int sampleSize = 256;

        [Tooltip("Amplitude smoothing factor")]
        [SerializeField]
        private float amplitudeSmoothing = 0.1f;

        [Header("Body Animation")]
        [Tooltip("How long to wait before stopping body animation after audio pauses (to handle breaths)")]
        [SerializeField]
        private float bodyAnimationStopDelay = 0.5f;

        // Controller references
        private ClaraAvatarConfig config;
        private ClaraExpressionController expressionController;
        private ClaraAnimationController animationController;

        // Tracking state
        private bool wasSpeaking;
        private bool bodyAnimationActive;
        private float audioStoppedTimer;
        private float currentAmplitude;
        private float[] sampleBuffer;

        // When false, Update does nothing. Callers manage animation/amplitude lifecycle.
        private bool driveAnimations = true;

        /// <summary>
        /// Returns true if the audio source is currently playing.
        /// This is the only check we do - no clip detection, no TTS events.
        /// </summary>
        public bool IsSpeaking => voiceAudioSource != null && voiceAudioSource.isPlaying;

        /// <summary>
        /// Gets the current amplitude value (0-1).
        /// </summary>
        public float CurrentAmplitude => currentAmplitude;

        /// <summary>
        /// Controllers may be absent or not ready yet; SyncAnimationState looks them up again.
        /// </summary>
        private void Awake()
        {
            expressionController = GetComponent<ClaraExpressionController>();
            animationController = GetComponent<ClaraAnimationController>();
        }

        private void Start()
        {
            // Allocated in Start, so UpdateAmplitude must not run before Start.
            sampleBuffer = new float[sampleSize];

            if (voiceAudioSource == null && config != null && config.DebugMode)
            {
                Debug.LogWarning("[ClaraSpeechDriver] No AudioSource assigned. Speech animation won't work.");
            }
        }

        /// <summary>
        /// Called when the GameObject is enabled. Syncs animation state with current audio state.
        /// </summary>
        private void OnEnable()
        {
            // Use coroutine to wait one frame for all components to initialize
            StartCoroutine(SyncAnimationStateDelayed());
        }

        /// <summary>
        /// Waiting one frame lets sibling components finish their own OnEnable before state is
        /// pushed to them.
        /// </summary>
        private System.Collections.IEnumerator SyncAnimationStateDelayed()
        {
            // Wait one frame for OnEnable to complete on all components
            yield return null;
            SyncAnimationState();
        }

        /// <summary>
        /// Forces animation state to match current audio playback state.
        /// Call this after modifying audio clips to ensure animations reflect current state.
        /// </summary>
        public void SyncAnimationState()
        {
            // Re-get references in case they weren't available during Awake (e.g., disabled at start)
            if (expressionController == null)
            {
                expressionController = GetComponent<ClaraExpressionController>();
            }
            if (animationController == null)
            {
                animationController = GetComponent<ClaraAnimationController>();
            }

            bool isSpeaking = IsSpeaking;
            Log($"SyncAnimationState: isSpeaking={isSpeaking}, audioSource={(voiceAudioSource != null ? voiceAudioSource.isPlaying.ToString() : "null")}");

            // Sync face state
            if (expressionController != null && expressionController.enabled)
            {
                if (isSpeaking)
                {
                    expressionController.StartTalking();
                }
                else
                {
                    expressionController.StopTalking();
                }
            }

            // Sync body state
            if (animationController != null)
            {
                animationController.SetTalking(isSpeaking);
                Log($"SetTalking({isSpeaking}) called on animation controller");
            }

            // Sync internal state
            wasSpeaking = isSpeaking;
            // Body state is set directly here without the stop delay, so a sync while silent stops
            // body animation at once.
            bodyAnimationActive = isSpeaking;
            audioStoppedTimer = 0f;
        }

        private void Update()
        {
            // While disabled, internal state is frozen as left by SetDriveAnimations, which zeroes
            // it.
            if (!driveAnimations) return;

            bool isSpeaking = IsSpeaking;

            // === FACE ===
            if (isSpeaking != wasSpeaking)
            {
                OnFaceSpeakingStateChanged(isSpeaking);
                wasSpeaking = isSpeaking;
            }

            // === BODY (with delay to handle breaths) ===
            UpdateBodyAnimation(isSpeaking);

            // Amplitude-based mouth movement (face only)
            if (isSpeaking && useAmplitude)
            {
                UpdateAmplitude();
                // Amplitude is computed even if the face controller is missing or disabled, so
                // CurrentAmplitude stays valid for callers.
                if (expressionController != null && expressionController.enabled)
                {
                    expressionController.SetTalkingAmplitude(currentAmplitude);
                }
            }
            else
            {
                // Smoothly close mouth when not speaking
                currentAmplitude = Mathf.Lerp(currentAmplitude, 0f, Time.deltaTime * 10f);
            }
        }

        /// <summary>
        /// Handles body animation state with delay when audio stops.
        /// This prevents breaths and small pauses from constantly restarting talking animations.
        /// </summary>
        private void UpdateBodyAnimation(bool isSpeaking)
        {
            // Body talking state changes only on transitions, so SetTalking is not called every
            // frame.
            if (isSpeaking)
            {
                // Audio is playing - make sure body animation is on
                audioStoppedTimer = 0f;

                if (!bodyAnimationActive)
                {
                    bodyAnimationActive = true;
                    if (animationController != null)
                    {
                        animationController.SetTalking(true);
                    }
                }
            }
            else
            {
                // Audio stopped - wait before stopping body animation
                if (bodyAnimationActive)
                {
                    audioStoppedTimer += Time.deltaTime;

                    // Pauses shorter than bodyAnimationStopDelay never reach here because any
                    // playing frame resets the timer.
                    if (audioStoppedTimer >= bodyAnimationStopDelay)
                    {
                        bodyAnimationActive = false;
                        if (animationController != null)
                        {
                            animationController.SetTalking(false);
                        }

                        if (config != null && config.DebugMode)
                        {
                            Debug.Log("[ClaraSpeechDriver] Body animation stopped after delay");
                        }
                    }
                    // If audio resumes before delay, bodyAnimationActive stays true and we reset the timer
                }
            }
        }

        private void OnFaceSpeakingStateChanged(bool speaking)
        {
            if (expressionController != null && expressionController.enabled)
            {
                if (speaking)
                {
                    expressionController.StartTalking();
                }
                else
                {
                    expressionController.StopTalking();
                }
            }

            if (config != null && config.DebugMode)
            {
                Debug.Log($"[ClaraSpeechDriver] Face speaking state changed: {speaking}");
            }
        }

        private void UpdateAmplitude()
        {
            if (voiceAudioSource == null || !voiceAudioSource.isPlaying) return;

            // Get audio samples
            voiceAudioSource.GetOutputData(sampleBuffer, 0);

            // Calculate RMS amplitude
            float sum = 0f;
            for (int i = 0; i < sampleBuffer.Length; i++)
            {
                sum += sampleBuffer[i] * sampleBuffer[i];
            }

            // RMS amplitude, normalized and scaled
            float rms = Mathf.Sqrt(sum / sampleBuffer.Length);
            // Scale up RMS (typical speech RMS is very low, ~0.01-0.1) and clamp to 0-1
            float targetAmplitude = Mathf.Clamp01(rms * 3f);

            // Smooth the amplitude
            currentAmplitude = Mathf.Lerp(currentAmplitude, targetAmplitude, amplitudeSmoothing);
        }

        /// <summary>
        /// Sets the voice audio source manually.
        /// </summary>
        public void SetAudioSource(AudioSource source)
        {
            voiceAudioSource = source;
        }

        /// <summary>
        /// Gets the current audio source being used for analysis.
        /// </summary>
        public AudioSource GetAudioSource()
        {
            return voiceAudioSource;
        }

        /// <summary>
        /// Enable or disable animation driving. When disabled, Update does nothing
        /// so callers can manage expression and amplitude manually.
        /// Also stops any talking animations when disabling.
        /// </summary>
        public void SetDriveAnimations(bool enabled)
        {
            // Repeating the same value does nothing, so stopping the animations happens only on a
            // real change.
            if (driveAnimations == enabled) return;

            driveAnimations = enabled;

            if (config != null && config.DebugMode)
            {
                Debug.Log($"[ClaraSpeechDriver] DriveAnimations set to {enabled}");
            }

            // When disabling, stop current talking animations
            if (!enabled)
            {
                if (expressionController != null && expressionController.enabled)
                {
                    expressionController.StopTalking();
                }

                if (animationController != null)
                {
                    animationController.SetTalking(false);
                }

                // State is cleared so that re-enabling sees any playing audio as a fresh start and
                // restarts the animations.
                wasSpeaking = false;
                bodyAnimationActive = false;
                audioStoppedTimer = 0f;
                currentAmplitude = 0f;
            }
        }

        /// <summary>
        /// Returns true if animation driving is currently enabled.
        /// </summary>
        public bool IsDrivingAnimations => driveAnimations;

        /// <summary>
        /// Sets the config for this component.
        /// </summary>
        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
            config = avatarConfig;
        }

        private void Log(string message)
        {
            if (config != null && config.DebugMode)
            {
                Debug.Log($"[ClaraSpeechDriver] {message}");
            }
        }
    }
}
