/*
 * Reports a step as done once duration seconds have passed since the step last became active. The
 * start time is reset from the step's activation event, which is subscribed on enable and
 * unsubscribed on disable.
 */
using UnityEngine;

namespace Spaces.Steps.Checker
{
    public class WaitChecker : StepCheckerBase
    {
        [SerializeField] private float duration = 1f;

        /// <summary>
        /// Stays 0 until the first activation, so until then the wait counts from game start.
        /// </summary>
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
            // Example: duration 1 with activation at t=5 becomes done from t=6 inclusive.
            return Time.time - stepStartTime >= duration;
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
