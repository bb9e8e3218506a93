/*
 * One logged event, with the Time.time at which it was recorded.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    public class LogEntry
    {
        public StoryEvent eventType;
        public float timestamp;
    }
}
