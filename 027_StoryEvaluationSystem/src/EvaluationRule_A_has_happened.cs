/*
 * Reports whether event A appears anywhere in the log.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem
{
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_A_has_happened")]
    public class EvaluationRule_A_has_happened : EvaluationRule
    {
        public StoryEvent eventType_A;

        public override bool? CheckCompliance(List<LogEntry> log)
        {
            foreach (LogEntry entry in log)
            {
                if (entry.eventType == eventType_A)
                {
                    return true;
                }
            }

            // Never returns null, so this rule always applies, and an empty log yields false.
            return false;
        }
    }
}
