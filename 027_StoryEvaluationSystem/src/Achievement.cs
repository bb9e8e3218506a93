/*
 * Holds one achievement's traffic-light result, which only ever gets more severe while the rules
 * of one evaluation are applied. The ranking is UNDEFINED < GREEN < YELLOW < RED.
 * StoryEventLogger.Evaluate first resets the state and message, then calls Greenlight,
 * LowerToYellow or ToRed once for each rule that applies. Last, it calls Evaluate to fill in a
 * state that is still UNDEFINED. The display components read state and the message every frame.
 */
using UnityEngine;

namespace StoryEvaluationSystem
{
    /*
     * The rules object needs to register itself to one Achievement (via the inspector)
     * While rules are checked, an achievement only sets the color higher than the current
     * If an achievement is undefined, he sets his start evaluation value
     */

    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/Achievement")]
    public class Achievement : ScriptableObject
    {
        /// <summary>
        /// Failure text of the last rule that lowered this achievement to YELLOW or RED; Greenlight
        /// never writes it.
        /// </summary>
        private string achievementMessage = "";
        public string SetAchievementMessage { set { achievementMessage = value; } }
        public string GetAchievementMessage { get { return achievementMessage; } }

        public enum AchievementState
        {
            UNDEFINED,
            GREEN,
            YELLOW,
            RED
        }
        /// <summary>
        /// Public so the logger can reset it to UNDEFINED directly, bypassing the severity checks
        /// below.
        /// </summary>
        public AchievementState state;

        [Tooltip("Status for evaluation when UNDEFINED")]
        [SerializeField] AchievementState evaluationStateWhenUndefined = AchievementState.RED;

        /// <summary>
        /// Moves only UNDEFINED or GREEN to GREEN, so a pass never hides an earlier YELLOW or RED
        /// from a rule in the same evaluation.
        /// </summary>
        public void Greenlight(EvaluationRule rule)
        {
            if(state != AchievementState.YELLOW && state != AchievementState.RED)
            {
                state = AchievementState.GREEN;
            }
        }

        /// <summary>
        /// A RED result stays RED and keeps its message; from UNDEFINED, GREEN or YELLOW the
        /// message is replaced by this rule's text.
        /// </summary>
        public void LowerToYellow(EvaluationRule rule)
        {
            if (state != AchievementState.RED)
            {
                state = AchievementState.YELLOW;
                achievementMessage = rule.messageWhenFailed;
            }
            
        }

        /// <summary>
        /// Unconditional, so with two failing RED rules the message of the one applied last wins.
        /// </summary>
        public void ToRed(EvaluationRule rule)
        {
            state = AchievementState.RED;
            achievementMessage = rule.messageWhenFailed;
        }

        /// <summary>
        /// Changes state only when no applicable rule touched this achievement.
        /// </summary>
        public void Evaluate()
        {
            if(state == AchievementState.UNDEFINED)
            {
                state = evaluationStateWhenUndefined;
            }
        }

        /// <summary>
        /// Reads the fallback without writing it, so an UNDEFINED achievement reports e.g. "RED"
        /// while state stays UNDEFINED; null only for a value outside the four named states.
        /// </summary>
        public string StateAsString()
        {
            AchievementState stateToCheck = state;

            if (stateToCheck == AchievementState.UNDEFINED)
            {
                stateToCheck = evaluationStateWhenUndefined;
            }

            switch (stateToCheck)
            {
                case AchievementState.RED: return "RED";
                case AchievementState.YELLOW: return "YELLOW";
                case AchievementState.GREEN: return "GREEN";
                default: return null;
            }
        }

    }

}
