/*
 * Copies a StringVar into a TextMeshPro label, subscribing on enable and unsubscribing on disable
 * so repeated enable and disable cycles do not stack handlers.
 */
using Spaces;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{
    public class UIStringVarDisplayer : MonoBehaviour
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

                OnStringChanged(variable.Value);
            }
        }

        private void OnDisable()
        {
            if (variable != null)
            {
                variable.onValueChanged -= OnStringChanged;
            }
        }

        /// <summary>
        /// The text is passed through unchanged, with no formatting applied.
        /// </summary>
        private void OnStringChanged(string text)
        {
            if (displayText != null)
            {
                displayText.text = text;
            }
        }
    }
}
