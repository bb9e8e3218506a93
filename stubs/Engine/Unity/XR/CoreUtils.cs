// Stand-in for the XR core utilities' GameObject extensions (Unity.XR.CoreUtils).
using UnityEngine;

namespace Unity.XR.CoreUtils
{
    public static class GameObjectExtensions
    {
        /// <summary>Puts the object and all its descendants (inactive ones too) on the layer.</summary>
        public static void SetLayerRecursively(this GameObject gameObject, int layer)
        {
            foreach (var t in gameObject.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }
    }
}
