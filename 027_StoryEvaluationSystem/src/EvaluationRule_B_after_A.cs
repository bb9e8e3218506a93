/*
 * Checks that an A is eventually followed by a B, returning null when no A was ever logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem
{
    [CreateAssetMenuAttribute(menuName = "StoryEvaluatonSystem/EvaluationRule_B_after_A")]
    public class EvaluationRule_B_after_A : EvaluationRule
    {
        [SerializeField]
        [Header("If there is an A, there must be a B afterwards.")]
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
                // A B before the first A is ignored: [B, A] gives false, [A, B] gives true, and
                // [A, B, A] also gives true, because the first matching B ends the scan.
                if (entry.eventType == eventType_B && foundA)
                {
                    return true;
                }
            }

            // Reached only when no B followed an A.
            if (foundA)
            {
                return false;
            }

            return null;
        }
    }
}
