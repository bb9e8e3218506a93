/*
 * Snaps a grabbable object to a SnapGrid or to a ComponentAnchorPoint partner. While it overlaps a
 * grid trigger, LateUpdate moves a helper transform carrying the hologram so the snap point lands
 * on the grid. The hologram is visible only while the object is also held. On release the anchor
 * pose is tried first, then the grid, and the object takes the hologram's world pose.
 * SnapToPosition does the same placement for a given pose.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

[RequireComponent(typeof(Grabbable))]
public class SnapToGrid : MonoBehaviour
{
    [Tooltip("The object to show in snapped position.")]
    public GameObject snapHolo;
    [Tooltip("The point that snaps to the grid.")]
    public Transform snapPoint;

    public bool snapRotation = true;
    public ComponentAnchorPoint componentAnchorPoint;

    Grabbable grabbable;
    bool isSnapping;
    SnapGrid grid;
    Transform snappointHolo;

    public UnityEvent onSnapToAnchor;

    void Start()
    {
        grabbable = this.GetComponent<Grabbable>();
        grabbable.OnReleased += OnReleased;

        // The helper starts at snapPoint's pose and becomes a child of this object, with the
        // hologram beneath it. This way the hologram keeps its offset from the snap point whenever
        // the helper is moved.
        GameObject temp = new GameObject("SnapPointHolo");
        snappointHolo = temp.transform;

        snappointHolo.position = snapPoint.position;
        snappointHolo.rotation = snapPoint.rotation;

        snappointHolo.SetParent(transform, true);
        snapHolo.transform.SetParent(snappointHolo, true);
    }

    public void OnTriggerStay(Collider other)
    {
        SnapGrid SG = other.GetComponent<SnapGrid>();

        if (SG != null)
        {
            // grid is set whenever isSnapping is, so SnapHoloToGrid always has a grid. Exiting
            // clears only the flag and keeps the last grid.
            isSnapping = true;
            grid = SG;
        }
    }

    public void SnapHoloToGrid()
    {
        snappointHolo.transform.position = grid.GetPositionOnGrid(snapPoint.transform.position);

        if (snapRotation)
        {
            snappointHolo.transform.rotation = grid.GetRotationOnGrid(snapPoint.transform.rotation);
        }
    }

    public void OnTriggerExit(Collider other)
    {
        SnapGrid SG = other.GetComponent<SnapGrid>();

        if (SG != null)
        {
            isSnapping = false;
        }
    }

    void FixedUpdate()
    {
        if (grabbable.IsGrabbed && isSnapping)
        {
            snapHolo.SetActive(true);
        }
        else
        {
            snapHolo.SetActive(false);
        }
    }

    public void LateUpdate()
    {
        if(isSnapping)
        {
            SnapHoloToGrid();
        }
    }

    public void OnReleased(SYLERIX_Controller c, Pritatec.Interactable i)
    {
        if (isSnapping)
        {
            if(componentAnchorPoint != null)
            {
                Pose connectPose;

                if(componentAnchorPoint.TryConnectComponent(out connectPose))
                {
                    // An anchor connection takes precedence over the grid, and only it raises
                    // onSnapToAnchor.
                    snappointHolo.transform.position = connectPose.position;
                    snappointHolo.transform.rotation = connectPose.rotation;
                    onSnapToAnchor?.Invoke();
                }
                else
                {
                    SnapHoloToGrid();
                }
            }
            else
            {
                SnapHoloToGrid();
            }

            // Reads the hologram's world pose after the helper has moved and copies it onto the
            // object.
            this.transform.position = snapHolo.transform.position;
            this.transform.rotation = snapHolo.transform.rotation;
        }
    }

    public void SnapToPosition(Vector3 position, Quaternion rotation)
    {
        snappointHolo.transform.position = position;
        snappointHolo.transform.rotation = rotation;
        this.transform.position = snapHolo.transform.position;
        this.transform.rotation = snapHolo.transform.rotation;
    }
}
