/*
 * Draws one cable between two moving objects, anchor0 and anchor1, as a chain of segments built
 * from segmentPrefab, each shaped by a CurveCalculation between two anchor transforms. The segment
 * touching each end is the active one. Every frame, Update eases a connector object toward that
 * end. It adds a segment when the active one grows past segmentLength and removes it when it
 * shrinks back below deletionLength. Segments are kept in order from the anchor1 end to the
 * anchor0 end, and UpdateCable joins their curve points in that order into one LineRenderer. Start
 * runs Setup, which builds the segments Update needs.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

namespace Spaces.Common
{
public class LongCable : MonoBehaviour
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

    /// <summary>
    /// segmentLength and deletionLength are compared with an active segment's curve length.
    /// movementThreshold is a per-frame distance. The lerp factors scale Time.deltaTime into an
    /// easing fraction.
    /// </summary>
    public float segmentLength = 1f;
    public float deletionLength = .2f;
    public float movementThreshold = 0.0001f;
    public float lerpFactor = 10.0f;
    public float rotationLerpFactor = 10.0f;
    public float resetThreshold = 0.3f;

    [SerializeField]
    GameObject anchor0;
    GameObject anchor0con;
    
    [SerializeField]
    GameObject anchor1; 
    
    GameObject anchor1con;

    [SerializeField]
    GameObject segmentPrefab;
    
    /// <summary>
    /// Index 0 is the anchor1 end and the last index is the anchor0 end; UpdateCable relies on this
    /// order.
    /// </summary>
    List<LongCableSegment> longCableSegments;

    private LongCableSegment activeSegment0;
    private LongCableSegment activeSegment1;

    /// <summary>
    /// Set once the active segment has grown past deletionLength, so a freshly created, still short
    /// segment is not removed straight away.
    /// </summary>
    private bool activeSegment0CanBeDeleted;
    private bool activeSegment1CanBeDeleted;

    /// <summary>
    /// Positions from the previous Update, used to skip the growth and removal checks while an end
    /// is not moving.
    /// </summary>
    private Vector3 lastAnchor0Pos;
    private Vector3 lastAnchor1Pos;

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
        if (isSetup)
        {
            return;
        }

        // Any array given earlier through SetPositions is discarded here.
        positions = new Vector3[]{};
        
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

        SetupSegments();

        isSetup = true;
    }

    private void SetupSegments()
    {
        
        // Destroying each cable also destroys the connector and anchor clones parented beneath it.
        if (longCableSegments != null)
        {
            foreach (var item in longCableSegments)
            {
                Destroy(item.cable);
            }
        }

        longCableSegments = new List<LongCableSegment>();

        // The middle segment runs from a clone of anchor1 to a clone of anchor0. Each clone is
        // later parented to its end's connector, so the middle follows the connectors.
        var anchor11 = Instantiate(anchor0, anchor0.transform.position, anchor0.transform.rotation);
        var anchor00 = Instantiate(anchor1, anchor1.transform.position, anchor1.transform.rotation);
        CreateCableSegment(anchor00, anchor11, 0);        

        anchor0con = Instantiate(anchor0, anchor0.transform.position, anchor0.transform.rotation);
        anchor0con.transform.rotation *= Quaternion.Euler(0,0,180);
        // Appended last, so the anchor0 end's active segment sits at the end of the list, with its
        // curve running from the connector to the live anchor0.
        activeSegment0 = CreateCableSegment(anchor0con, anchor0, longCableSegments.Count); 
        anchor0con.transform.parent = activeSegment0.cable.transform;
        anchor11.transform.parent = anchor0con.transform;

        anchor1con = Instantiate(anchor1, anchor1.transform.position, anchor1.transform.rotation);
        anchor1con.transform.rotation *= Quaternion.Euler(0,0,180);
        // Inserted at index 0, which gives the list [anchor1 end, middle, anchor0 end].
        activeSegment1 = CreateCableSegment(anchor1, anchor1con, 0); 
        anchor1con.transform.parent = activeSegment1.cable.transform;
        anchor00.transform.parent = anchor1con.transform;
        
        activeSegment0CanBeDeleted = false;
        activeSegment1CanBeDeleted = false;
    }

    private LongCableSegment CreateCableSegment(GameObject anchorA, GameObject anchorB, int index)
    {    
        var newCable = new LongCableSegment(); 
        newCable.cable = Instantiate(segmentPrefab, transform);

        
        newCable.curve = newCable.cable.GetComponent<CurveCalculation>();
        newCable.curve.UpdateSelf = false;

        newCable.curve.SetAnchors(anchorA.transform, anchorB.transform);

        // Index 0 places the segment at the anchor1 end, and index Count places it at the anchor0
        // end.
        longCableSegments.Insert(index, newCable);

        return newCable;
    }

    void Update()
    {
        Vector3 anchor0pos = anchor0.transform.position;
        Vector3 anchor1pos = anchor1.transform.position;

        // The rotation is slerped from anchor0's own rotation toward one whose up axis points from
        // the connector to anchor0. The position eases toward the midpoint of anchor0 and the end
        // of the neighbouring segment. With lerpFactor 10 at 60 fps, it covers about a sixth of
        // the remaining gap each frame.
        if (anchor0con != null && anchor0con != anchor0 && anchor0con != anchor1)
        {
            // Rotation
            anchor0con.transform.rotation = Quaternion.Slerp(anchor0.transform.rotation, Quaternion.LookRotation(Vector3.right, anchor0pos - anchor0con.transform.position), Time.deltaTime * rotationLerpFactor);

            // Position
            anchor0con.transform.position = Vector3.Lerp(anchor0con.transform.position, 
            (longCableSegments[longCableSegments.Count - 2].curve.Anchor1.transform.position + anchor0pos)/2,
            Time.deltaTime * lerpFactor);

            
        }
        
        // Mirrors the anchor0 side, using the neighbouring segment at index 1 and its Anchor0, the
        // end nearest anchor1.
        if (anchor1con != null && anchor1con != anchor0 && anchor1con != anchor1)
        {
            // Rotation
            anchor1con.transform.rotation = Quaternion.Slerp(anchor1.transform.rotation, Quaternion.LookRotation(Vector3.right, anchor1pos - anchor1con.transform.position), Time.deltaTime * rotationLerpFactor);

            // Position
            anchor1con.transform.position = Vector3.Lerp(anchor1con.transform.position, 
                (longCableSegments[1].curve.Anchor0.transform.position + anchor1pos)/2,
                Time.deltaTime * lerpFactor);
        }

        // When the ends come closer than resetThreshold and extra segments exist, the chain is
        // rebuilt to its three starting segments.
        if (Vector3.Distance(anchor0pos, anchor1pos) < resetThreshold
            && longCableSegments.Count > 3)
        {
            SetupSegments(); 
        }

        
        if (Vector3.Distance(anchor0pos, lastAnchor0Pos) > movementThreshold)
        {
            float dist = activeSegment0.length;

            // ahead mode
            if (dist > deletionLength)
            {
                // if size is reached -> delete the segment
                activeSegment0CanBeDeleted = true;
            }

            // Once the active segment is longer than segmentLength (1 by default), its end is
            // pinned to a fixed clone at anchor0's current position. A fresh, short active segment
            // then starts there and follows anchor0.
            if (dist > segmentLength)
            {
                var anchor10 = Instantiate(anchor0, anchor0pos, anchor0.transform.rotation);

                if (longCableSegments.Count > 1)
                {
                    // Keeps the segment's start and moves its end from the live anchor0 to the
                    // pinned clone.
                    activeSegment0.curve.SetAnchors(activeSegment0.curve.Anchor0.transform, anchor10.transform);
                }
                else
                {
                    activeSegment0.curve.SetAnchors(activeSegment0.curve.Anchor1.transform, anchor10.transform);
                }
                
                anchor0con = Instantiate(anchor0, anchor0pos, anchor0.transform.rotation);
                anchor0con.transform.rotation *= Quaternion.Euler(0,0,180);
                activeSegment0 = CreateCableSegment(anchor0con, anchor0, longCableSegments.Count);
                anchor0con.transform.parent = activeSegment0.cable.transform;
                // The pinned clone is parented to the new connector, so the finished segment's end
                // moves with it.
                anchor10.transform.parent = anchor0con.transform;

                activeSegment0CanBeDeleted = false;
            }
            else if (dist < deletionLength && activeSegment0CanBeDeleted && longCableSegments.Count > 4)
            {
                // Used when the end retracts: a segment that once passed deletionLength and is now
                // shorter is deleted. Destroying its cable also removes the clone that ended the
                // previous segment. That segment becomes active, with its start as the new
                // connector and its end reattached to the live anchor0.
                longCableSegments.Remove(activeSegment0);
                Destroy(activeSegment0.cable);

                activeSegment0 = longCableSegments[longCableSegments.Count - 1];
                anchor0con = activeSegment0.curve.Anchor0;
                activeSegment0.curve.SetAnchors(anchor0con.transform, anchor0.transform);
            }
            else if (dist < deletionLength && activeSegment0CanBeDeleted && longCableSegments.Count <= 4)
            {
                // At four or fewer segments, the whole chain is rebuilt instead of a single
                // segment being removed.
                SetupSegments();
            }
        } 

        // Same rules for the anchor1 end, except new segments are inserted at index 0, and after a
        // removal the replacement is list index 0.
        if (Vector3.Distance(anchor1pos, lastAnchor1Pos) > movementThreshold)
        {
            float dist = activeSegment1.length;

            // ahead mode
            if (dist > deletionLength)
            {
                // if size is reached -> delete the segment
                activeSegment1CanBeDeleted = true;
            }

            if (dist > segmentLength)
            {
                var anchor01 = Instantiate(anchor1, anchor1pos, anchor1.transform.rotation);
                
                if (longCableSegments.Count > 1)
                {
                    activeSegment1.curve.SetAnchors(anchor01.transform, activeSegment1.curve.Anchor1.transform);
                }
                else
                {
                    activeSegment1.curve.SetAnchors(anchor01.transform, activeSegment1.curve.Anchor0.transform);
                }
                

                anchor1con = Instantiate(anchor1, anchor1pos, anchor1.transform.rotation);
                anchor1con.transform.rotation *= Quaternion.Euler(0,0,180);
                activeSegment1 = CreateCableSegment(anchor1, anchor1con, 0);
                anchor1con.transform.parent = activeSegment1.cable.transform;
                anchor01.transform.parent = anchor1con.transform;

                activeSegment1CanBeDeleted = false;
            }
            else if (dist < deletionLength && activeSegment1CanBeDeleted && longCableSegments.Count > 4)
            {
                longCableSegments.Remove(activeSegment1);
                Destroy(activeSegment1.cable);

                activeSegment1 = longCableSegments[0];
                anchor1con = activeSegment1.curve.Anchor1;
                activeSegment1.curve.SetAnchors(anchor1.transform, anchor1con.transform);
            }
            else if (dist < deletionLength && activeSegment1CanBeDeleted && longCableSegments.Count <= 4)
            {
                SetupSegments();
            }
        } 

        // Stored after all checks. The fields start at the origin, so the first frame counts as
        // movement unless an anchor sits within movementThreshold of it.
        lastAnchor0Pos = anchor0pos;
        lastAnchor1Pos = anchor1pos;

        UpdateCable();
    }

    public void UpdateCable()
    {
        Setup();

        if (!isSetup)
        {
            return;
        }

        // The first pass updates every curve and totals its points so the array is allocated once
        // at the exact size. The second pass copies each curve's points after the previous ones;
        // e.g. curves of 10, 12 and 10 points give 32 positions, copied at offsets 0, 10 and 22.
        int totalPosCount = 0;
        foreach (var item in longCableSegments)
        {
            item.curve.UpdateCurve();
            totalPosCount += item.curve.positions.Length;
        }

        positions = new Vector3[totalPosCount];

        int count = 0;
        foreach (var item in longCableSegments)
        {
            item.curve.positions.CopyTo(positions, count);
            count += item.curve.positions.Length;
        }
        
        line.positionCount = positions.Length;
        line.SetPositions(positions);
    }

    /// <summary>
    /// Pairs an instantiated segment object with its CurveCalculation.
    /// </summary>
    class LongCableSegment
    {
        public GameObject cable;
        private int lastUpdateFrame = 0;
        public CurveCalculation curve;

        private float lengthCache;
        public float length
        {
            get
            {
                if (curve == null)
                {
                    return 0;
                }

                // Keyed on Time.frameCount, the length is recomputed at most once per frame, and
                // later reads in the same frame return the cached value.
                if (lastUpdateFrame != Time.frameCount)
                {
                    lastUpdateFrame = Time.frameCount;
                    lengthCache = CurveCalculation.CalculateCurveLength(curve.anchors, curve.positions.Length);
                }

                return lengthCache;
            }
        }
    }
}
}
