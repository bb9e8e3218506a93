/*
 * Measures seconds of game time since StartStopwatch was last called.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    public class Stopwatch : MonoBehaviour
    {
        private float startTime;

        /// <summary>
        /// Before StartStopwatch runs, startTime is 0, so this equals Time.time.
        /// </summary>
        public float ElapsedTime => Time.time - startTime;

        public void StartStopwatch()
        {
            startTime = Time.time;
        }
    }
}
