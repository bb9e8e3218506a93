/*
 * Draws a polyline through a point array by adding a LineRenderer to its own GameObject the first
 * time Setup runs, using the serialized width and material. SetPositions only stores the array,
 * and nothing reaches the renderer until UpdateCable copies it, so callers call UpdateCable after
 * each SetPositions.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Common
{
public class DrawCable : MonoBehaviour
{
    [SerializeField]
    private Material cableMaterial;

    [SerializeField]
    private float cableWidth = 0.05f;
    public float CableWidth { get => cableWidth; }

    LineRenderer line;
    Vector3[] positions = new Vector3[] { };
    public LineRenderer Line => line;

    bool isSetup = false;
    
    public void SetPositions(Vector3[] positions)
    {
        this.positions = positions;
    }

    void Start()
    {
        Setup();
    }
    public void Setup()
    {
        // The flag stops a second LineRenderer being added when both Start and UpdateCable call
        // Setup.
        if (isSetup)
        {
            return;
        }

        if (positions == null)
        {
            positions = new Vector3[]{};
        }
        
        line = gameObject.AddComponent<LineRenderer>();

        if (line == null)
        {
            return;
        }

        line.startWidth = cableWidth;
        line.endWidth = cableWidth;
        line.material = cableMaterial;
        line.generateLightingData = true;

        line.GetComponent<Renderer>().enabled = true;

        isSetup = true;
    }

    public void UpdateCable()
    {
        Setup();

        if (!isSetup)
        {
            return;
        }

        // The count is set first so the renderer uses exactly the stored points.
        line.positionCount = positions.Length;
        line.SetPositions(positions);
    }
}
}
