using Fusion;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    /// <summary>
    /// A networked pen. Held in a controller, it draws a stroke from its tip while the trigger is
    /// pressed; as the screen drawer of a focused whiteboard (ToggleScreenDrawer) it draws where
    /// ScreenDrawing puts the points. Each stroke is a new Draw, spawned as a workspace object so
    /// it is saved with the workspace.
    /// </summary>
    public class Drawer : NetworkBehaviour
    {
        public Color color = Color.black;
        [SerializeField] private GameObject drawPrefab;
        [SerializeField] private Transform tip;
        [Tooltip("A new point is added once the tip moved this far from the last one.")]
        [SerializeField] private float minPointDistance = 0.005f;

        public bool IsScreenDrawer { get; private set; }

        private Grabbable grabbable;
        private SYLERIX_Controller holder;
        private Draw currentDraw;

        private void Awake()
        {
            if (tip == null)
            {
                tip = transform;
            }
            grabbable = GetComponent<Grabbable>();
            if (grabbable != null)
            {
                grabbable.OnGrabbed += OnGrabbed;
                grabbable.OnReleased += OnReleased;
            }
        }

        private void OnDestroy()
        {
            if (grabbable != null)
            {
                grabbable.OnGrabbed -= OnGrabbed;
                grabbable.OnReleased -= OnReleased;
            }
            OnReleased(holder, grabbable);
        }

        private void Update()
        {
            if (currentDraw != null && holder != null && !IsScreenDrawer)
            {
                AddPoint(tip.position);
            }
        }

        public void ToggleScreenDrawer(bool active)
        {
            IsScreenDrawer = active;
            if (!active)
            {
                EndLine();
            }
        }

        private void OnGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            holder = controller;
            holder.OnTriggerDown += StartLineAtTip;
            holder.OnTriggerUp += EndLine;
        }

        private void OnReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            if (holder == null)
            {
                return;
            }
            holder.OnTriggerDown -= StartLineAtTip;
            holder.OnTriggerUp -= EndLine;
            holder = null;
            EndLine();
        }

        private void StartLineAtTip()
        {
            StartLine(tip.position);
        }

        /// <summary>
        /// Spawns a new stroke in the pen's colour with its first point at the given world
        /// position.
        /// </summary>
        public void StartLine(Vector3 worldPosition)
        {
            EndLine();
            NetworkRunner runner = Runner != null ? Runner : FindObjectOfType<NetworkRunner>();
            if (runner == null || drawPrefab == null)
            {
                Debug.LogWarning("Drawer: no NetworkRunner or draw prefab, cannot draw.", this);
                return;
            }
            NetworkObject spawned = runner.Spawn(drawPrefab, worldPosition, tip.rotation, onBeforeSpawned: (r, networkObject) =>
            {
                networkObject.GetComponent<Draw>().ChangeLineColor(color);
                if (networkObject.TryGetComponent(out WorkspaceObject workspaceObject) && WorkspaceController.Instance != null)
                {
                    workspaceObject.workspaceObjectId = WorkspaceController.Instance.GetNewUniqueId();
                }
            });
            if (spawned == null)
            {
                return;
            }
            currentDraw = spawned.GetComponent<Draw>();
            AddPoint(worldPosition, true);
        }

        /// <summary>
        /// Adds a point to the current stroke unless it is too close to the last one; a full
        /// stroke is ended and the next point starts a new one.
        /// </summary>
        public void AddPoint(Vector3 worldPosition)
        {
            AddPoint(worldPosition, false);
        }

        private void AddPoint(Vector3 worldPosition, bool isNewLineOrigin)
        {
            if (currentDraw == null)
            {
                return;
            }
            Vector3 localPosition = currentDraw.transform.InverseTransformPoint(worldPosition);
            int count = currentDraw.drawingPoints.Count;
            if (!isNewLineOrigin && count > 0 && Vector3.Distance(currentDraw.drawingPoints[count - 1], localPosition) < minPointDistance)
            {
                return;
            }
            DrawPoint point = new DrawPoint
            {
                isNewLineOrigin = isNewLineOrigin,
                localPosition = localPosition,
                drawPressure = holder != null ? holder.TriggerValue : 1f,
            };
            if (!currentDraw.AddPoint(point))
            {
                EndLine();
                StartLine(worldPosition);
            }
        }

        public void EndLine()
        {
            if (currentDraw != null)
            {
                currentDraw.DrawIsFinished = true;
            }
            currentDraw = null;
        }
    }
}
