using Spaces.SyncVars;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Voice
{
    /// <summary>
    /// Shows a bool in a toggle without raising its change event. While enabled it follows the
    /// BoolVar; disabled, only UpdateDisplay sets it (a row showing another player's state).
    /// </summary>
    public class BoolVarToggleDisplay : MonoBehaviour
    {
        [SerializeField] private BoolVar boolVar;
        [SerializeField] private Toggle toggle;

        private void Awake()
        {
            if (toggle == null)
                toggle = GetComponent<Toggle>();
        }

        private void OnEnable()
        {
            if (boolVar != null)
            {
                boolVar.onValueChanged += UpdateDisplay;
                UpdateDisplay(boolVar.Value);
            }
        }

        private void OnDisable()
        {
            if (boolVar != null)
                boolVar.onValueChanged -= UpdateDisplay;
        }

        public void UpdateDisplay(bool value)
        {
            if (toggle != null)
                toggle.SetIsOnWithoutNotify(value);
        }
    }
}
