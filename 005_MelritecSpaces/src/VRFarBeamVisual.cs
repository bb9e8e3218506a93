/*
 * Draws a curved beam from this object to a target point as a quadratic Bézier on a LineRenderer.
 * SetTarget supplies the end point. LateUpdate rebuilds the curve each frame and eases its control
 * point toward a spot biased along the forward direction. ResetSmoothing, which also runs on
 * enable, snaps the control point back to the origin.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Quadratic Bézier visual renderer for the VR Far Interaction beam.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class VRFarBeamVisual : MonoBehaviour
    {
        [SerializeField] private int curveResolution = 20;
        [SerializeField] private float beamLerpRate = 5f;
        [SerializeField] private float beamStartWidth = 0.005f;
        [SerializeField] private float beamTipAngularSize = 0.03f;

        private LineRenderer lineRenderer;
        private Vector3 intermediateMidpoint;
        private Vector3 currentTarget;
        private bool hasTarget;

        /// <summary>Sets the beam parameters and sizes the line renderer accordingly.</summary>
        public void Configure(int resolution, float lerpRate, float startWidth, float tipAngularSize)
        {
            curveResolution = resolution;
            beamLerpRate = lerpRate;
            beamStartWidth = startWidth;
            beamTipAngularSize = tipAngularSize;
            EnsureLineRenderer();
            lineRenderer.positionCount = curveResolution;
        }

        /// <summary>Sets the end point of the beam.</summary>
        public void SetTarget(Vector3 target)
        {
            currentTarget = target;
            hasTarget = true;
        }

        /// <summary>Resets the smoothed curve midpoint to the beam origin.</summary>
        public void ResetSmoothing()
        {
            intermediateMidpoint = transform.position;
        }

        private void Awake()
        {
            EnsureLineRenderer();
        }

        private void OnEnable()
        {
            ResetSmoothing();
        }

        private void EnsureLineRenderer()
        {
            if (lineRenderer == null)
            {
                lineRenderer = GetComponent<LineRenderer>();
            }
            lineRenderer.positionCount = curveResolution;
            lineRenderer.useWorldSpace = true;
        }

        private void LateUpdate()
        {
            if (!hasTarget || lineRenderer == null)
            {
                return;
            }

            Vector3 start = transform.position;
            Vector3 end = currentTarget;
            Vector3 beamDir = transform.forward;

            float beamLength = Vector3.Distance(start, end);

            Vector3 curveMidpoint = start + beamDir * (beamLength * 0.5f);
            // Moves 60% from the straight midpoint toward the forward point. Example: start at the
            // origin, forward +z, end (2,0,2) gives length 2.83, forward point (0,0,1.41) and
            // result (0.4,0,1.25).
            Vector3 desiredMidpoint = Vector3.Lerp(Vector3.Lerp(start, end, 0.5f), curveMidpoint, 0.6f);

            // Short beams ease faster. A rate of 5 gives 2.5 at length 10 and 25 at length 1,
            // capped at 250 below 0.1; Lerp clamps its factor, so large steps snap.
            float lerpSpeed = beamLerpRate * (5f / Mathf.Max(beamLength, 0.1f));
            intermediateMidpoint = Vector3.Lerp(intermediateMidpoint, desiredMidpoint, Time.deltaTime * lerpSpeed);

            for (int i = 0; i < curveResolution; i++)
            {
                // With 20 points, t steps by 1/19, so the first point is exactly start and the
                // last is exactly end.
                float t = i / (curveResolution - 1f);
                float u = 1f - t;
                Vector3 point = u * u * start + 2f * u * t * intermediateMidpoint + t * t * end;
                lineRenderer.SetPosition(i, point);
            }

            // Width grows with length but never falls below the start width. For example, 10 ×
            // 0.03 gives 0.3, while 0.1 × 0.03 = 0.003 is raised to 0.005.
            float tipWidth = Mathf.Max(beamLength * beamTipAngularSize, beamStartWidth);
            lineRenderer.startWidth = beamStartWidth;
            lineRenderer.endWidth = tipWidth;
        }
    }
}
