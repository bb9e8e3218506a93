/*
 * One string-typed network variable per GameObject; its behaviour comes from the generic base.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    public class SpacesNetworkString : SpacesNetworkVariableBase<string>
    {
    }
}
