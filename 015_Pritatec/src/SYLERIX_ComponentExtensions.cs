using UnityEngine;

namespace Pritatec
{
  public static class SYLERIX_ComponentExtensions
{
    /// <summary>
    /// Adds a component to a GameObject if it doesn't already have one.
    /// </summary>
    /// <typeparam name="T">Type of component.</typeparam>
    /// <param name="go">Target GameObject.</param>
    /// <returns>Added or existing component.</returns>
    public static T AddComponentIfMissing<T>(this GameObject go) where T : Component
    {
        // An existing component is returned first, so a second one is never added. If there are
        // several, TryGetComponent decides which one is returned.
        if (go.TryGetComponent(out T comp)) return comp;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Adds a component to a Component's GameObject if it doesn't already have one.
    /// </summary>
    /// <typeparam name="T">Type of component.</typeparam>
    /// <param name="c">Component.</param>
    /// <returns>Added or existing component.</returns>
    public static T AddComponentIfMissing<T>(this Component c) where T : Component
    {
        // Same rules, applied to the component's GameObject.
        return AddComponentIfMissing<T>(c.gameObject);
    }

    /// <summary>
    /// Resets the local transform.
    /// </summary>
    /// <param name="t">Target transform.</param>
    public static void ResetTransform(this Transform t)
    {
        // Sets local values, so the world pose still follows the parent.
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
    }
}

}
