/*
 * 3D link button variant requiring a VRButton, with icon and label.
 */
using Pritatec;
using TMPro;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(VRButton))]
    public class VRLinkButton : OpenLink
    {
        public Sprite icon;

        public TextMeshPro label;
    }
}
