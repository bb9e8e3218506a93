/*
 * Computes a cable shape as a cubic Bezier curve between two anchor objects, sampled into a point
 * array. UpdateCurve skips work unless an anchor moved by at least movementThreshold. It then
 * picks a segment count from the anchor distance and bends the curve out along each anchor's up
 * axis by a distance-scaled amount. When UpdateSelf is set, it passes the sampled points to
 * DrawCable. Setup must allocate the arrays first; Awake calls it.
 */
using UnityEngine;

namespace Spaces.Common
{
    public class CurveCalculation : MonoBehaviour
    {
        [Tooltip("Maximum number of segments. More = smoother line but more performance cost.")] [SerializeField]
        int maxSegments = 50;

        [Tooltip("Minimum number of segments. If to high the cable becomes invisible at short distances. Less = less smooth line but less performance cost.")]
        [SerializeField] int minSegments = 5;
        
        [Tooltip("The minimum distance at which the maximum number of segments is used.")]
        [SerializeField] float maxSegmentsLength = 1;

        [Tooltip("Defines how strong the curve bends outwards from the anchor.")] [SerializeField]
        float baseBendiness = 0.3f;

        [SerializeField] float maxBendiness = 1;
        
        [Tooltip("Object defining the start position")]
        [SerializeField] GameObject anchor0;
        [Tooltip("Object defining the end position")]
        [SerializeField] GameObject anchor1;
        
        [Tooltip("The curve that defines the number of segments based on the distance between the anchors.")]
        [SerializeField] AnimationCurve segmentsCurve;

        /// <summary>
        /// Movement of an anchor below this distance counts as no movement.
        /// </summary>
        public float movementThreshold = 0.0001f;
        float bendiness = 0;
        private DrawCable drawCable;
        bool updateSelf = true;
        bool isSetup = false;

        Vector3 lastAnchor0Pos = Vector3.zero;
        Vector3 lastAnchor1Pos = Vector3.zero;

        int segments = 0;
        
        public GameObject Anchor0 => anchor0;
        public GameObject Anchor1 => anchor1;
        /// <summary>
        /// Sampled curve points, segments + 1 of them after UpdateCurve, replaced by a new array on
        /// each update.
        /// </summary>
        public Vector3[] positions { get; private set;}
        public Vector3[] anchors { get; private set;}
        public bool UpdateSelf { get => updateSelf; set => updateSelf = value; }

        private void Awake()
        {
            Setup();
        }

        /// <summary>
        /// Setup needs to be called before UpdateCurve when the component is disabled
        /// If this is not done, the curve will not be updated
        /// </summary>
        public void Setup()
        {
            // Repeated calls do nothing, so both Awake and Cable.Setup can call it.
            if (isSetup) return;
            
            positions = new Vector3[maxSegments + 1];
            anchors = new Vector3[4];

            if (UpdateSelf)
                drawCable = gameObject.GetComponent<DrawCable>();
            
            isSetup = true;
        }

        public void UpdateCurve()
        {
            Vector3 currentAnchor0Pos = anchor0.transform.position;
            Vector3 currentAnchor1Pos = anchor1.transform.position;
            
            // Check if the anchors have moved
            if (Vector3.Distance(currentAnchor0Pos, lastAnchor0Pos) < movementThreshold && Vector3.Distance(currentAnchor1Pos, lastAnchor1Pos) < movementThreshold)
            {
                // Skips only if both anchors are still; if either moved, both last positions are
                // refreshed.
                return;
            }
            
            // Update last anchor positions
            lastAnchor0Pos = currentAnchor0Pos;
            lastAnchor1Pos = currentAnchor1Pos;
            
            var anchorDistance = Vector3.Distance(anchor0.transform.position, anchor1.transform.position);

            // Mathf.Lerp clamps its factor to 0..1 and the cast truncates. Without a curve, with 5
            // and 50 segments, distance 0.5 and maxSegmentsLength 1 give 27.5, so 27 segments and
            // 28 points. Any distance of 1 or more gives 50.
            if (segmentsCurve != null && segmentsCurve.length > 0)
                segments = (int)Mathf.Lerp(minSegments, maxSegments, segmentsCurve.Evaluate(anchorDistance / maxSegmentsLength));
            else
                segments = (int)Mathf.Lerp(minSegments, maxSegments, anchorDistance / maxSegmentsLength);
            
            if (positions.Length != segments + 1)
            {
                positions = new Vector3[segments + 1];
            }
            
            UpdateBendiness();
            UpdateAnchors();

            // UpdateBendiness must run before UpdateAnchors, because the handles use the fresh
            // bendiness.
            positions = QuantiseBezierCurve(segments, anchors);
            
            if (UpdateSelf)
                drawCable.SetPositions(positions);
        }

        /// <summary>
        /// Evaluates u^3 P0 + 3u^2 t P1 + 3u t^2 P2 + t^3 P3 with u = 1 - t, at evenly spaced t
        /// from 0 to 1. The first and last points therefore equal the two anchors.
        /// </summary>
        private Vector3[] QuantiseBezierCurve(int segments, Vector3[] curveAnchors)
        {
            Vector3[] points = new Vector3[segments + 1];
            for (int i = 0; i < points.Length; i++)
            {
                var t = i / (float) (points.Length - 1);
                var u = 1 - t;
                points[i] = u * u * u * curveAnchors[0] + 3 * u * u * t * curveAnchors[1] +
                            3 * u * t * t * curveAnchors[2] + t * t * t * curveAnchors[3];
            }
            return points;
        }

        private void UpdateBendiness()
        {
            // Example: baseBendiness 0.3 and distance 2 give 0.6; distance 5 gives 1.5, which is
            // capped to maxBendiness 1.
            bendiness = baseBendiness * Vector3.Distance(anchor0.transform.position, anchor1.transform.position);
            bendiness = bendiness > maxBendiness ? maxBendiness : bendiness;
        }

        private void UpdateAnchors()
        {
            anchors[0] = anchor0.transform.position;
            // The handles sit along each anchor's up axis, so the cable leaves and enters each
            // anchor in that direction.
            anchors[1] = anchors[0] + anchor0.transform.up * bendiness;
            anchors[3] = anchor1.transform.position;
            anchors[2] = anchors[3] + anchor1.transform.up * bendiness;
        }

        /// <summary>
        /// Only swaps the anchor objects. The curve follows on the next UpdateCurve in which an
        /// anchor has moved past movementThreshold from the last recorded positions.
        /// </summary>
        public void SetAnchors(Transform anchor0, Transform anchor1)
        {
            this.anchor0 = anchor0.gameObject;
            this.anchor1 = anchor1.gameObject;
        }

        /// <summary>
        /// Approximates arc length by summing straight chords between segments + 1 evenly spaced
        /// points. More segments bring it closer to the true length; zero segments give 0.
        /// </summary>
        public static float CalculateCurveLength(Vector3[] curveAnchors, int segments)
            {
                float length = 0;
                Vector3 previousPoint = curveAnchors[0];

                for (int i = 1; i <= segments; i++)
                {
                    Vector3 currentPoint = CalculateBezierPoint(i / (float)segments, curveAnchors);
                    length += Vector3.Distance(currentPoint, previousPoint);
                    previousPoint = currentPoint;
                }

                return length;
            }

        private static Vector3 CalculateBezierPoint(float t, Vector3[] curveAnchors)
        {
            var u = 1 - t;
            return u * u * u * curveAnchors[0] + 3 * u * u * t * curveAnchors[1] +
                   3 * u * t * t * curveAnchors[2] + t * t * t * curveAnchors[3];
        }
    }
}
