/*
 * Connects a BoolVar asset to UnityEvents wired in the inspector. While the component is enabled,
 * every value change goes to a bool event, optionally inverted, and to either the true or the
 * false event. Subscribing in OnEnable and unsubscribing in OnDisable means a disabled component
 * stops reacting.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Spaces.SyncVars
{
    public class BoolVarUnityEvents : MonoBehaviour
    {
        [System.Serializable]
        public class MyBoolUnityEvent : UnityEvent<bool>
        {

        }
        [SerializeField]
        BoolVar variable;
        [SerializeField]
        bool sendInvertedValue;
        [SerializeField]
        [Tooltip("Invoke with current variable value in OnEnable")]
        bool InvokeOnEnable;
        /// <summary>
        /// FormerlySerializedAs keeps event bindings that were saved under the old misspelled field
        /// name.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("OnValueChanaged")]
        MyBoolUnityEvent OnValueChanged;
        public UnityEvent OnTrue;
        public UnityEvent OnFalse;

        void OnEnable()
        {
            if (variable != null)
            {
                variable.onValueChanged += ValueChanged;
                if (InvokeOnEnable)
                    ValueChanged(variable.Value);
            }
        }

        void OnDisable()
        {
            if (variable != null)
                variable.onValueChanged -= ValueChanged;
        }

        void ValueChanged(bool newValue)
        {
            // Only the bool event is inverted; OnTrue and OnFalse follow the real value, so with
            // inversion a true value sends false here yet still fires OnTrue.
            OnValueChanged?.Invoke(sendInvertedValue ? !newValue : newValue);
            if (newValue)
                OnTrue?.Invoke();
            else
                OnFalse?.Invoke();
        }
    }
}
