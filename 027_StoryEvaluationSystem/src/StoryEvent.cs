/*
 * An event asset that can log itself; affectsState and valueAfter are read when states are
 * replayed.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/StoryEvent")]
    public class StoryEvent : ScriptableObject
    {
        public StoryState affectsState;
        public bool valueAfter;
  
        /// <summary>
        /// Relies on a StoryEventLogger having already set the static instance.
        /// </summary>
        public void LogEvent()
        {
            StoryEventLogger.instance.LogEvent(this);
        }
    }
}
