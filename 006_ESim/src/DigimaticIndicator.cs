/*
 * Shows how far a rotatable has turned between its limits, scaled by factor, as text with two
 * decimals; with limits of 0 and 360, a turn of 90 degrees reads 25.00.
 */
using Pritatec;
using TMPro;
using UnityEngine;

public class DigimaticIndicator : MonoBehaviour
{
    public float factor = 100;
    public TextMeshPro textMesh;

    public Rotatable rotatable;

    private void Update()
    {
        if (rotatable != null)
        {
            float currentValue = (rotatable.TotalTurnedAngle -rotatable.LowerLimit) / (rotatable.UpperLimit - rotatable.LowerLimit) * factor;

            textMesh.text = currentValue.ToString("F2");
        }
    }
}
