/*
 * Marks a pen object with a 2D or 3D drawing mode, an ink color and whether that color may change.
 */
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    [SelectionBase]
    public class DrawingPen : MonoBehaviour
    {
        public enum Mode
        {
            _2D,
            _3D,
        }

        public Mode mode;
        public bool allowColorChange = false;
        public Color color = Color.black;
    }
}
