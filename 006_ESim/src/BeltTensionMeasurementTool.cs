/*
 * Drives two pullables from a third. Each frame the upper part follows the pressed object, scaled
 * down. The small ring shows how far the upper part has dropped below the highest point it has
 * reached.
 */
using Pritatec;
using UnityEngine;

public class BeltTensionMeasurementTool : MonoBehaviour
{
    public Pritatec.KinematicPullable pressObject;
    public Pritatec.KinematicPullable upperPressable;
    public Pritatec.KinematicPullable smallORing;

    public float tension = 1;
    public float movementFactor = 5;

    private float lastDistance = 0;
    public float smallRingHighPoint = 0;
    
    private void OnEnable()
    {
        smallRingHighPoint = smallORing.distance;
    }
    
    private void Update()
    {
        // With movementFactor 5 and tension 1, a press distance of 0.1 gives 0.1 / 4 = 0.025.
        upperPressable.distance = pressObject.distance / (movementFactor - tension);

        // The high point can only rise while the press distance is growing.
        if(lastDistance < pressObject.distance)
        {
            smallRingHighPoint = Mathf.Max(smallRingHighPoint, upperPressable.distance);
        }

        smallORing.distance = smallRingHighPoint- upperPressable.distance;

        lastDistance = pressObject.distance;
    }
}
