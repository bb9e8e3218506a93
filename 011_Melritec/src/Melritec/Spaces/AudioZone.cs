/*
 * Holds a single radius value on a component, defaulting to 8.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class AudioZone : MonoBehaviour
    {
        public float radius = 8;
    }
}
