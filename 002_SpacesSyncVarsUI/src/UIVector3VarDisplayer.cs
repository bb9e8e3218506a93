/*
 * Shows a Vector3Var in a TextMeshPro label as labelled components, written once when enabled and
 * again on every change the variable reports while enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{
    public class UIVector3VarDisplayer : MonoBehaviour
    {
        [SerializeField]
        private Vector3Var variable;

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

        private void OnValueChanged(Vector3 value)
        {
            if (displayText != null)
            {
                // Components print in the current culture, so (1, 2.5, 0) appears as "(x:1, y:2.5,
                // z:0)" where the decimal separator is a dot.
                displayText.text = string.Format("(x:{0}, y:{1}, z:{2})", value.x, value.y, value.z);
            }
        }
    }
}
