/*
 * Sets a BoolVar to the requested value after delayTime seconds. A new request made during the
 * wait cancels the pending one, so only the latest value gets applied.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Spaces.SyncVars;

namespace Spaces.Demo
{
    public class DelayBoolVarChange : MonoBehaviour
    {
        [SerializeField]
        private float delayTime = 0.2f;
        [SerializeField]
        private BoolVar resetBoolVar;

        public void delayChangeValue(bool newValue)
        {

            StopAllCoroutines(); //Stops already running delay for immidiate change
            StartCoroutine(delayCoroutine(newValue));
        }

        IEnumerator delayCoroutine(bool newValue)
        {
            yield return new WaitForSeconds(delayTime);
            // Runs only if no newer request has stopped this coroutine.
            resetBoolVar.ChangeValue(newValue);
        }

    }
}
