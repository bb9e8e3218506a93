/*
 * Mirrors an IntVar into a TextMeshPro label: enabling subscribes to its change notification and
 * shows the current value at once, disabling unsubscribes so a disabled component stops updating.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{

    public class UIIntVarDisplayer : MonoBehaviour
    {
        [SerializeField]
        private IntVar variable;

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

        private void OnValueChanged(int value)
        {
            if (displayText != null)
            {
                // Plain culture-sensitive conversion, so 1500 shows as "1500" with no grouping
                // separators.
                displayText.text = value.ToString();
            }
        }
    }
}
