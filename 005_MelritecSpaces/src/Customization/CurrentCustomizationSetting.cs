/*
 * A ScriptableObject asset, created from the Spaces asset menu, that points to whichever
 * CustomizationSetting asset should be active.
 */
using UnityEngine;

namespace Melritec.Spaces.Customization
{
    [CreateAssetMenu(fileName = "CurrentCustomizationSetting", menuName = "Spaces/CurrentCustomizationSetting", order = 1)]
    public class CurrentCustomizationSetting: ScriptableObject
    {
        [Tooltip("Select which CustomizationSetting should be currently active")]
        public CustomizationSetting currentCustomizationSetting;
    }
}
