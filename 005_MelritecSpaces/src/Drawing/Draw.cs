using System.Collections.Generic;
using Fusion;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    /// <summary>
    /// One networked stroke. The state authority appends points to DrawPoints and raises
    /// PointCount; every peer builds its LineRenderer from those points (drawingPoints holds the
    /// local copy). A stroke that lies on a whiteboard has that Board as ProjectionBoard; there it
    /// can only be grabbed while the board is in moving or erasing mode.
    /// </summary>
    public class Draw : NetworkBehaviour
    {
        public const int MaxDrawPoints = 512;

        [Networked, Capacity(MaxDrawPoints)]
        public NetworkArray<DrawPoint> DrawPoints { get; }

        [Networked(OnChanged = nameof(PointCountChanged))]
        public int PointCount { get; set; }

        [Networked(OnChanged = nameof(CurrentColorChanged))]
        public Color CurrentColor { get; set; }

        [Networked]
        public NetworkBool DrawIsFinished { get; set; }

        [SerializeField] private LineRenderer lineRenderer;
        [Tooltip("Grab handle of a stroke on a board; placed at the stroke's first point.")]
        [SerializeField] private Transform pin;

        public List<Vector3> drawingPoints = new List<Vector3>();

        public Board ProjectionBoard { get; set; }
        public bool isBoardDrawing => ProjectionBoard != null;
        public bool EnableErasure { get; private set; }
        private bool isMovable;

        private void Awake()
        {
            if (lineRenderer == null)
            {
                lineRenderer = GetComponentInChildren<LineRenderer>(true);
            }
            if (lineRenderer != null)
            {
                lineRenderer.useWorldSpace = false;
            }
        }

        public override void Spawned()
        {
            ApplyColor();
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (ProjectionBoard != null)
            {
                ProjectionBoard.drawList.Remove(this);
            }
        }

        public void ChangeLineColor(Color color)
        {
            CurrentColor = color;
            ApplyColor();
        }

        /// <summary>
        /// Appends a point to the networked stroke and to the local line. Returns false when the
        /// stroke is full (MaxDrawPoints).
        /// </summary>
        public bool AddPoint(DrawPoint point)
        {
            if (PointCount >= DrawPoints.Length)
            {
                return false;
            }
            DrawPoints.Set(PointCount, point);
            PointCount++;
            LocalAddDataPoint(point);
            return true;
        }

        /// <summary>
        /// Adds a point to the local line only (the networked points are not touched).
        /// </summary>
        public void LocalAddDataPoint(DrawPoint point)
        {
            drawingPoints.Add(point.localPosition);
            if (lineRenderer != null)
            {
                lineRenderer.positionCount = drawingPoints.Count;
                lineRenderer.SetPosition(drawingPoints.Count - 1, point.localPosition);
            }
            if (ProjectionBoard != null)
            {
                ProjectionBoard.ActivateBoard();
            }
        }

        public void SetPinPosition()
        {
            if (pin != null && drawingPoints.Count > 0)
            {
                pin.position = transform.TransformPoint(drawingPoints[0]);
            }
        }

        public void SetEraseable(bool eraseable)
        {
            EnableErasure = eraseable;
            RefreshHandle();
        }

        public void SetMovable(bool movable)
        {
            isMovable = movable;
            RefreshHandle();
        }

        /// <summary>
        /// A stroke on a board can be grabbed (to move or erase it) only in those modes; a free
        /// stroke stays grabbable.
        /// </summary>
        public void RefreshHandle()
        {
            bool grabbable = !isBoardDrawing || isMovable || EnableErasure;
            if (pin != null)
            {
                pin.gameObject.SetActive(grabbable);
            }
            if (TryGetComponent(out Grabbable grab))
            {
                grab.IsInteractable = grabbable;
            }
        }

        private void ApplyColor()
        {
            if (lineRenderer == null)
            {
                return;
            }
            lineRenderer.startColor = CurrentColor;
            lineRenderer.endColor = CurrentColor;
            if (lineRenderer.sharedMaterial != null)
            {
                lineRenderer.material.color = CurrentColor;
            }
        }

        /// <summary>
        /// The other peers add the points that arrived since their last change.
        /// </summary>
        protected static void PointCountChanged(Changed<Draw> changed)
        {
            Draw draw = changed.Behaviour;
            if (draw.HasStateAuthority)
            {
                return;
            }
            for (int i = draw.drawingPoints.Count; i < draw.PointCount && i < draw.DrawPoints.Length; i++)
            {
                draw.LocalAddDataPoint(draw.DrawPoints[i]);
            }
        }

        protected static void CurrentColorChanged(Changed<Draw> changed)
        {
            changed.Behaviour.ApplyColor();
        }
    }
}
