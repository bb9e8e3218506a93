using UnityEngine;

namespace Spaces.Steps.Checker
{
    /// <summary>
    /// A condition a step waits for. The checker registers with the Step on its object or above it,
    /// which asks IsDone every frame while it is active.
    /// </summary>
    public abstract class StepCheckerBase : MonoBehaviour
    {
        protected Step Step { get; private set; }

        public abstract bool IsDone();

        protected virtual void OnEnable()
        {
            Step = GetComponentInParent<Step>();
            if (Step != null)
            {
                Step.AddChecker(this);
            }
        }

        protected virtual void OnDisable()
        {
            if (Step != null)
            {
                Step.RemoveChecker(this);
            }
        }
    }
}
