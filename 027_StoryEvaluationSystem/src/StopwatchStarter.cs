/*
 * Finds a Stopwatch in the scene and starts it, at Start when invokeAtStart is set or whenever
 * StartStopwatch is called. It does nothing if no Stopwatch is found.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    public class StopwatchStarter : MonoBehaviour
    {
        [SerializeField] private bool invokeAtStart = true;

        void Start()
        {
            if (invokeAtStart)
            {
                StartStopwatch();
            }
        }

        public void StartStopwatch()
        {
            var stopwatch = FindObjectOfType<Stopwatch>();
            if (stopwatch != null)
            {
                stopwatch.StartStopwatch();
            }
        }
    }
}
