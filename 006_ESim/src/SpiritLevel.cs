/*
 * Places the bubble between two limit points according to how upright the axis between them is.
 * The dot product with world up, from -1 to 1, is mapped to 0 to 1, so a level axis gives 0.5
 * before the curve reshapes it.
 */
using UnityEngine;

public class SpiritLevel : MonoBehaviour
{
    public Transform bubble;

    public Transform lowerLimit;
    public Transform upperLimit;

    public AnimationCurve curve;
    
    void Update()
    {
        float ratio = (Vector3.Dot((upperLimit.position - lowerLimit.position).normalized, Vector3.up) +1)/2;

        ratio = curve.Evaluate(ratio);

        var position = Vector3.Lerp(lowerLimit.position, upperLimit.position, ratio);
        
        bubble.position = position;
    }
}
