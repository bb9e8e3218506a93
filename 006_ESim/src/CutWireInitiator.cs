using System.Collections.Generic;
using UnityEngine;

public class CutWireInitiator : MonoBehaviour
{
    public List<GameObject> lineGOs = new List<GameObject>();

    [SerializeField]
    private float effectiveCutRadius = 0.01f; // Radius for effective cut
    
    public void CheckForAWireToCut()
    {
        LineRenderer targetLineRenderer = null;
        Vector3 intersectionPoint = Vector3.zero;

        // Starts at the cut radius, so only segments within that distance are candidates and the
        // nearest one wins.
        float closestDistance = effectiveCutRadius;

        foreach (var lineGO in lineGOs)
        {
            var lineRenderer = lineGO.GetComponent<LineRenderer>();
            Vector3[] positions = new Vector3[lineRenderer.positionCount];
            lineRenderer.GetPositions(positions);

            // Segment i runs from point i to point i+1, so n points give n-1 segments.
            for (int i = 0; i < lineRenderer.positionCount - 1; i++)
            {
                Vector3 tmpIntersect = Vector3.zero;
                if (IsClosestPointOnLine(positions[i], positions[i + 1], transform.position, ref tmpIntersect))
                {
                    // check if the distance is smaller than the current closest distance
                    if (Vector3.Distance(tmpIntersect, transform.position) <= closestDistance)
                    {
                        closestDistance = Vector3.Distance(tmpIntersect, transform.position);
                        intersectionPoint = tmpIntersect;
                        
                        targetLineRenderer = lineRenderer;
                    }
                }
            }
        }

        if (targetLineRenderer != null)
        {
            var dispenseController = targetLineRenderer.GetComponentInParent<WireDispenseController>();
            // The cut point is given in the line's position space, which is world space only if
            // the line uses world coordinates.
            dispenseController?.CutWire(intersectionPoint);
        }
    }

    private void OnDrawGizmos()
    {
    }

    /// <summary>
    /// Returns whether the given point 'cutPoint' is closest to the line and for faster calculation also returns the intersection point 
    /// </summary>
    bool IsClosestPointOnLine(Vector3 l0, Vector3 l1, Vector3 cutPoint, ref Vector3 intersectionPoint)
    {
        Vector3 line = l1 - l0;

        Vector3 L1 = line;
        Vector3 L2 = cutPoint - l0;

        // Dot Product = |a| * |b| * cos(c)
        // Note: |a| means the length of a
        float dotProduct = L2.magnitude;

        float projectionDistance = Mathf.Cos(Vector3.Angle(L1, L2) * Mathf.Deg2Rad) * dotProduct;

        // Intersection point is "projectionDistance" in line direction from start 
        intersectionPoint = (L1.normalized * projectionDistance) + l0;
        
        // Check if projectionDistance is a positive value which is in the range of 0 and the line length
        if (projectionDistance >= 0 && projectionDistance <= L1.magnitude)
        {
            Debug.Log($"Intersection distance: {projectionDistance}\nLine segment magnitude: {L1.magnitude}");
            return true;
        }

        return false;

    }
}
