/*
 * Base for rules that judge the event log and pass their verdict to one achievement, with ruleType
 * deciding how the logger maps that verdict onto a colour.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StoryEvaluationSystem
{
    public abstract class EvaluationRule : ScriptableObject
    {
        public enum RuleType
        {
            MUST, SHOULD, MUSTNOT, SHOULDNOT
        }
        public RuleType ruleType;

        public string messageWhenFailed;

        public Achievement achievement;

        /// <summary>
        /// Pairs a StoryState with the value it is required to have; used by
        /// EvaluationRule_State_Check.
        /// </summary>
        [System.Serializable]
        public struct StateCondition
        {
            public StoryState state;
            public bool mustBeTrue;
        }

        /// <summary>
        /// null means "not applicable", so the logger leaves the achievement untouched; true/false
        /// are the raw condition result, read through ruleType (e.g. MUSTNOT + true gives RED).
        /// </summary>
        public abstract bool? CheckCompliance(List<LogEntry> log);
    }
}
