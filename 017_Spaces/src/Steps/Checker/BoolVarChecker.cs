using UnityEngine;

namespace Spaces.Steps.Checker
{
    /// <summary>
    /// Checks for a bool Variable to have a certain value
    /// </summary>
    public class BoolVarChecker : StepCheckerBase
    {
        [SerializeField] private SyncVars.BoolVar variable;

        [SerializeField] private bool requiredValue = true;

        /// <summary>
        /// The variable must be assigned, or this throws when the step is checked.
        /// </summary>
        public override bool IsDone()
        {
            return variable.Value == requiredValue;
        }
    }
}
