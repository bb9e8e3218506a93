/*
 * Makes this object's Rigidbody kinematic and moves it to follow targetRB, keeping the offset it
 * had when setup ran. Update retries Setup each frame until targetRB is set, then moves the body.
 * OnDisable undoes the kinematic and trigger changes and clears isSetup, so the next enable
 * captures the offset again.
 */
using UnityEngine;

public class KinematicJoint : MonoBehaviour
{
    public Rigidbody targetRB;
    Rigidbody ownRB;
    bool isSetup;

    Vector3 localPos = Vector3.zero;
    Quaternion rotationOffset = Quaternion.identity;

    public KinematicJoint(Rigidbody rbToStickTo)
    {
        targetRB = rbToStickTo;
        Setup();
    }

    private void OnEnable()
    {
        Setup();
    }

    private void OnDisable()
    {
        if (ownRB == null) return;
        isSetup = false;
        ownRB.isKinematic = false;
        foreach (Collider cl in ownRB.GetComponentsInChildren<Collider>())
            cl.isTrigger = false;

    }

    private void Update()
    {
        Setup();
        if (!isSetup) return;
        MoveThisJoint();

    }

    private void Setup()
    {
        if (targetRB == null || isSetup) return;

        ownRB = GetComponent<Rigidbody>();
        ownRB.interpolation = RigidbodyInterpolation.Interpolate;
        ownRB.isKinematic = true;
        foreach (Collider cl in ownRB.GetComponentsInChildren<Collider>())
            cl.isTrigger = true;

        // The offset is stored in the target's local space, so MoveThisJoint reproduces it after
        // the target moves or turns.
        localPos = targetRB.transform.InverseTransformPoint(transform.position);
        rotationOffset = Quaternion.Inverse(targetRB.transform.rotation) * transform.rotation;
        isSetup = true;
    }

    private void MoveThisJoint()
    {
        ownRB.MovePosition(targetRB.transform.TransformPoint(localPos));
        ownRB.MoveRotation(targetRB.transform.rotation * rotationOffset);
    }
}
