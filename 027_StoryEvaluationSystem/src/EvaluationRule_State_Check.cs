/*
 * For each occurrence of event A, rebuilds the story states as they were just before it and
 * requires every listed condition to hold. The logger's replay writes StoryState.evaluationValue,
 * which the conditions then read.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem
{
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/EvaluationRule_State_Check")]
    public class EvaluationRule_State_Check : EvaluationRule
    {
        public StoryEvent eventType_A;

        [Header("States have to meet all those conditions when (before) the event happened. Checks all occurences.")]
        public StateCondition[] conditions;

        public override bool? CheckCompliance(List<LogEntry> log)
        {
            bool foundA = false;

            foreach (LogEntry logEntry in log)
            {
                if (logEntry.eventType == eventType_A)
                {
                    foundA = true;

                    // Replays all entries before this one, excluding it, so conditions see the
                    // state prior to the event. It searches the scene for the logger on each
                    // occurrence of A.
                    FindObjectOfType<StoryEventLogger>().ReplayEvluationStatesTo(logEntry);

                    // The first unmet condition at any occurrence fails the rule. With conditions
                    // empty, any logged A yields true.
                    foreach (StateCondition condition in conditions)
                    {
                        if (condition.mustBeTrue != condition.state.evaluationValue)
                        {
                            return false;
                        }
                    }
                }                
            }

            if(foundA)
            {
                return true;
            }

            // No A in the log: not applicable.
            return null;
        }
    }
}
