/*
 * Switches between two event lists assigned in the editor, and the first DoToggle call invokes
 * stateA. SetStateA and SetStateB invoke one list directly and set the flag so that the next
 * DoToggle invokes the other list.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    public class Toggle : MonoBehaviour
    {
        /// <summary>
        /// The states toggled between.
        /// </summary>
        [Tooltip("The states toggled between.")]
        public UnityEvent stateA;

        /// <summary>
        /// The states toggled between.
        /// </summary> 
        [Tooltip("The states toggled between.")]
        public UnityEvent stateB;

        /// <summary>
        /// True means the next DoToggle invokes stateA.
        /// </summary>
        bool state;

        private void Awake()
        {
            state = true;
        }

        public void DoToggle()
        {
            if (state)
            {
                stateA.Invoke();
            }
            else
            {
                stateB.Invoke();
            }

            state = !state;
        }

        public void SetStateA()
        {
            stateA.Invoke();

            state = false;
        }


        public void SetStateB()
        {
            stateB.Invoke();

            state = true;
        }
    }
}
