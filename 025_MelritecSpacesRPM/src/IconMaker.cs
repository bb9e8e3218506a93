/*
 * Empty MonoBehaviour component that declares no fields or methods.
 */
using UnityEngine;

namespace Melritec.Spaces.RPM
{
    public class IconMaker : MonoBehaviour
    {

    }
}
