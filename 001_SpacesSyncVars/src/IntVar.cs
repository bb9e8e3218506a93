/*
 * Int variable asset with step helpers; each step always differs from the current value, so
 * listeners fire, e.g. 3 becomes 4.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    [CreateAssetMenu(fileName = "New Int Var",
        menuName = "Spaces/SyncVars/Int Var")]
    public class IntVar : GenericVar<int>
    {
        public void Increment()
        {
            ChangeValue(value + 1);
        }
        public void Decrement()
        {
            ChangeValue(value - 1);
        }
    }
}
