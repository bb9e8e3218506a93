/*
 * Shows a BoolVar in a TextMeshPro label as one of two configurable strings, kept current by
 * subscribing to the variable's change notification while the component is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{
    public class UIBoolVarDisplayer : MonoBehaviour
    {
        [SerializeField]
        private BoolVar variable;

        [SerializeField]
        private string trueText = "true";

        [SerializeField]
        private string falseText = "false";

        [SerializeField]
        private TMP_Text displayText;

        /// <summary>
        /// Subscribes, then pushes the current value once, so the label is correct immediately
        /// rather than waiting for the next change.
        /// </summary>
        private void OnEnable()
        {
            if (variable != null)
            {
                variable.onValueChanged += OnValueChanged;

                OnValueChanged(variable.Value);
            }
        }

        private void OnDisable()
        {
            if (variable != null)
            {
                variable.onValueChanged -= OnValueChanged;
            }
        }

        private void OnValueChanged(bool value)
        {
            if (displayText != null)
            {
                displayText.text = value ? trueText : falseText;
            }
        }
    }
}
