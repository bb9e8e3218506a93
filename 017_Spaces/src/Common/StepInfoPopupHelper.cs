/*
 * Shows the configured text in the scene's InfoPopup whenever the assigned step becomes active. It
 * subscribes on enable and unsubscribes on disable.
 */
using Spaces.Steps;
using UnityEngine;

namespace Spaces.Common
{
    /// <summary>
    /// Shows an Info Popup if the specified step becomes active 
    /// </summary>
    public class StepInfoPopupHelper : MonoBehaviour
    {
        [SerializeField] private Step step;

        [SerializeField, TextArea] private string text = "";
        [SerializeField] private float duration = 5;

        private void OnEnable()
        {
            if (step != null)
            {
                step.OnStepActivationChanged += OnStepStatusChanged;
                // Evaluates the current state right away, so a step that is already active when
                // this enables still shows the popup.
                OnStepStatusChanged(step.IsActive);
            }
        }

        private void OnDisable()
        {
            if (step != null)
            {
                step.OnStepActivationChanged -= OnStepStatusChanged;
            }
        }

        private void OnStepStatusChanged(bool status)
        {
            if (status)
            {
                // Searches the scene on every activation; with no InfoPopup present nothing is
                // shown, and deactivation never hides anything.
                FindObjectOfType<InfoPopup>()?.ShowText(text, duration);
            }
        }
    }
}
