using System.Collections.Generic;
using Pritatec;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Draws an outline around the meshes of this object and its children: while enabled, each
/// renderer gets an outline mask and an outline fill material on top of its own. The mode decides
/// which parts show it (visible, hidden behind other geometry, or both), and the colour can pulse
/// over a gradient.
/// </summary>
[DisallowMultipleComponent]
public class Outline : MonoBehaviour
{
    public enum Mode
    {
        OutlineAll,
        OutlineVisible,
        OutlineHidden,
        OutlineAndSilhouette,
        SilhouetteOnly
    }

    [SerializeField] private Mode outlineMode;
    [SerializeField] private Color outlineColor = Color.white;
    [SerializeField, Range(0f, 10f)] private float outlineWidth = 2f;
    [SerializeField] private bool isPulsating;
    [SerializeField] private float pulsRate = 1f;
    [SerializeField] private Gradient pulseColor = new Gradient();

    public Mode OutlineMode { get => outlineMode; set { outlineMode = value; UpdateMaterialProperties(); } }
    public Color OutlineColor { get => outlineColor; set { outlineColor = value; UpdateMaterialProperties(); } }
    public float OutlineWidth { get => outlineWidth; set { outlineWidth = value; UpdateMaterialProperties(); } }
    public bool IsPulsating { get => isPulsating; set => isPulsating = value; }
    public float PulsRate { get => pulsRate; set => pulsRate = value; }
    public Gradient PulseColor { get => pulseColor; set => pulseColor = value; }

    private Renderer[] renderers;
    private Material maskMaterial;
    private Material fillMaterial;

    private void Awake()
    {
        renderers = GetComponentsInChildren<Renderer>();
        maskMaterial = new Material(Shader.Find("Custom/Outline Mask")) { name = "OutlineMask (Instance)" };
        fillMaterial = new Material(Shader.Find("Custom/Outline Fill")) { name = "OutlineFill (Instance)" };
        UpdateMaterialProperties();
    }

    private void OnEnable()
    {
        foreach (var r in renderers)
        {
            var materials = new List<Material>(r.sharedMaterials);
            materials.Add(maskMaterial);
            materials.Add(fillMaterial);
            r.materials = materials.ToArray();
        }
    }

    private void OnDisable()
    {
        foreach (var r in renderers)
        {
            if (r == null) continue;
            var materials = new List<Material>(r.sharedMaterials);
            materials.Remove(maskMaterial);
            materials.Remove(fillMaterial);
            r.materials = materials.ToArray();
        }
    }

    private void Update()
    {
        if (isPulsating && pulseColor != null)
        {
            // One pulse runs through the gradient and back; PulsRate pulses per second.
            outlineColor = pulseColor.Evaluate(Mathf.PingPong(Time.time * pulsRate * 2f, 1f));
            UpdateMaterialProperties();
        }
    }

    /// <summary>
    /// Writes colour, width and the depth tests of the mode into the two materials.
    /// </summary>
    public void UpdateMaterialProperties()
    {
        if (fillMaterial == null) return;
        fillMaterial.SetColor("_OutlineColor", outlineColor);
        fillMaterial.SetFloat("_OutlineWidth", outlineMode == Mode.SilhouetteOnly ? 0f : outlineWidth);
        // LessEqual draws in front of other geometry, Greater behind it.
        bool silhouette = outlineMode == Mode.OutlineAndSilhouette || outlineMode == Mode.SilhouetteOnly;
        maskMaterial.SetFloat("_ZTest", silhouette ? (float)CompareFunction.LessEqual : (float)CompareFunction.Always);
        fillMaterial.SetFloat("_ZTest", outlineMode == Mode.OutlineVisible ? (float)CompareFunction.LessEqual
            : outlineMode == Mode.OutlineHidden || outlineMode == Mode.SilhouetteOnly ? (float)CompareFunction.Greater : (float)CompareFunction.Always);
    }

    /// <summary>
    /// Takes over the settings of a highlighting configuration and shows the outline.
    /// </summary>
    public void UpdatePropertiesAndActivateOutline(HighlightingEffectConfiguration.OutlineConfig cfg)
    {
        outlineMode = cfg.outlineMode;
        outlineWidth = cfg.outlineWidth;
        outlineColor = cfg.defaultColor;
        isPulsating = cfg.isPulsating;
        pulsRate = cfg.pulsRate;
        pulseColor = cfg.pulsColors;
        enabled = true;
        UpdateMaterialProperties();
    }
}
