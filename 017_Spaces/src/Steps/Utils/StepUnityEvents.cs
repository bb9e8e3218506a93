/*
 * Relays the assigned step's activation and deactivation events to UnityEvents set up in the
 * inspector. It subscribes while enabled, so events raised while this is disabled do not reach the
 * inspector handlers.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.Steps.Utils
{
    public class StepUnityEvents : MonoBehaviour
    {
        [SerializeField] private Step step;

        /// <summary>
        /// Created here, so an inspector with no listeners still gives an empty event rather than
        /// null.
        /// </summary>
        [SerializeField] private UnityEvent onStepActivated = new UnityEvent();
        [SerializeField] private UnityEvent onStepDeactivated = new UnityEvent();

        private void OnEnable()
        {
            if (step != null)
            {
                step.OnStepActivated += OnStepActivated;
                step.OnStepDeactivated += OnStepDeactivated;
            }
        }

        private void OnDisable()
        {
            if (step != null)
            {
                step.OnStepActivated -= OnStepActivated;
                step.OnStepDeactivated -= OnStepDeactivated;
            }
        }

        private void OnStepActivated()
        {
            onStepActivated?.Invoke();
        }

        private void OnStepDeactivated()
        {
            // Only deactivation is logged, and the log uses the step's GameObject name.
            Debug.Log("<color=blue>Step " + step.name + "OnStepDeactivated Event fired!</color>");
            onStepDeactivated?.Invoke();
        }

    }
}
