/*
 * Checks that every occurrence of B is preceded by some A, judged at the first B.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem
{
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_A_before_B")]
    public class EvaluationRule_A_before_B : EvaluationRule
    {
        [SerializeField]
        [Header("If there is a B, there must be an A before that.")]
        private StoryEvent eventType_A;

        [SerializeField]
        private StoryEvent eventType_B;

        public override bool? CheckCompliance(List<LogEntry> log)
        {
            bool foundA = false;

            foreach (LogEntry entry in log)
            {
                if (entry.eventType == eventType_A)
                {
                    foundA = true;
                }
                // Only the first B decides, since it returns at once. Log [B, A] gives false, [A,
                // B] gives true, and a log with no B gives null. If A and B are the same event,
                // foundA is set first, so the result is true.
                if (entry.eventType == eventType_B)
                {
                    return foundA;
                }
            }

            return null;
        }
    }
}
