/*
 * String variable asset, created from the Spaces SyncVars asset menu.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    [CreateAssetMenu(fileName = "New String Var",
        menuName = "Spaces/SyncVars/String Var")]
    public class StringVar : GenericVar<string>
    {
    }
}
