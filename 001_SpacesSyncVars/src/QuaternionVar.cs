/*
 * Quaternion variable asset, created from the Spaces SyncVars asset menu.
 */
using UnityEngine;

namespace Spaces.SyncVars
{
    [CreateAssetMenu(fileName = "New Quaternion Var",
        menuName = "Spaces/SyncVars/Quaternion Var")]
    public class QuaternionVar : GenericVar<Quaternion>
    {
    }
}
