/*
 * Shows a QuaternionVar's raw components in a TextMeshPro label, writing the current value on
 * enable and again on each change reported by the variable until the component is disabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars.UI
{
    public class UIQuaternionVarDisplayer : MonoBehaviour
    {
        [SerializeField]
        private QuaternionVar variable;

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

        /// <summary>
        /// Prints the four stored components, not Euler angles, so a 90-degree turn about Y appears
        /// as roughly y:0.707 and w:0.707.
        /// </summary>
        private void OnValueChanged(Quaternion value)
        {
            if (displayText != null)
            {
                // Uses the current culture's number format. For example, the identity shows as
                // "(x:0, y:0, z:0, w:1)".
                displayText.text = string.Format("(x:{0}, y:{1}, z:{2}, w:{3})", value.x, value.y, value.z, value.w);
            }
        }
    }
}
