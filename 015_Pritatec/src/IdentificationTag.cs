/*
 * Declares an empty ScriptableObject asset type that editors create through the asset menu.
 */
using UnityEngine;

namespace Pritatec
{
    [CreateAssetMenu(fileName = "ID Tag", menuName = "ScriptableObjects/ID Tag")]
    public class IdentificationTag : ScriptableObject
    {
    }

}
