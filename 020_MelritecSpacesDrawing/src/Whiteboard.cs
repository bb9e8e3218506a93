/*
 * Tags a whiteboard with a small or large size and hides its renderer once the object wakes.
 */
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    [SelectionBase]
    public class Whiteboard : MonoBehaviour
    {
        public enum Size
        {
            Small,
            Large,
        }

        public Size size;

        void Awake()
        {
            GetComponent<Renderer>().enabled = false;
        }
    }
}
