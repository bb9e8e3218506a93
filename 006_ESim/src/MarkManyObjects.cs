/*
 * Marks or unmarks a fixed, inspector-set group of highlight controllers together, calling each
 * one in array order.
 */
using UnityEngine;
using Pritatec;

public class MarkManyObjects : MonoBehaviour
{
    public HighlightController[] highlightControllers;

    public void MarkAll()
    {
        foreach (HighlightController highlightController in highlightControllers)
        {
            highlightController.MarkObject();
        }
    }

    public void UnmarkAll()
    {
        foreach (HighlightController highlightController in highlightControllers)
        {
            highlightController.UnmarkObject();
        }
    }
}
