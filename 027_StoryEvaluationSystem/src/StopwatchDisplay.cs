/*
 * Writes a Stopwatch's elapsed time into this object's TextMeshProUGUI as whole minutes and
 * seconds. The time is read once, at Start, and shows zero when no Stopwatch is in the scene.
 */
using UnityEngine;
using TMPro;

namespace StoryEvaluationSystem
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class StopwatchDisplay : MonoBehaviour
    {
        void Start()
        {
            var elapsedTime = GetElapsedTime();
            ChangeText(elapsedTime);
        }

        private float GetElapsedTime()
        {
            var stopwatch = FindObjectOfType<Stopwatch>();
            if (stopwatch != null)
            {
                return stopwatch.ElapsedTime;
            }
            return 0;
        }

        private void ChangeText(float elapsedTime)
        {
            // For example, 125.7 seconds gives 2min 5sec, because the int casts drop the
            // fractions.
            int min = (int)(elapsedTime / 60);
            int sec = (int)(elapsedTime % 60);
            this.GetComponent<TextMeshProUGUI>().text = $"{min}min {sec}sec";
        }
    }
}
