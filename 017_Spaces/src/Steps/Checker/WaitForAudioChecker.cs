/*
 * Reports a step as done once the step's tutorial clip would have finished playing, counted from
 * the step's last activation. If the step has no clip, it waits fallbackTime seconds instead. The
 * start time comes from the activation event, which is subscribed while this component is enabled.
 */
using UnityEngine;

namespace Spaces.Steps.Checker
{
    /// <summary>
    /// Waits for the end of the Audio File in Tutorial Audio Clip in Step
    /// </summary>
    public class WaitForAudioChecker : StepCheckerBase
    {
        [SerializeField] private float fallbackTime = 7f;

        private float stepStartTime;

        protected override void OnEnable()
        {
            base.OnEnable();

            if (Step != null)
            {
                Step.OnStepActivationChanged += OnStepStatusChanged;
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (Step != null)
            {
                Step.OnStepActivationChanged -= OnStepStatusChanged;
            }
        }

        public override bool IsDone()
        {
            // Step is used without a null check here, so IsDone needs a step to be assigned.
            if(Step.TutorialAudioClip!=null)
            {
                // Clip length is in seconds: a 4.5 s clip activated at t=20 is done from t=24.5;
                // with no clip and the default fallback, from t=27.
                return Time.time - stepStartTime >= Step.TutorialAudioClip.length;
            }
            else
            {
                return Time.time - stepStartTime >= fallbackTime;
            }
        }

        private void OnStepStatusChanged(bool isActive)
        {
            if (isActive)
            {
                stepStartTime = Time.time;
            }
        }
    }
}
