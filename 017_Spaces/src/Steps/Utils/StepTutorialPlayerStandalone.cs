/*
 * Plays a step's tutorial clip and text only when Play is called, rather than reacting to step
 * activation. Play(Step) swaps in the step to use, and Play() uses the stored one.
 */
using UnityEngine;

namespace Spaces.Steps.Utils
{
    public class StepTutorialPlayerStandalone : MonoBehaviour
    {
        [SerializeField] private Step step;
        [Tooltip("If not set here, AudioSource in parent in will used.")]
        [SerializeField] private AudioSource audioSource;

        [SerializeField] private SyncVars.StringVar tutorialTextVar;

        public Step Step
        {
            get => step;
        }

        public void Play(Step _step)
        {
            // Replaces the stored step, so later Play() calls and the Step property refer to this
            // one.
            step = _step;
            Play();
        }

        public void Play()
        {
            // Looked up on each Play until one is found, unlike the enable-time lookup used by the
            // event-driven player.
            if (audioSource == null)
            {
                audioSource = GetComponentInParent<AudioSource>();
            }

            if (audioSource != null && audioSource.isPlaying)
            {
                audioSource.Stop();
            }

            // Step is dereferenced without a check, so Play() needs a step from the inspector or
            // an earlier Play(Step).
            if (step.TutorialAudioClip != null && audioSource != null)
            {
                audioSource.PlayOneShot(step.TutorialAudioClip);
            }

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
