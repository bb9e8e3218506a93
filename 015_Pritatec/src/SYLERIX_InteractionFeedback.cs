/*
 * Plays a haptic pulse and a one-shot sound on the controller when a hover starts, an object is
 * grabbed or released, a UI element is hovered, or a UI element is clicked. The handlers are
 * attached to the controller's and the far interactor's UnityEvents in OnEnable and removed in
 * OnDisable, so feedback fires only while this component is enabled. A UI click reuses the grab
 * handler, and UI hover differs from 3D hover only in its lighter pulse. All sounds go through one
 * AudioSource that Awake adds to this object.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace Pritatec
{
    /// <summary>
    /// Provides haptic and audio feedback for interaction events on the SYLERIX_Controller.
    /// Subscribes to Controller UnityEvents to trigger sounds on hover, grab, and release.
    /// </summary>
    [RequireComponent(typeof(SYLERIX_Controller))]
    public class SYLERIX_InteractionFeedback : MonoBehaviour
    {
        #region Haptic Feedback

        [Header("Haptic Feedback")]
        [Tooltip("Play haptic pulse when hovering over an interactable.")]
        [SerializeField] private bool hapticOnHover = true;
        [Tooltip("Haptic pulse strength for hover (in 0.0001s units, e.g. 100 = 10ms).")]
        [SerializeField] private ushort hoverHapticPulse = 100;
        [Tooltip("Haptic pulse strength when first hovering an interactable UI element (Button/Toggle/Slider). " +
                 "Kept lighter than 3D-interactable hover since UI sweeps happen more often.")]
        [SerializeField] private ushort uiHoverHapticPulse = 30;
        [Tooltip("Haptic pulse strength for grab.")]
        [SerializeField] private ushort grabHapticPulse = 400;
        [Tooltip("Haptic pulse strength for release.")]
        [SerializeField] private ushort releaseHapticPulse = 250;
        /// <summary>
        /// Off by default, because enabling it stacks a second pulse on the one SYLERIX_Controller
        /// already fires.
        /// </summary>
        [Tooltip("Play additional haptic pulse when grabbing. Note: SYLERIX_Controller already fires a 250-pulse on grab.")]
        [SerializeField] private bool hapticOnGrab = false;
        [Tooltip("Play additional haptic pulse when releasing. Note: SYLERIX_Controller already fires a 250-pulse on release.")]
        [SerializeField] private bool hapticOnRelease = false;

        #endregion

        #region Audio Feedback

        [Header("Audio - Hover")]
        [Tooltip("Sound played on the controller when hovering starts.")]
        [SerializeField] private AudioClip hoverSound;
        [Tooltip("Volume for hover sound.")]
        [SerializeField, Range(0f, 1f)] private float hoverVolume = 0.5f;

        [Header("Audio - Grab")]
        [Tooltip("Sound played on the controller when grabbing.")]
        [SerializeField] private AudioClip grabSound;
        [Tooltip("Volume for grab sound.")]
        [SerializeField, Range(0f, 1f)] private float grabVolume = 0.5f;

        [Header("Audio - Release")]
        [Tooltip("Sound played on the controller when releasing.")]
        [SerializeField] private AudioClip releaseSound;
        [Tooltip("Volume for release sound.")]
        [SerializeField, Range(0f, 1f)] private float releaseVolume = 0.5f;

        #endregion

        #region Settings

        /// <summary>
        /// Applies to both 3D and UI hover, so sweeping across targets while holding an object
        /// gives no feedback.
        /// </summary>
        [Header("Settings")]
        [Tooltip("Suppress hover feedback while an object is grabbed.")]
        [SerializeField] private bool suppressHoverFeedbackWhileGrabbing = true;

        /// <summary>
        /// Read only once, in Awake; assigning a group to this field later does not reroute the
        /// source that was already created.
        /// </summary>
        [Header("Audio Mixer")]
        [Tooltip("AudioMixerGroup for interaction sounds (e.g. the SFX group). Ensures volumes respect Spaces Audio settings.")]
        [SerializeField] private AudioMixerGroup audioMixerGroup;

        #endregion

        #region Private State

        /// <summary>
        /// Found on this object; RequireComponent guarantees it is there, so the handlers use it
        /// without a null check.
        /// </summary>
        private SYLERIX_Controller m_Controller;
        /// <summary>
        /// Optional; without a far interactor, no UI hover or UI click feedback is wired up.
        /// </summary>
        private SYLERIX_FarInteractor m_FarInteractor;
        /// <summary>
        /// Added by Awake, so every setting on this source comes from the lines below.
        /// </summary>
        private AudioSource m_FeedbackAudioSource;

        #endregion

        private void Awake()
        {
            m_Controller = GetComponent<SYLERIX_Controller>();
            m_FarInteractor = GetComponent<SYLERIX_FarInteractor>();

            // Add a dedicated AudioSource for feedback sounds on this controller
            m_FeedbackAudioSource = gameObject.AddComponent<AudioSource>();
            m_FeedbackAudioSource.playOnAwake = false;
            // Fully 3D, with linear rolloff: full volume within 0.5 m, fading to silence at 10 m.
            m_FeedbackAudioSource.spatialBlend = 1f; // 3D sound
            m_FeedbackAudioSource.minDistance = 0.5f;
            m_FeedbackAudioSource.maxDistance = 10f;
            m_FeedbackAudioSource.rolloffMode = AudioRolloffMode.Linear;

            // Route interaction sounds through the SFX mixer group for Spaces Audio control
            if (audioMixerGroup != null)
            {
                m_FeedbackAudioSource.outputAudioMixerGroup = audioMixerGroup;
            }
        }

        private void OnEnable()
        {
            // Subscribing here rather than in Awake pairs each enable with the removal in
            // OnDisable, so repeated enabling does not stack handlers.
            m_Controller.OnTouchStartEvent.AddListener(OnHoverStart);
            m_Controller.OnGrab.AddListener(OnGrabStart);
            m_Controller.OnRelease.AddListener(OnReleaseStart);
            // UI hover on the far interactor gives hover feedback,
            // a UI click gives grab feedback.
            if (m_FarInteractor != null)
            {
                m_FarInteractor.OnUIHoverEnter.AddListener(OnUIHoverStart);
                // A UI click shares the grab handler, so it gets the grab sound and, if enabled,
                // the grab pulse.
                m_FarInteractor.OnUIClick.AddListener(OnGrabStart);
            }
        }

        private void OnDisable()
        {
            // Removes the same method groups that OnEnable added, so a disabled component receives
            // no events.
            m_Controller.OnTouchStartEvent.RemoveListener(OnHoverStart);
            m_Controller.OnGrab.RemoveListener(OnGrabStart);
            m_Controller.OnRelease.RemoveListener(OnReleaseStart);
            if (m_FarInteractor != null)
            {
                m_FarInteractor.OnUIHoverEnter.RemoveListener(OnUIHoverStart);
                m_FarInteractor.OnUIClick.RemoveListener(OnGrabStart);
            }
        }

        private void OnHoverStart()
        {
            // While an object is held, a hover gives neither a pulse nor a sound.
            if (suppressHoverFeedbackWhileGrabbing && m_Controller.grabbedBaseGrabbable != null)
            {
                return;
            }

            if (hapticOnHover)
            {
                m_Controller.TriggerHapticPulse(hoverHapticPulse);
            }

            if (hoverSound != null && m_FeedbackAudioSource != null)
            {
                // PlayOneShot lets quick repeated hovers overlap instead of cutting each other
                // off; hoverVolume scales the source's own volume.
                m_FeedbackAudioSource.PlayOneShot(hoverSound, hoverVolume);
            }
        }

        private void OnUIHoverStart()
        {
            if (suppressHoverFeedbackWhileGrabbing && m_Controller.grabbedBaseGrabbable != null)
            {
                return;
            }

            if (hapticOnHover)
            {
                // Same sound and suppression rule as 3D hover; only the pulse strength differs.
                m_Controller.TriggerHapticPulse(uiHoverHapticPulse);
            }

            if (hoverSound != null && m_FeedbackAudioSource != null)
            {
                m_FeedbackAudioSource.PlayOneShot(hoverSound, hoverVolume);
            }
        }

        private void OnGrabStart()
        {
            // The sound and the pulse are independent: the grab sound plays whenever a clip is
            // set, even with hapticOnGrab off.
            if (hapticOnGrab)
            {
                m_Controller.TriggerHapticPulse(grabHapticPulse);
            }

            if (grabSound != null && m_FeedbackAudioSource != null)
            {
                m_FeedbackAudioSource.PlayOneShot(grabSound, grabVolume);
            }
        }

        private void OnReleaseStart()
        {
            // Mirrors OnGrabStart with the release pulse and clip, and checks no grab state.
            if (hapticOnRelease)
            {
                m_Controller.TriggerHapticPulse(releaseHapticPulse);
            }

            if (releaseSound != null && m_FeedbackAudioSource != null)
            {
                m_FeedbackAudioSource.PlayOneShot(releaseSound, releaseVolume);
            }
        }
    }
}
