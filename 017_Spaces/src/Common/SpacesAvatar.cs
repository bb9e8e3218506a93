/*
 * Holds inspector references to an avatar's head and hand transforms and their renderers, with no
 * behaviour of its own.
 */
using UnityEngine;

namespace Spaces.Common
{
    public class SpacesAvatar : MonoBehaviour
    {
        public Transform headModel;
        public Transform leftHandModel;
        public Transform rightHandModel;

        public Renderer headModelRenderer;
        public Renderer leftHandModelRenderer;
        public Renderer rightHandModelRenderer;
    }
}
