/*
 * An asset holding one effect recipe for each interaction state, read by HighlightController. Each
 * EffectCase picks None, Outline or Highlight and carries settings for both kinds, though only the
 * kind it picks is applied.
 */
using UnityEngine;

namespace Pritatec
{
    [CreateAssetMenu(fileName = "Data", menuName = "ScriptableObjects/HighlightingEffectConfiguration", order = 1)]
    public class HighlightingEffectConfiguration : ScriptableObject
    {
        [System.Serializable]
        public struct EffectCase
        {
            public EffectType effectType;
            public OutlineConfig outlineConfig;
            public HighlightConfig highlightConfig;
        }

        /// <summary>
        /// None makes HighlightController clear every effect.
        /// </summary>
        public enum EffectType
        {
            None,
            Outline,
            Highlight
        }

        [System.Serializable]
        public struct HighlightConfig
        {
            public Color highlightColor;
        }

        [System.Serializable]
        public struct OutlineConfig
        {
            public Outline.Mode outlineMode;
            public float outlineWidth;
            public Color defaultColor;
            public bool isPulsating;
            public float pulsRate;
            public Gradient pulsColors;
        }

        /// <summary>
        /// UpdateEffect checks these in the order grabbed, hovered, marked.
        /// </summary>
        public EffectCase markedSettings;
        public EffectCase hoveredInteractableSettings;
        public EffectCase hoveredNotInteractableSettings;
        public EffectCase GrabbedSettings;

    }
}
