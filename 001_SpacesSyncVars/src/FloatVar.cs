/*
 * Float variable asset, created from the Spaces SyncVars asset menu.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    [CreateAssetMenu(fileName = "New Float Var",
        menuName = "Spaces/SyncVars/Float Var")]
    public class FloatVar : GenericVar<float>
    {
    }
}
