/*
 * Turns this object to look at target and then applies targetOffsetRotation as an extra local
 * rotation, in Update, LateUpdate and OnDisable, and in the editor as well through
 * ExecuteInEditMode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class FaceObject : MonoBehaviour
{
    public GameObject target;
    public Vector3 targetOffsetRotation;

    public enum MovableAxis
    {
        FREE, X, Y, Z
    }

    public MovableAxis movableAxis;
    
    void Update()
    {
        UpdateRotation();
    }

    private void LateUpdate()
    {
        UpdateRotation();
    }

    private void OnDisable()
    {
        UpdateRotation();
    }

    private void UpdateRotation()
    {
        if(target != null)
        {
            // The rotation before LookAt is kept so the X, Y and Z modes can take one quaternion
            // component back from it, while FREE keeps the full new rotation.
            Quaternion oldRot = transform.rotation;

            transform.LookAt(target.transform);
            transform.Rotate(targetOffsetRotation);

            switch (movableAxis)
            {
                case MovableAxis.X:
                    transform.rotation = new Quaternion(oldRot.x, transform.rotation.y, transform.rotation.z, transform.rotation.w);
                    return;

                case MovableAxis.Y:
                    transform.rotation = new Quaternion(transform.rotation.x, oldRot.y, transform.rotation.z, transform.rotation.w);
                    return;

                case MovableAxis.Z:
                    transform.rotation = new Quaternion(transform.rotation.x, transform.rotation.y, oldRot.z, transform.rotation.w);
                    return;
            }
        }
    }
}
