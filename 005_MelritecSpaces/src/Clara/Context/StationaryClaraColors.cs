/*
 * Tints a stationary Clara avatar with its zone's colors. ApplyZoneColors sends the zone's
 * primary, secondary and accent colors to three helpers. Each helper puts a fresh copy of the
 * material on the renderer before setting a shader property, so other objects that share the
 * original material keep their look. Robot renderers get a base color plus emission; humanoid
 * renderers get base colors on material slots 0 and 1 plus emission. A null object, null zone or
 * null renderer is skipped.
 */
using UnityEngine;
using Melritec.Spaces.Clara.Networking;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Applies per-zone primary/secondary/accent colors to a stationary Clara
    /// avatar's renderer slots. Stateless.
    /// </summary>
    public static class StationaryClaraColors
    {
        public static void ApplyZoneColors(StationaryClaraNetworkObject netObj, StationaryClaraZone zone)
        {
            if (netObj == null || zone == null) return;

            // Robot: primary + secondary (emission)
            ApplyBaseColor(netObj.PrimaryColorRenderer, zone.PrimaryColor);
            ApplyEmissionColor(netObj.SecondaryColorRenderer1, zone.SecondaryColor);
            ApplyEmissionColor(netObj.SecondaryColorRenderer2, zone.SecondaryColor);

            // Humanoid: primary + accent (BaseColor on slot 0 and slot 1), secondary (emission)
            if (netObj.HumanoidPrimaryColorRenderers != null)
            {
                foreach (var r in netObj.HumanoidPrimaryColorRenderers)
                {
                    ApplyBaseColorAt(r, 0, zone.PrimaryColor);
                    ApplyBaseColorAt(r, 1, zone.AccentColor);
                }
            }
            ApplyEmissionColor(netObj.HumanoidSecondaryColorRenderer1, zone.SecondaryColor);
            ApplyEmissionColor(netObj.HumanoidSecondaryColorRenderer2, zone.SecondaryColor);
        }

        private static void ApplyBaseColor(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            renderer.material = new Material(renderer.sharedMaterial);
            renderer.material.SetColor("_BaseColor", color);
        }

        private static void ApplyBaseColorAt(Renderer renderer, int materialIndex, Color color)
        {
            if (renderer == null) return;
            Material[] mats = renderer.sharedMaterials;
            // An out-of-range slot is ignored, so a humanoid renderer with only one material gets
            // the primary color and no accent.
            if (materialIndex < 0 || materialIndex >= mats.Length) return;
            mats[materialIndex] = new Material(mats[materialIndex]);
            mats[materialIndex].SetColor("_BaseColor", color);
            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back to take effect.
            renderer.sharedMaterials = mats;
        }

        private static void ApplyEmissionColor(Renderer renderer, Color color)
        {
            if (renderer == null) return;
            renderer.material = new Material(renderer.sharedMaterial);
            // The emission color only shows in the material once the _EMISSION keyword is enabled.
            renderer.material.EnableKeyword("_EMISSION");
            renderer.material.SetColor("_EmissionColor", color);
        }
    }
}
