/*
 * Forwards an IntVar's changes to an inspector-wired int event while enabled. Changes that arrive
 * within a set time after each enable are dropped.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Spaces.SyncVars
{
    public class IntVarUnityEvents : MonoBehaviour
    {
        [System.Serializable]
        public class MyIntUnityEvent : UnityEvent<int>
        {

        }

        [SerializeField]
        IntVar variable;

        [SerializeField]
        [Tooltip("Invoke with current variable value in OnEnable")]
        bool InvokeOnEnable;

        [SerializeField]
        [Tooltip("Ignore changes after startup during this period")]
        float ignorePeriod = 0f;

        [SerializeField]
        MyIntUnityEvent OnValueChanaged;
        /// <summary>
        /// Time.time of the latest enable; the ignore window is measured from this point.
        /// </summary>
        float startupTime;

        void OnEnable()
        {
            if (variable != null)
            {
                variable.onValueChanged += OnValueChanged;
                if (InvokeOnEnable)
                    OnValueChanged(variable.Value);
            }
            startupTime = Time.time;
        }

        void OnDisable()
        {
            if (variable != null)
                variable.onValueChanged -= OnValueChanged;
        }

        void OnValueChanged(int newValue)
        {
            // Only changes strictly after the window pass: enabled at 10 with ignorePeriod 2, a
            // change at 11.5 or at 12 is dropped and one at 12.5 is forwarded.
            if (Time.time > startupTime + ignorePeriod)
                OnValueChanaged?.Invoke(newValue);
        }
    }
}
