/*
 * Link button variant for screen UI with a background image and label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class UILinkButton : OpenLink
    {
        public Image buttonImage;
        public TMP_Text label;

    }
}
