/*
 * Shows the pullable's current travel as millimetres on a text label, scaled so the pullable's
 * full travel reads as maxDistance.
 */
using UnityEngine;
using TMPro;
using Pritatec;

public class KettendurchhangDisplay : MonoBehaviour
{
    [SerializeField] private KinematicPullable pullable;
    [SerializeField] private TextMeshProUGUI textMesh;

    public float maxDistance = 12f;

    private float scaleFactor = 1f;

    private void Awake()
    {
        // Example: maxDistance 12 and pullable.maxDistance 0.06 give a factor of 200, so a
        // distance of 0.03 shows "6.0 mm".
        scaleFactor = maxDistance / pullable.maxDistance;
    }
    
    private void OnEnable()
    {
        scaleFactor = maxDistance / pullable.maxDistance;
    }

    void Update()
    {
        if (pullable != null)
        {
            float scaledDistance = pullable.distance;
            scaledDistance *= scaleFactor;
            textMesh.text = scaledDistance.ToString("F1") + " mm";
        }
    }
}
