/*
 * Reports a step as done when a synced int meets the chosen comparison against requiredValue or
 * the min/max range. Unlike the float checker there is no hold time: each IsDone call evaluates
 * the current value directly.
 */
using UnityEngine;

namespace Spaces.Steps.Checker
{
    /// <summary>
    /// Checker for Ints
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
    public class IntVarChecker : StepCheckerBase
    {
        [System.Serializable]
        private enum IntConditionTypes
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

        [SerializeField] private SyncVars.IntVar variable;

        [SerializeField] private IntConditionTypes conditionType = IntConditionTypes.Equal;
        [SerializeField] private int requiredValue;

        [SerializeField] private int minRequiredValue;
        [SerializeField] private int maxRequiredValue = 1;

        public override bool IsDone()
        {
            switch (conditionType)
            {
                case IntConditionTypes.Equal:
                    return variable.Value == requiredValue;

                case IntConditionTypes.NotEqual:
                    // Same result as a plain inequality test.
                    return !(variable.Value == requiredValue);

                case IntConditionTypes.Bigger:
                    return variable.Value > requiredValue;

                case IntConditionTypes.Smaller:
                    return variable.Value < requiredValue;

                case IntConditionTypes.BiggerEqual:
                    return variable.Value >= requiredValue;

                case IntConditionTypes.SmallerEqual:
                    return variable.Value <= requiredValue;

                case IntConditionTypes.InBetween:
                    // Inclusive on both ends: with the default range 0 to 1, both 0 and 1 pass.
                    return variable.Value >= minRequiredValue && !(variable.Value > maxRequiredValue);

                // Exclusive, so min and max satisfy only InBetween, not OutsideOf, e.g. 1
                // with the default range.
                case IntConditionTypes.OutsideOf:
                    return variable.Value < minRequiredValue || variable.Value > maxRequiredValue;

                default:
                    return false;
            }
        }
    }
}
