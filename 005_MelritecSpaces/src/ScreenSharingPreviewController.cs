/*
 * Exposes a single public Transform field named parent.
 */
using Melritec.Spaces.Customization;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    public class ScreenSharingPreviewController : MonoBehaviour
    {
        public Transform parent;
    }
}
