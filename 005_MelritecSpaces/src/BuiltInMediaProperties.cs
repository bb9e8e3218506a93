/*
 * Holds an editable description text and thumbnail texture for built-in media.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    [System.Serializable]
    public class BuiltInMediaProperties : MonoBehaviour
    {
        [TextArea]
        public string Description;
        public Texture2D Thumbnail;
    }
}
