/*
 * Draws a beam from this object to a target as a quadratic Bezier whose control point eases toward
 * the midpoint each frame, so the beam bends and trails when either end moves. SetColor snaps the
 * control point to the midpoint and fades the emission to the hover or grab colour over half a
 * second. Setup runs from Start or SetColor, whichever comes first.
 */
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(LineRenderer))]
    public class InteractionBeam : MonoBehaviour
    {
        public Transform target;
        private LineRenderer lineRenderer;
        /// <summary>
        /// Starts at the world origin, so until SetColor snaps it, the first frames bend from there
        /// toward the midpoint.
        /// </summary>
        private Vector3 intermediateTargetPosition;
        private int curveResolution = 20;
        public float lerpRate = 5;

        public Color hoverColor;
        public Color grabColor;

        [SerializeField]
        private ParticleSystem handParticles;
        
        public Color particleHoverColor;
        public Color particleGrabColor;

        private ParticleSystem.ColorOverLifetimeModule particlesColorModule;

        void Start()
        {
            if (lineRenderer == null)
            {
                Setup();
            }
        }

        private void Setup()
        {
            if (handParticles != null)
            {
                particlesColorModule = handParticles.colorOverLifetime;
            }
            lineRenderer = GetComponent<LineRenderer>();
            lineRenderer.positionCount = curveResolution;
        }

        void Update()
        {
            if (target != null)
            {
                Vector3 startPoint = transform.position;
                Vector3 endPoint = target.position;
                Vector3 intermediatePoint = Vector3.Lerp(startPoint, endPoint, 0.5f);
                // Moves Time.deltaTime × lerpRate of the way each frame, about 1/12 per frame at
                // lerpRate 5 and 60 frames per second.
                intermediateTargetPosition = Vector3.Lerp(intermediateTargetPosition, intermediatePoint, Time.deltaTime * lerpRate);
                transform.rotation = Quaternion.LookRotation(Vector3.Normalize(startPoint - intermediateTargetPosition), Vector3.up);
                DrawBezierCurve(startPoint, intermediateTargetPosition, endPoint);
            }
        }

        void DrawBezierCurve(Vector3 start, Vector3 control, Vector3 end)
        {
            for (int i = 0; i < curveResolution; i++)
            {
                // Dividing by resolution − 1 makes the last point land exactly at t = 1, so with
                // 20 points t runs from 0 to 1 in steps of 1/19.
                float t = i / (curveResolution - 1.0f);
                Vector3 point = CalculateBezierPoint(t, start, control, end);
                lineRenderer.SetPosition(i, point);
            }
        }

        Vector3 CalculateBezierPoint(float t, Vector3 start, Vector3 control, Vector3 end)
        {
            // At t = 0.5 this weights start, control and end by 0.25, 0.5 and 0.25.
            return (1 - t) * (1 - t) * start + 2 * (1 - t) * t * control + t * t * end;
        }

        public void SetColor(bool isGrabbed)
        {
            if (lineRenderer == null)
            {
                Setup();
            }
            if (target != null)
            {
                intermediateTargetPosition = Vector3.Lerp(transform.position, target.position, 0.5f);
            }
            var targetColor = isGrabbed ? grabColor : hoverColor;
            // A coroutine cannot start on an inactive object, so the fade is skipped then and the
            // colour stays unchanged.
            if(gameObject.activeInHierarchy)
            {
                StartCoroutine(LerpEmissionColor(targetColor, 0.5f));
            }
        }


        private IEnumerator LerpEmissionColor(Color targetColor, float duration)
        {
            Color startColor = lineRenderer.material.GetColor("_EmissionColor");
            float time = 0;

            while (time < duration)
            {
                float t = time / duration;
                Color newColor = Color.Lerp(startColor, targetColor, t);
                lineRenderer.material.SetColor("_EmissionColor", newColor);
                time += Time.deltaTime;
                yield return null;
            }
            // Sets the exact target colour, since the last interpolated step stops short of t = 1.
            lineRenderer.material.SetColor("_EmissionColor", targetColor);
        }
    }
}
