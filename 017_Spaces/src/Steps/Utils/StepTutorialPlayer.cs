/*
 * On each activation of the assigned step, it stops the audio source, plays the step's tutorial
 * clip, shows the tutorial text in the scene's InfoPopup and copies that text into a synced string
 * variable. The step event is subscribed on enable and released on disable.
 */
using UnityEngine;

namespace Spaces.Steps.Utils
{
    public class StepTutorialPlayer : MonoBehaviour
    {
        [SerializeField] private Step step;
        [Tooltip("Normally, Audio should be in parent so that the Script can find it by itself")]
        [SerializeField] private AudioSource audioSource;

        [SerializeField] private SyncVars.StringVar tutorialTextVar;

        public Step Step
        {
            get => step;
        }

        private void OnEnable()
        {
            if (step != null)
            {
                step.OnStepActivated += OnStepActivated;
            }

            // Only tried on enable; GetComponentInParent also checks this GameObject, and if
            // nothing is found, audio is skipped but the text still shows.
            if (audioSource == null)
            {
                audioSource = GetComponentInParent<AudioSource>();
            }
        }

        private void OnDisable()
        {
            if (step != null)
            {
                step.OnStepActivated -= OnStepActivated;
            }
        }

        private void OnStepActivated()
        {
            // Stops any audio already playing on the source before this step's clip starts.
            if (audioSource != null && audioSource.isPlaying)
            {
                audioSource.Stop();
            }

            if (step.TutorialAudioClip != null && audioSource != null)
            {
                audioSource.PlayOneShot(step.TutorialAudioClip);
            }

            // A null or empty tutorial text skips both the popup and the synced variable, leaving
            // the previous text in the variable.
            if (!string.IsNullOrEmpty(step.TutorialText))
            {
                FindObjectOfType<Common.InfoPopup>()?.ShowText(step.TutorialText, step.TutorialTextShowDuration);

                if (tutorialTextVar != null)
                {
                    tutorialTextVar.ChangeValue(step.TutorialText);
                }
            }
        }
    }
}
