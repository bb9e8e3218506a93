using System.Collections.Generic;

using UnityEngine;
using Spaces.Common;

namespace Spaces.Demo
{
    /// <summary>
    /// Script to give a DrawLine cable colliders
    /// </summary>
    [RequireComponent(typeof(DrawCable))]
    public class CableCollider : MonoBehaviour
    {
        #region UNITY

        private void Awake()
        {
            Setup();
        }

        #endregion


        public void Setup()
        {
            // Safe to call again; a caller may run it before Awake.
            if (isSetup) return;

            drawCable = GetComponent<DrawCable>();
            isSetup = true;
        }


        /// <summary>
        /// Update colliders, creates/destroys colliders depending on line lenghts
        /// </summary>
        public void UpdateCollider()
        {
            // A line with fewer than two points has no length, so the existing colliders are left
            // as they are.
            if (drawCable == null || drawCable.Line == null || drawCable.Line.positionCount < 2) return;

            Vector3[] pos = new Vector3[drawCable.Line.positionCount];

            drawCable.Line.GetPositions(pos);

            float totalLen = 0;

            for (int i = 0; i < pos.Length - 1; i++)
            {
                totalLen += Vector3.Distance(pos[i], pos[i + 1]);
            }

            int reqCollCount = 0;

            // Count is length divided by width (plus spacing), capped by maxCollCount when that is
            // above zero. Example: length 1.0, width 0.1, spacing 0.1 gives ceil(1.0/0.2) = 5.
            if (maxCollCount == 0 && minCollDistance == 0)
            {
                reqCollCount = Mathf.CeilToInt(totalLen / drawCable.CableWidth);
            }
            else if (maxCollCount == 0 && minCollDistance > 0)
            {
                reqCollCount = Mathf.CeilToInt(totalLen / (drawCable.CableWidth + minCollDistance));
            }
            else if (maxCollCount > 0 && minCollDistance == 0)
            {
                reqCollCount = Mathf.CeilToInt(totalLen / drawCable.CableWidth);
                reqCollCount = reqCollCount > maxCollCount ? maxCollCount : reqCollCount;
            }
            else
            {
                reqCollCount = Mathf.CeilToInt(totalLen / (drawCable.CableWidth + minCollDistance));
                reqCollCount = reqCollCount > maxCollCount ? maxCollCount : reqCollCount;
            }

            // Colliders are added or removed at the end of the list, so the earlier ones are
            // reused.
            if (reqCollCount > lineColliders.Count)
            {
                int needed = reqCollCount - lineColliders.Count;
                for (int i = 0; i < needed; i++)
                {
                    lineColliders.Add(gameObject.AddComponent<SphereCollider>());
                }
            }
            else if (reqCollCount < lineColliders.Count)
            {
                for (int i = lineColliders.Count - 1; i >= reqCollCount; i--)
                {
                    Destroy(lineColliders[i]);
                    lineColliders.RemoveAt(i);
                }
            }

            if (pos.Length == 0) return;

            // With a single collider nothing is positioned, because the spacing below divides by
            // reqCollCount - 1.
            if (lineColliders.Count > 1)
            {
                float dist = totalLen / (reqCollCount - 1);

                // Every collider gets placed, interpolated between the line points.
                for (int i = 0; i < lineColliders.Count; i++)
                {
                    lineColliders[i].radius = drawCable.CableWidth * 0.5f;

                    //Cheap way to interpolate every collider between points
                    float progress = (i * dist / totalLen) * (pos.Length - 1);
                    int lowerIndex = Mathf.Clamp(Mathf.FloorToInt(progress), 0, pos.Length - 1);
                    int higherIndex = Mathf.Clamp(Mathf.FloorToInt(progress) + 1, 0, pos.Length - 1);

                    // Centres are in local space because the colliders sit on this object.
                    lineColliders[i].center = transform.InverseTransformPoint(pos[lowerIndex] + (pos[higherIndex] - pos[lowerIndex]) * (progress % 1));
                }
            }
        }

        /// <summary>
        /// Destroy all colliders
        /// </summary>
        public void RemoveColliders()
        {
            foreach (var col in lineColliders)
            {
                Destroy(col);
            }

            lineColliders.Clear();
        }


        #region PRIVATE VARS

        // Minimum distance between collider
        // Will always be kept and possible reduce collider count during play if line is too short
        // Keep at 0 to evenly space all colliders, colliders may overlap in this case
        [SerializeField]
        [Tooltip("Minimum distance between collider. Will always be kept and possible reduce collider count during play if line is too short. Keep at 0 to evenly space all colliders. Colliders may overlap in this case.")]
        private float minCollDistance = 0.0f;
        // Amount of colliders placed throught the line
        // Keep at 0 for dynamical collider amount depending on line lenght
        [SerializeField]
        [Tooltip("Amount of colliders placed throught the line. Keep at 0 for dynamical collider amount depending on line lenght.")]
        private int maxCollCount = 0;

        private DrawCable drawCable;
        private bool isSetup;

        // Collider list
        private List<SphereCollider> lineColliders = new List<SphereCollider>();

        #endregion
    }
}
