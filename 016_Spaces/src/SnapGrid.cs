/*
 * Snaps points and rotations to a grid. Positions are rounded per enabled axis in this object's
 * local space. Rotations are reduced to a yaw rounded to rotationStepAngle.
 */
using UnityEngine;

public class SnapGrid : MonoBehaviour
{
    public bool snapX;
    public bool snapY;
    public bool snapZ;
    public float gridSizeX;
    public float gridSizeY;
    public float gridSizeZ;

    public bool snapRotation;
    public float rotationStepAngle = 90f;

    public Vector3 GetPositionOnGrid(Vector3 worldPosition)
    {
        Vector3 transformed = transform.InverseTransformPoint(worldPosition);

        if (snapX)
        {
            // Example: local x 0.37 with gridSizeX 0.25 gives 1.48, which rounds to 1, so x
            // becomes 0.25. Sizes are in local units, so the grid's scale stretches them.
            transformed.x = Mathf.RoundToInt(transformed.x / gridSizeX) * gridSizeX;
        }

        if (snapY)
        {
            transformed.y = Mathf.RoundToInt(transformed.y / gridSizeY) * gridSizeY;
        }

        if (snapZ)
        {
            transformed.z = Mathf.RoundToInt(transformed.z / gridSizeZ) * gridSizeZ;
        }

        return transform.TransformPoint(transformed);
    }

    public Quaternion GetRotationOnGrid(Quaternion worldRotation)
    {
        if (snapRotation)
        {
            Vector3 eulerAngles = worldRotation.eulerAngles;
            // Pitch and roll are dropped and yaw is taken from world euler angles. Example: a yaw
            // of 100 with a step of 90 rounds to 90.
            eulerAngles.x = eulerAngles.z = 0;
            eulerAngles.y = Mathf.Round(eulerAngles.y / rotationStepAngle) * rotationStepAngle;
            return Quaternion.Euler(eulerAngles.x, eulerAngles.y, eulerAngles.z);
        }

        return worldRotation;
    }
}
