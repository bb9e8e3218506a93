/*
 * Records the local position, rotation and scale of every descendant at Start and restores them on
 * request. Both passes walk the hierarchy recursively. The reset skips a Snappable that sits in a
 * snap field but still descends into its children.
 */
using System.Collections.Generic;
using UnityEngine;
using Pritatec;

public class ChildTransformResetter : MonoBehaviour
{
    private struct TransformData
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;

        public TransformData(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }
    }

    /// <summary>
    /// Keyed by Transform and filled only in Start, so objects added later have no entry and
    /// ResetTransform leaves them alone.
    /// </summary>
    private Dictionary<Transform, TransformData> originalTransforms = 
        new Dictionary<Transform, TransformData>();

    void Start()
    {
        StoreOriginalTransforms(transform);
    }

    private void StoreOriginalTransforms(Transform parentTransform)
    {
        for (int i = 0; i < parentTransform.childCount; i++)
        {
            Transform childTransform = parentTransform.GetChild(i);
            originalTransforms[childTransform] = new TransformData(
                childTransform.localPosition,
                childTransform.localRotation,
                childTransform.localScale
            );
            if (childTransform.childCount > 0)
            {
                StoreOriginalTransforms(childTransform);
            }
        }
    }

    /// <summary>
    /// Passing this component's transform resets the whole recorded hierarchy; passing a deeper
    /// node resets only its subtree.
    /// </summary>
    public void ResetChildTransforms(Transform parentTransform)
    {   
        for (int i = 0; i < parentTransform.childCount; i++)
        {
            Transform childTransform = parentTransform.GetChild(i);
            Snappable candidate = childTransform.GetComponent<Snappable>();
            if (candidate != null)
            {

                // A snapped part keeps its current place; only unsnapped ones return to their
                // recorded pose.
                if (candidate.CurrentSnapField == null)
                {
                    ResetTransform(childTransform);
                }
            }
            else
            {
                ResetTransform(childTransform);
            }
            if (childTransform.childCount > 0)
            {
                ResetChildTransforms(childTransform);
            }
        }
    }

    private void ResetTransform(Transform targetTransform)
    {
        if (originalTransforms.TryGetValue(targetTransform, out TransformData transformData))
        {
            targetTransform.localPosition = transformData.Position;
            targetTransform.localRotation = transformData.Rotation;
            targetTransform.localScale = transformData.Scale;
        }
    }
}
