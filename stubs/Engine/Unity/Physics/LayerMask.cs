// Stand-in for UnityEngine.LayerMask: a bit mask over the 32 layers, with the layer names the project's settings define.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        [SerializeField] int m_Mask;

        /// <summary>Unity's built-in layers and the project's own ones, by the names the scripts use.</summary>
        static readonly string[] names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "Interactable", "Interactable Handling", "Static World", "Screw", "Player", "Thumbnail", "360-Visible",
            "Custom Content 1", "Custom Content 2",
        };

        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return Array.IndexOf(names, layerName);
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames ?? new string[0])
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
