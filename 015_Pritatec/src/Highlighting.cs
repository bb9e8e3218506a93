/*
 * Turns a highlight on or off for a set of renderers by swapping each material's shader between a
 * highlight shader graph and URP Lit, and sets the tint color when turning it on.
 * HighlightController turns it on with UpdatePropertiesAndActivateHighlight and off with
 * HighlightConnectedMeshes(false). The other members only store effect type, flashing and color
 * settings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;


namespace Pritatec
{

    public class Highlighting : MonoBehaviour
    {
        [FormerlySerializedAs("connectedMeshes")]
        public Renderer[] highlightedMeshes;

        [FormerlySerializedAs("hoverEffectColor")]
        public Color interactionColor = Color.cyan;
        public Color defaultEffectColor = Color.white;
        public HighlightingEffectConfiguration.EffectType effectType;
        [Tooltip("Using this flag in conjuction with Highlight mode has a higher performance hit than any other combination.")]
        public bool isFlashing;
        [Tooltip("Select Gradient mode for smooth color changes. Tip: create gradient presets to easily populate multiple object properties.")]
        public ParticleSystem.MinMaxGradient flashColors;

        private Color effectColor;
        private Outline[] outlineComponents;
        private Shader highlightShader;
        private Shader standardShader;
        private bool isHighlightEnabled;
        private int tintColorPropertyId;

        /// <summary>
        /// Both shaders are looked up by name and the color property id is cached once, so later
        /// toggles skip the string lookups.
        /// </summary>
        void Awake()
        {
            standardShader = Shader.Find("Universal Render Pipeline/Lit");
            highlightShader = Shader.Find("Shader Graphs/SimpleHighlightShaderGraph");
            tintColorPropertyId = Shader.PropertyToID("HighlightColor");
            FindOutlineComponentsOnConnectedMeshes();
        }

        /// <summary>
        /// The color is stored before switching on, because the switch reads effectColor.
        /// </summary>
        public void UpdatePropertiesAndActivateHighlight(HighlightingEffectConfiguration.HighlightConfig highlightCfg)
        {
            effectColor = highlightCfg.highlightColor;
            effectType = HighlightingEffectConfiguration.EffectType.Highlight;
            HighlightConnectedMeshes(true);
        }

        public void HighlightConnectedMeshes(bool on)
        {
            // Does nothing when the state is unchanged, so repeated calls do not rewrite every
            // material.
            if (isHighlightEnabled == on)
            {
                return;
            }

            isHighlightEnabled = on;

            for (int i = 0; i < highlightedMeshes.Length; i++)
            {
                // Renderer.materials gives each renderer its own material instances, so the shader
                // swap leaves shared material assets untouched.
                for (int j = 0; j < highlightedMeshes[i].materials.Length; j++)
                {
                    if (on)
                    {
                        highlightedMeshes[i].materials[j].shader = highlightShader;
                        highlightedMeshes[i].materials[j].SetColor(tintColorPropertyId, effectColor);
                    }
                    else
                    {
                        // Turning off always sets URP Lit, whatever shader the material had
                        // before.
                        highlightedMeshes[i].materials[j].shader = standardShader;
                    }
                }
            }
        }

        /// <summary>
        /// Collects existing Outline components from the mesh objects; the array stays null when
        /// there are no meshes.
        /// </summary>
        void FindOutlineComponentsOnConnectedMeshes()
        {
            if (highlightedMeshes != null && highlightedMeshes.Length > 0)
            {
                List<Outline> foundOutlines = new List<Outline>();
                foreach (var renderer in highlightedMeshes)
                {
                    Outline outline = renderer.gameObject.GetComponent<Outline>();
                    if (outline != null)
                    {
                        foundOutlines.Add(outline);
                    }
                }
                outlineComponents = foundOutlines.ToArray();
            }
        }

        /// <summary>
        /// These setters only change stored fields; no materials are touched.
        /// </summary>
        public void SetTypeToOutline()
        {
            effectType = HighlightingEffectConfiguration.EffectType.Outline;
        }

        public void SetTypeToHighlight()
        {
            effectType = HighlightingEffectConfiguration.EffectType.Highlight;
        }

        public void SetTypeToNone()
        {
            effectType = HighlightingEffectConfiguration.EffectType.None;
        }

        public void SetFlashingTo(bool on)
        {
            isFlashing = on;
        }
    }

}
