/*
 * Traces a teleport beam as a drooping arc from a controller and finds the first TeleportSpot it
 * enters, then raycasts along the arc to cut it short at obstacles. FindTeleportSpot samples and
 * trims the arc, passes it to DetectHit, and then bends the remaining points so the last one lands
 * on the spot. The arc and its length live in static fields that every call reuses, and Draw reads
 * them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Pritatec
{
  public static class SpotTeleportHelper
{
    /// <summary>
    /// Buffer of 500 samples, overwritten by each FindTeleportSpot call, which caps the arc at 500
    /// steps.
    /// </summary>
    [Tooltip("Array of points that make up the curve")]
    static Vector3[] curvePoints;
    [Tooltip("Array of visible points that make up the curve")]
    static Vector3[] visibleCurve;
    [Tooltip("Array of value changes through gravity")]
    static Vector3[] valueChangeThroughGravity;
    [Tooltip("Length of the curve")]
    static float curveLength = 0;
    [Tooltip("Step size for plotting the curve")]
    const float plottingStepSize = 0.01f;
    [Tooltip("Down acceleration factor used for plotting the curve")]
    const float downAccelerationFactor = 0.00049099996f;
    [Tooltip("Minimum length of the raycast")]
    static float MinRaycastLength = 0.1f;

    static SpotTeleportHelper()
    {
        // Offset i drops by the fixed factor times i squared, giving a quadratic fall that is
        // precomputed once for all steps.
        valueChangeThroughGravity = new Vector3[500];
        for (int i = 0; i < valueChangeThroughGravity.Length; i++)
        {
            valueChangeThroughGravity[i] = downAccelerationFactor * i * i * Vector3.down;
        }
        curvePoints = new Vector3[valueChangeThroughGravity.Length];
    }

    /// <summary>
    /// Contains relevant results after teleporter beam raycast.
    /// </summary>
    public class SpotTeleportResult
    {
        [Tooltip("The destination teleport spot")]
        public TeleportSpot Destination;

        [Tooltip("Indicates if the object has hit an obstacle")]
        public bool HittedObject;
        [Tooltip("Array of points representing the visible curve of the teleport path")]
        public Vector3[] VisibleCurve;

        /// <summary>
        /// Draws the visible curve using the provided line renderer and materials.
        /// </summary>
        /// <param name="lineRenderer">Line renderer</param>
        /// <param name="MaterialOnGood">Material used when destination is valid</param>
        /// <param name="MaterialOnBad">Material used when destination is invalid</param>
        /// <param name="matScale">Material scale</param>
        /// <param name="texMovementSpeed">Vector2 representing the texture moving speed</param>
        /// <param name="playArea">Play area transform</param>
        public void Draw(LineRenderer lineRenderer, Material MaterialOnGood, Material MaterialOnBad, float matScale, Vector2 texMovementSpeed, Transform playArea)
        {
            // Reads the static visibleCurve, which holds the curve from the latest
            // FindTeleportSpot call.
            lineRenderer.positionCount = visibleCurve.Length;

            lineRenderer.SetPositions(visibleCurve);

            // Comparing texture names means the material is swapped only when the good/bad state
            // changes.
            if (lineRenderer.material.mainTexture.name != (Destination != null ? MaterialOnGood.mainTexture.name : MaterialOnBad.mainTexture.name))
            {
                    lineRenderer.material = Destination != null ? MaterialOnGood : MaterialOnBad;
            }

            lineRenderer.material.mainTextureScale = new Vector2(curveLength * matScale / playArea.localScale.magnitude, 1);

            // The offset accumulates on every call, so drawing each frame scrolls the texture
            // along the beam.
            lineRenderer.material.mainTextureOffset = new Vector2(lineRenderer.material.mainTextureOffset.x + texMovementSpeed.x, lineRenderer.material.mainTextureOffset.y + texMovementSpeed.y);
        }
    }

    /// <summary>
    /// Finds a teleport spot based on the provided VR controller and returns the result.
    /// </summary>
    /// <param name="pritatec_controller">Pritatec VR controller</param>
    /// <param name="rayCastLayerMask">Layer mask for raycasting</param>
    /// <returns>Returns a SpotTeleportResult object if a teleport spot is found, otherwise returns null</returns>
    public static SpotTeleportResult FindTeleportSpot(SYLERIX_Controller pritatec_controller, LayerMask rayCastLayerMask)
    {
        SpotTeleportResult returner = null;
        Vector3 velocity = pritatec_controller.transform.forward * 10;
        Vector3 init = pritatec_controller.transform.position;

        curveLength = 0;

        TeleportSpot destinationTeleportSpot = null;

        Vector3 hit = new Vector3();

        int endPoint = 0;
        bool hitsSomething = false;

        for (int i = 0; i < curvePoints.Length; i++)
        {
            // The iteration after a spot is found exits before writing, so endPoint is the first
            // sample inside any spot.
            if (destinationTeleportSpot != null) break;

            // Sample i is origin + velocity·(i·0.01) + drop[i]; for example, step 100 lies 10
            // units along forward, lowered by drop[100].
            curvePoints[i] = pritatec_controller.transform.position + velocity * (i * plottingStepSize) + valueChangeThroughGravity[i];

            curveLength = curveLength + Vector3.Distance(init, curvePoints[i]);
            init = curvePoints[i];

            // TeleportSpot keeps this list sorted by descending height, so where spots overlap the
            // highest one wins.
            foreach (TeleportSpot item in TeleportSpot.TeleportSpots)
            {
                if (item.IsInside(curvePoints[i]))
                {
                    destinationTeleportSpot = item;
                    endPoint = i;

                    hit = curvePoints[i];
                    break;
                }
            }
        }

        visibleCurve = curvePoints;
        // Resize keeps samples 0 to endPoint; without a spot, DetectHit receives the whole buffer.
        if (destinationTeleportSpot != null) System.Array.Resize(ref visibleCurve, endPoint + 1);

        hitsSomething = DetectHit(pritatec_controller, ref visibleCurve, ref destinationTeleportSpot, rayCastLayerMask);

        if (destinationTeleportSpot != null)
        {
            List<Vector3> temp = new List<Vector3>();
            // Adds an offset growing with i² so that the arc's end bends onto the spot's position.
            // Because length² equals endPoint²·f, the offset at i = endPoint is exactly Position −
            // hit. For example, endPoint 50 gives length 0.5 and 2500·0.0001/0.5/0.5 = 1.
            float f = 0.000100f;
            float length = (Mathf.Max(endPoint, 1) * plottingStepSize);
            Vector3 newSpeed = (destinationTeleportSpot.Position - hit) / length;
            for (int i = 0; i < endPoint + 1; i++)
            {
                // DetectHit may have shortened the curve, so indices past its end are skipped.
                if(i <= visibleCurve.Length - 1)
                temp.Add(visibleCurve[i] + newSpeed * i * i * f / length);
            }

            visibleCurve = temp.ToArray();
        }

        // A null result means the arc met neither a spot nor an obstacle.
        if (destinationTeleportSpot != null || hitsSomething)
        {
            returner = new SpotTeleportResult();
            returner.Destination = destinationTeleportSpot;
            returner.HittedObject = hitsSomething;
            returner.VisibleCurve = visibleCurve;
        }

        return returner;
    }

    /// <summary>
    /// Detects if there is a hit in the raycast path of a visible curve.
    /// </summary>
    /// <param name="pritatec_controller">The VR controller</param>
    /// <param name="visibleCurve">The visible curve path points</param>
    /// <param name="destinationTeleportSpot">The destination TeleportSpot</param>
    /// <param name="rayCastLayerMask">The layer mask for raycasting</param>
    /// <returns>Returns true if a hit is detected, otherwise false</returns>
    static bool DetectHit(SYLERIX_Controller pritatec_controller, ref Vector3[] visibleCurve, ref TeleportSpot destinationTeleportSpot, LayerMask rayCastLayerMask)
    {
        bool hitSomething = false;
        Vector3 init = pritatec_controller.transform.position;
        List<Vector3> temp = new List<Vector3>();

        Vector3 lastCastPoint = init;

        curveLength = 0;

        for (int i = 0; i < visibleCurve.Length; i++)
        {
            curveLength = curveLength + Vector3.Distance(init, visibleCurve[i]);
            init = visibleCurve[i];
            temp.Add(visibleCurve[i]);

            float castDistance = Vector3.Distance(lastCastPoint, visibleCurve[i]);

            // Rays span from the last cast point to the current sample and are cast only once that
            // span reaches MinRaycastLength, or at the final sample, so short steps merge into one
            // ray.
            if (castDistance >= MinRaycastLength || (i == visibleCurve.Length - 1))
            {
                RaycastHit hit;
                if (Physics.Raycast(lastCastPoint, visibleCurve[i] - lastCastPoint, out hit, castDistance, rayCastLayerMask))
                {
                    // A hit above the spot's height, beyond a 0.0001 tolerance, clears the
                    // destination. Lower hits keep the spot, but the curve still ends here.
                    if (destinationTeleportSpot != null && hit.point.y > destinationTeleportSpot.Position.y + 0.0001f)
                    {
                        destinationTeleportSpot = null;
                    }
                    hitSomething = true;
                    break;
                }

                lastCastPoint = visibleCurve[i];
            }
        }

        // The curve and curveLength both stop at the sample whose segment was hit.
        visibleCurve = temp.ToArray();

        return hitSomething;
    }
}


}
