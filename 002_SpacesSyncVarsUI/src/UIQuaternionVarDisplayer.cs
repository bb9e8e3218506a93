using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{
    public class UIQuaternionVarDisplayer : MonoBehaviour
    {
        [SerializeField]
        private StringVar variable;

        [SerializeField]
        private TMP_Text displayText;

        private void OnEnable()
        {
            if (variable != null)
            {
                variable.onValueChanged += OnStringChanged;

                // Shows the current value at once, so the text is correct on enable.
                OnStringChanged(variable.Value);
            }
        }

        private void OnDisable()
        {
            if (variable != null)
            {
                // Removes the handler added in OnEnable, so a disabled component leaves its text
                // untouched.
                variable.onValueChanged -= OnStringChanged;
            }
        }

        private void OnStringChanged(string text)
        {
            if (displayText != null)
            {
                // The text is shown as received, with no formatting.
                displayText.text = text;
            }
        }
    }
}
