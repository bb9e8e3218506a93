/*
 * Reports a step as done once a synced float has met the chosen comparison for longer than
 * checkDelay seconds. IsDone must be polled: it records the time of the first call that sees the
 * condition true, and any call that sees it false resets that record. CheckCondition does the
 * comparison itself, using requiredValue for the single-value modes and the min/max pair for the
 * range modes.
 */
using UnityEngine;

namespace Spaces.Steps.Checker
{
    /// <summary>
    /// Checker for Floats
    /// Options: 
    /// Equal
    /// Not Equal
    /// Bigger
    /// Smaller
    /// Bigger Equal
    /// Smaller Equal
    /// In Between
    /// Outside Of
    /// </summary>
    public class FloatVarChecker : StepCheckerBase
    {
        [System.Serializable]
        private enum FloatConditionTypes
        {
            Equal,
            NotEqual,
            Bigger,
            Smaller,
            BiggerEqual,
            SmallerEqual,
            InBetween,
            OutsideOf
        }

        [SerializeField] private SyncVars.FloatVar variable;

        [SerializeField] private FloatConditionTypes conditionType = FloatConditionTypes.Equal;
        [SerializeField] private float requiredValue;

        [SerializeField] private float minRequiredValue;
        [SerializeField] private float maxRequiredValue = 1f;

        [Tooltip("Condition has to be met for this time before check is considered done.")]
        [SerializeField] private float checkDelay;
        /// <summary>
        /// Time of the first call in the current unbroken run of true results, not the moment the
        /// variable changed.
        /// </summary>
        private float conditionMetTime;
        private bool lastCheckResult;

        /// <summary>
        /// Example: with checkDelay 2 and the condition first seen true at t=10, calls return false
        /// until a call after t=12. A single false reading in between restarts the wait. Even with
        /// checkDelay 0, the call that first sees true returns false, because the difference is 0
        /// and the test is strictly greater. A later frame is needed.
        /// </summary>
        public override bool IsDone()
        {
            if(CheckCondition())
            {
                if(!lastCheckResult)
                {
                    conditionMetTime = Time.time;
                    lastCheckResult = true;
                }
            }
            else
            {
                lastCheckResult = false;
            }

            if(lastCheckResult && Time.time - conditionMetTime > checkDelay)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        bool CheckCondition()
        {
            switch (conditionType)
            {
                case FloatConditionTypes.Equal:
                    // Exact float equality, so a value like 0.30000001 does not match 0.3.
                    return variable.Value == requiredValue;

                case FloatConditionTypes.NotEqual:
                    return variable.Value != requiredValue;

                case FloatConditionTypes.Bigger:
                    return variable.Value > requiredValue;

                case FloatConditionTypes.Smaller:
                    return variable.Value < requiredValue;

                case FloatConditionTypes.BiggerEqual:
                    return variable.Value >= requiredValue; 

                case FloatConditionTypes.SmallerEqual:
                    return variable.Value <= requiredValue;

                case FloatConditionTypes.InBetween:
                    // Inclusive on both ends; if min is above max, no value passes.
                    return variable.Value >= minRequiredValue && variable.Value <= maxRequiredValue;

                // Exclusive, so the bounds themselves count only as inside.
                case FloatConditionTypes.OutsideOf:
                    return variable.Value < minRequiredValue || variable.Value > maxRequiredValue;

                default:
                    // Unreachable for the declared members; any other cast value counts as not
                    // met.
                    return false;
            }
        }
    }
}
