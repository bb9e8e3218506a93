/*
 * Starts an evaluation when this menu object starts; nothing happens when no logger instance
 * exists.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    public class AchievementMenuController : MonoBehaviour
    {
        private void Awake()
        {
        }

        private void Start()
        {
            StoryEventLogger.instance?.Evaluate();
        }
    }
}
