/*
 * Each frame, turns this object about rotationAxis by the change in the rotatable's total turned
 * angle since the last frame, scaled by rotationFactor.
 */
using Pritatec;
using UnityEngine;

public class AutoScrewOnRotate : MonoBehaviour
{
    public Rotatable rotatable;
    public Vector3 rotationAxis;
    public float rotationFactor = 1;
    
    private float lastAngle;


    private void Start()
    {
        lastAngle = rotatable.TotalTurnedAngle;
    }

    private void Update()
    {
        // E.g. a turned angle going from 30 to 45 with factor 2 rotates this object 30 degrees.
        var rotationSinceLastCall = rotatable.TotalTurnedAngle - lastAngle;
        lastAngle = rotatable.TotalTurnedAngle;

        float rotationValue = rotationSinceLastCall * rotationFactor;
        transform.Rotate(rotationAxis, rotationValue);
    }
}
