/*
 * Declares a component that has no fields or behaviour.
 */
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using UnityEngine;

namespace Melritec.Spaces
{
    public class EditModeToolbar : MonoBehaviour
    {
        
    }
}
