/*
 * Bool variable asset that can flip itself; a toggle always differs from the current value, so
 * listeners always fire.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    [CreateAssetMenu(fileName = "New Bool Var",
        menuName = "Spaces/SyncVars/Bool Var")]
    public class BoolVar : Spaces.SyncVars.GenericVar<bool>
    {
        public void ToggleValue()
        {
            ChangeValue(!value);
        }
    }
}
