/*
 * Declares a component that has no fields or methods of its own.
 */
using UnityEngine;

namespace Melritec.Spaces.Platform
{

    public class HidePicoKeyboard : MonoBehaviour
    {

    }

}
