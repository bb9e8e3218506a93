/*
 * Vector3 variable asset, created from the Spaces SyncVars asset menu.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    [CreateAssetMenu(fileName = "New Vector3 Var",
        menuName = "Spaces/SyncVars/Vector3 Var")]
    public class Vector3Var : GenericVar<Vector3>
    {
    }
}
