/*
 * Colors a UI element once, in Start, from the active CustomizationSetting held by
 * CustomizationLoader.Instance. The chosen selection picks a fill color and a text color. The fill
 * goes to an Image on this object, and the text color goes to the first TextMeshProUGUI and the
 * first legacy Text found on it or its children. Colors are read only at startup, so later changes
 * to the setting do not reach components that have already started.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces.Customization
{
    public class CustomColor : MonoBehaviour
    {
        public enum ColorSelection 
        {
            PrimaryButtonColor,
            SecondaryButtonColor,
            MainBackgroundColor,
            MainForegroundColor
        };

        public ColorSelection colorSelection;

        /// <summary>
        /// Each case reads the color pair straight from
        /// CustomizationLoader.Instance.customizationSetting, so a setting must be assigned on the
        /// loader before this runs.
        /// </summary>
        void Start()
        {
            // Fallbacks only: every selection has a case below.
            Color theColor = Color.green;
            Color textColor = Color.black;

            switch (colorSelection)
            {
                case ColorSelection.PrimaryButtonColor:
                    theColor = CustomizationLoader.Instance.customizationSetting.primaryButtonColor;
                    textColor = CustomizationLoader.Instance.customizationSetting.primaryButtonTextColor;
                    break;
                case ColorSelection.SecondaryButtonColor:
                    theColor = CustomizationLoader.Instance.customizationSetting.secondaryButtonColor;
                    textColor = CustomizationLoader.Instance.customizationSetting.secondaryButtonTextColor;
                    break;
                case ColorSelection.MainBackgroundColor:
                    theColor = CustomizationLoader.Instance.customizationSetting.mainBackgroundColor;
                    // The background selection pairs the background fill with the foreground
                    // color, so text stays readable on that background.
                    textColor = CustomizationLoader.Instance.customizationSetting.mainForegroundColor;
                    break;
                case ColorSelection.MainForegroundColor:
                    theColor = CustomizationLoader.Instance.customizationSetting.mainForegroundColor;
                    // The foreground selection uses mainForegroundColor for both the fill and the
                    // text.
                    textColor = CustomizationLoader.Instance.customizationSetting.mainForegroundColor;
                    break;
            }

            if (GetComponent<Image>() != null)
            {
                GetComponent<Image>().color = theColor;
            }


            // Both text kinds are handled independently: an element holding a TextMeshProUGUI and
            // a legacy Text gets the same color on both.
            if (GetComponentInChildren<TextMeshProUGUI>() != null)
            {
                GetComponentInChildren<TextMeshProUGUI>().color = textColor;
            }

            if (GetComponentInChildren<Text>() != null)
            {
                GetComponentInChildren<Text>().color = textColor;
            }

        }

        void Update()
        {

        }
    }
}
