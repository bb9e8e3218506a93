/*
 * Starts the assigned AudioSource once, after a random delay between minWaitTime and maxWaitTime
 * seconds that is drawn when the component starts.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Spaces.Demo
{
    public class AudioDelayedStart : MonoBehaviour
    {
        [SerializeField]
        private AudioSource source;

        [SerializeField]
        private float minWaitTime;
        [SerializeField]
        private float maxWaitTime;

        // Start is called before the first frame update
        void Start()
        {
            StartCoroutine(DelayedStart());
        }

        IEnumerator DelayedStart()
        {
            // The float Random.Range can return either bound, and WaitForSeconds counts scaled
            // game time.
            yield return new WaitForSeconds(Random.Range(minWaitTime, maxWaitTime));
            source.Play();
        }
    }
}
