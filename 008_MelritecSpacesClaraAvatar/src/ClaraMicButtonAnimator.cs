/*
 * Polls the STT service's recording, processing and amplitude state every LateUpdate and turns it
 * into mic button visuals: a state colour with an amplitude fill, a background shown while busy, a
 * spinning ring whose fill swings between 0 and 1, and a countdown ring for the end of recording.
 * Start picks the service and records the rotating ring's authored rotation and fill. ResetToIdle
 * and the idle branch of the ring update put those recorded values back. Either suppression flag
 * stops the polling after forcing the idle look.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Melritec.Spaces.Clara.STT;
namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Drives visual feedback for <see cref="ClaraSTTService"/>'s mic button: amplitude-based color/fill, a background panel that shows during recording/processing, and two spinning ring indicators. Subscribers can temporarily mute visuals via <see cref="SuppressVisuals"/> or <see cref="SuppressForNPCRecording"/> (both reset to idle when enabled).
    /// </summary>
    public class ClaraMicButtonAnimator : MonoBehaviour
    {
        [Tooltip("Optional: if set, the STT service is resolved from this world UI instead of the direct reference below.")]
        [SerializeField]
        [Header("References")]
        private ClaraWorldUI worldUI;

        [Tooltip("Direct STT service reference. Ignored when World UI is assigned, as the service is resolved from there instead.")]
        [SerializeField]
        private ClaraSTTService sttService;

        [SerializeField]
        [Header("Mic Button Visuals")]
        private Image micButtonImage;

        [SerializeField]
        private Image micAmplitudeFillImage;

        [SerializeField]
        [Header("Background Listening")]
        private GameObject backgroundListeningObject;

        [SerializeField]
        private Image backgroundImage;

        [SerializeField]
        [Header("Rotating Ring")]
        private GameObject rotatingRingObject;

        [SerializeField]
        private Image rotatingRingImage;

        [Header("Countdown Ring")]
        [Tooltip("Parent object for the countdown ring (activated during the last seconds of recording)")]
        [SerializeField]
        private GameObject countdownRingObject;

        [Tooltip("Filled Image (Radial 360) that fills 0->1 as recording time runs out")]
        [SerializeField]
        private Image countdownRingImage;

        /// <summary>
        /// When either flag is true, LateUpdate returns before any update, so the visuals stay as
        /// ResetToIdle left them.
        /// </summary>
        private bool suppressVisuals;
        private bool suppressForNPCRecording;

        [SerializeField]
        private float rotationSpeed = 90f;

        [SerializeField]
        private float fillSpeed = 0.5f;

        [SerializeField]
        [Tooltip("Ring appears when this many seconds remain (fill starts here)")]
        private float countdownShowThreshold = 10f;

        [SerializeField]
        [Tooltip("Ring is fully opaque when this many seconds remain (fade-in ends here)")]
        private float countdownFullyVisibleThreshold = 5f;

        /// <summary>
        /// Always +1 or -1; it flips at the fill limits so the ring fill grows and shrinks in turn,
        /// and is set back to +1 whenever the ring goes idle.
        /// </summary>
        private float fillDirection = 1f;
        /// <summary>
        /// Recorded in Start so the ring can return to its authored pose; until Start runs these
        /// keep their default values.
        /// </summary>
        private Quaternion initialRingRotation;
        private float initialRingFill;

        /// <summary>
        /// Stops updating mic-button visuals (amplitude/colors/backgrounds/rings).
        /// Used externally when another system is driving similar indicators (e.g. NPC recording).
        /// When set to true, also calls <see cref="ResetToIdle"/> to leave the UI in a clean state.
        /// </summary>
        public bool SuppressVisuals
        {
            get => suppressVisuals;
            // Setting false does not redraw anything itself; the next LateUpdate repaints from the
            // service state.
            set
            {
                suppressVisuals = value;
                if (value)
                {
                    ResetToIdle();
                }
            }
        }

        /// <summary>
        /// Same as <see cref="SuppressVisuals"/>, but specifically scoped to the NPC recording flow so the two systems don't fight over the mic button. Both reset to idle when enabled.
        /// </summary>
        public bool SuppressForNPCRecording
        {
            get => suppressForNPCRecording;
            set
            {
                suppressForNPCRecording = value;
                if (value)
                {
                    ResetToIdle();
                }
            }
        }

        private void Start()
        {
            // Start runs after any SetSTTService call made earlier in the same frame, so an
            // assigned world UI replaces a service set by hand before Start.
            if (worldUI != null)
            {
                sttService = worldUI.STTService;
            }

            if (rotatingRingObject != null)
            {
                initialRingRotation = rotatingRingObject.transform.localRotation;
            }

            if (rotatingRingImage != null)
            {
                initialRingFill = rotatingRingImage.fillAmount;
            }
        }

        /// <summary>Manually sets the STT service this animator listens to for state changes, overriding whatever came from a World UI at Start.</summary>
        public void SetSTTService(ClaraSTTService service)
        {
            sttService = service;
        }

        /// <summary>Resets the mic button, amplitude fill, backgrounds, and rings to their idle visuals. Called when a suppression flag is turned on.</summary>
        private void ResetToIdle()
        {
            // Without a service the idle colour falls back to white.
            Color idle = sttService != null ? sttService.IdleColor : Color.white;

            if (micButtonImage != null)
            {
                micButtonImage.color = idle;
            }

            if (micAmplitudeFillImage != null)
            {
                micAmplitudeFillImage.fillAmount = 0f;
                // Uses the same 70% tint with alpha 0.8 as UpdateMicAmplitude, so idle looks the
                // same either way; white gives (0.7, 0.7, 0.7, 0.8).
                micAmplitudeFillImage.color = new Color(
                    idle.r * 0.7f,
                    idle.g * 0.7f,
                    idle.b * 0.7f,
                    0.8f);
            }

            if (backgroundListeningObject != null)
            {
                backgroundListeningObject.SetActive(false);
            }

            if (rotatingRingObject != null)
            {
                rotatingRingObject.SetActive(false);
                rotatingRingObject.transform.localRotation = initialRingRotation;
            }

            if (rotatingRingImage != null)
            {
                rotatingRingImage.fillAmount = initialRingFill;
            }

            fillDirection = 1f;

            if (countdownRingObject != null)
            {
                countdownRingObject.SetActive(false);
            }
        }

        private void LateUpdate()
        {
            if (sttService == null || SuppressVisuals || SuppressForNPCRecording)
            {
                return;
            }

            // The four updates only share the service state read this frame; none depends on
            // another's result.
            UpdateMicAmplitude();
            UpdateBackgroundListening();
            UpdateRotatingRing();
            UpdateCountdownRing();
        }

        private void UpdateMicAmplitude()
        {
            Color stateColor;
            // If both flags are set, recording wins, which matches the background colour choice
            // below.
            if (sttService.IsRecording)
            {
                stateColor = sttService.RecordingColor;
            }
            else if (sttService.IsProcessing)
            {
                stateColor = sttService.ProcessingColor;
            }
            else
            {
                stateColor = sttService.IdleColor;
            }

            if (micButtonImage != null)
            {
                micButtonImage.color = stateColor;
            }

            if (micAmplitudeFillImage != null)
            {
                float amp = sttService.SmoothedAmplitude;
                micAmplitudeFillImage.fillAmount = amp;
                micAmplitudeFillImage.color = new Color(
                    stateColor.r * 0.7f,
                    stateColor.g * 0.7f,
                    stateColor.b * 0.7f,
                    0.8f);
            }
        }

        private void UpdateBackgroundListening()
        {
            // The background is shown during recording or processing and hidden otherwise, so it
            // is turned on or off every frame.
            bool isActive = sttService.IsRecording || sttService.IsProcessing;

            if (backgroundListeningObject != null)
            {
                backgroundListeningObject.SetActive(isActive);
            }

            if (isActive && backgroundImage != null)
            {
                backgroundImage.color = sttService.IsRecording
                    ? sttService.RecordingColor
                    : sttService.ProcessingColor;
            }
        }

        private void UpdateRotatingRing()
        {
            bool isActive = sttService.IsRecording || sttService.IsProcessing;

            if (rotatingRingObject != null)
            {
                rotatingRingObject.SetActive(isActive);
            }

            // While idle the ring's rotation and fill are restored every frame, so the next
            // activation starts from the authored pose.
            if (!isActive)
            {
                if (rotatingRingObject != null)
                {
                    rotatingRingObject.transform.localRotation = initialRingRotation;
                }

                if (rotatingRingImage != null)
                {
                    rotatingRingImage.fillAmount = initialRingFill;
                }

                fillDirection = 1f;
                return;
            }

            if (rotatingRingObject != null)
            {
                // Negative Z spin at rotationSpeed degrees per second; the default 90 gives a
                // quarter turn each second.
                rotatingRingObject.transform.Rotate(0f, 0f, -rotationSpeed * Time.deltaTime);
            }

            if (rotatingRingImage != null)
            {
                // Ping-pong fill: with fillSpeed 0.5 it takes 2 seconds to go from 0 to 1, then it
                // is clamped to 1, the direction flips, and it takes 2 seconds to fall back to 0.
                rotatingRingImage.fillAmount += fillDirection * fillSpeed * Time.deltaTime;
                if (rotatingRingImage.fillAmount >= 1f)
                {
                    rotatingRingImage.fillAmount = 1f;
                    fillDirection = -1f;
                }
                else if (rotatingRingImage.fillAmount <= 0f)
                {
                    rotatingRingImage.fillAmount = 0f;
                    fillDirection = 1f;
                }
            }
        }

        private void UpdateCountdownRing()
        {
            if (countdownRingObject == null)
            {
                return;
            }

            if (!sttService.IsRecording)
            {
                countdownRingObject.SetActive(false);
                return;
            }

            // Remaining time is the service's maximum minus the time recorded so far; 30 max and
            // 24 recorded leave 6.
            float maxWait = sttService.MaxRecordingSeconds;
            float remainingTime = maxWait - sttService.RecordingDuration;

            // Shown only in the last countdownShowThreshold seconds and hidden again once time
            // runs out, so it never shows with zero or negative time left.
            bool shouldShow = remainingTime <= countdownShowThreshold && remainingTime > 0f;

            countdownRingObject.SetActive(shouldShow);

            if (!shouldShow || countdownRingImage == null)
            {
                return;
            }

            // Fill rises as time runs out: with threshold 10 and 4 seconds left, 1 - 4/10 gives
            // 0.6.
            countdownRingImage.fillAmount = Mathf.Clamp01(1f - (remainingTime / countdownShowThreshold));

            // Alpha fades in across the gap between the two thresholds: with 10 and 5, 8 seconds
            // left gives 1 - 3/5 = 0.4, and 5 or fewer gives 1. If the gap is zero or negative,
            // the ring shows fully opaque at once.
            float fadeInRange = countdownShowThreshold - countdownFullyVisibleThreshold;
            float alpha = fadeInRange > 0f
                ? Mathf.Clamp01(1f - ((remainingTime - countdownFullyVisibleThreshold) / fadeInRange))
                : 1f;

            // Only the alpha changes; the colour set on the image is kept.
            Color c = countdownRingImage.color;
            countdownRingImage.color = new Color(c.r, c.g, c.b, alpha);
        }
    }
}
