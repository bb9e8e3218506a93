/*
 * Writes either a pullable's distance or the belt tool's ring high point, multiplied by factor, as
 * text with one decimal followed by the unit; 0.123 gives 12.3 cm. When both sources are set, the
 * tension value is written last, so it is what shows.
 */
using Pritatec;
using TMPro;
using UnityEngine;

public class WriteDistanceToText : MonoBehaviour
{
    public string unit = " cm";

    public float factor = 100;
    public TextMeshProUGUI textMesh;

    public KinematicPullable pullable;

    public BeltTensionMeasurementTool tension;

    private void Update()
    {
        if(pullable != null)
        {
            float currentValue = pullable.distance;
            currentValue *= factor;

            textMesh.text = currentValue.ToString("F1") + unit;
        }

        if(tension != null)
        {
            float currentValue = tension.smallRingHighPoint;
            currentValue *= factor;

            textMesh.text = currentValue.ToString("F1") + unit;
        }
    }
}
