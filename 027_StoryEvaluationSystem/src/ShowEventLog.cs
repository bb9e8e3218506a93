/*
 * Mirrors the logger's event list into a UI Text, rebuilding it whenever the logger raises
 * OnNewEvent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace StoryEvaluationSystem
{
    [RequireComponent(typeof(Text))]
    public class ShowEventLog : MonoBehaviour
    {
        Text logField;
        StoryEventLogger logger;
        private void Start()
        {
            logger = FindObjectOfType<StoryEventLogger>();
            logField = GetComponent<Text>();

            // Without a logger the field just stays empty.
            if (logger != null)
            {
                logger.OnNewEvent += UpdateLogField;
            }
            logField.text = "";
        }

        /// <summary>
        /// Unsubscribes so the logger does not call into a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (logger != null)
            {
                logger.OnNewEvent -= UpdateLogField;
            }
        }

        /// <summary>
        /// Rebuilds the whole text from scratch, one event name per line, in log order.
        /// </summary>
        public void UpdateLogField()
        {
            string log = "";
            foreach(LogEntry entry in logger.eventLog)
            {
                log += entry.eventType.name + "\n";
            }

            logField.text = log;
        }
    }
}
