/*
 * Fires one inspector-wired event whenever an IntVar changes to a chosen value. It subscribes only
 * while enabled and can also check the current value on enable.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars
{
    public class IntVarIsEqualUnityEvents : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Invoke with current variable value in OnEnable")]
        bool fireEventOnEnable = false;
        [SerializeField]
        IntVar checkVariable;
        [SerializeField]
        int checkValue;

        [SerializeField]
        UnityEvent unityEventToFire;

        void OnEnable()
        {
            if (checkVariable != null)
            {
                checkVariable.onValueChanged += OnValueChanged;
                if (fireEventOnEnable)
                {
                    OnValueChanged(checkVariable.Value);
                }
            }
        }

        void OnDisable()
        {
            if (checkVariable != null)
            {
                checkVariable.onValueChanged -= OnValueChanged;
            }
        }

        void OnValueChanged(int newValue)
        {
            // The variable notifies only on real changes, so this fires once on each arrival at
            // checkValue: with checkValue 2, changing from 1 to 2 fires, and changing from 2 to 3
            // does not.
            if (checkValue == newValue)
            {
                unityEventToFire.Invoke();
            }
        }
    }
}
