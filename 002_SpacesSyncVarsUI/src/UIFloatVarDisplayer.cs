/*
 * Shows a FloatVar in a TextMeshPro label through a composite format string, refreshing whenever
 * the variable reports a change while this component is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{
    public class UIFloatVarDisplayer : MonoBehaviour
    {
        [SerializeField]
        private FloatVar variable;

        public string format = "{0}";

        [SerializeField]
        private TMP_Text displayText;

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

        private void OnValueChanged(float value)
        {
            if (displayText != null)
            {
                // Uses the current culture; for example, format "{0:F2}" turns 3.14159 into
                // "3.14", and a format without {0} shows no number.
                displayText.text = string.Format(format, value);
            }
        }
    }
}
