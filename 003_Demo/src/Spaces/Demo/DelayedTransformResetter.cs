/*
 * Calls DoReset on a TransformResetter numberOfResets times, timeBetweenResets seconds apart, with
 * the first reset made immediately.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Spaces.SyncVars;

namespace Spaces.Demo
{
    public class DelayedTransformResetter : MonoBehaviour
    {
        [SerializeField]
        private int numberOfResets = 2;
        [SerializeField]
        private float timeBetweenResets = 0.05f;

        [SerializeField]
        private TransformResetter transformResetter;

        public void doMultipleResets()
        {
            StartCoroutine(multipleResetCoroutine());
        }

        IEnumerator multipleResetCoroutine() {
            for (int i = 0; i < numberOfResets; i++)
            {
                transformResetter.DoReset();
                // With the defaults, resets happen at 0 s and 0.05 s. The wait after the final
                // reset only ends the coroutine.
                yield return new WaitForSeconds(timeBetweenResets);
            }
        }
    }
}
