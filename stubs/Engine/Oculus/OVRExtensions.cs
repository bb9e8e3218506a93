// Stand-in for the Oculus integration's OVRExtensions.FindChildRecursive (a descendant found by name).
using UnityEngine;

public static partial class OVRExtensions
{
    /// <summary>The first descendant named name, depth first (each child before its own descendants); null if none.</summary>
    public static Transform FindChildRecursive(this Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            var found = child.FindChildRecursive(name);
            if (found != null) return found;
        }
        return null;
    }
}
