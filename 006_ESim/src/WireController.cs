/*
 * Keeps a grabbable cable made of two end pieces and a body consistent with what the user holds
 * and where its ends are snapped. Grab, release and snap events from the three parts feed
 * ManageCableState, which derives a grab state. Only when that state changes does it rebuild the
 * joints so the free parts follow the held one, and recompute physics. Awake must cache components
 * before OnEnable subscribes, and Start seeds the state so that the first evaluation counts as a
 * change. In dispenser mode the other end and the body stay hidden until CutFromDispenser.
 */
using System.Collections.Generic;
using Pritatec;
using Spaces.Common;
using Spaces.Demo;
using UnityEngine;
using UnityEngine.Events;

public class WireController : MonoBehaviour
{
    [SerializeField] private WIRECOLOR wireColor;
    
    public WIRECOLOR WireColor => wireColor;


    [HideInInspector]
    public List<WireScrewedPoint> connectedWireScrewedPoints {get; private set;} = new List<WireScrewedPoint>();


    public enum WIRECOLOR
    {
        DarkBlue,
        LightBlue,
        YellowGreen,
        Black
    }

    public enum WIREGRABSTATE
    {
        NoEndsGrabbed,
        OneEndGrabbed,
        BothEndsGrabbed,
        WireBodyGrabbed
    }

    /// <summary>
    /// The last derived grab state; ManageCableState compares against it to decide whether to
    /// rebuild joints.
    /// </summary>
    private WIREGRABSTATE grabState;
    
    

    [SerializeField] private WireEndController oneEnd;
    
    /// <summary>
    /// Set only by snap events. While it is true, grabbing the other end does not release this
    /// end's grab.
    /// </summary>
    private bool oneEndSnapped;
    private Grabbable oneEndGrab;
    private Snappable oneEndSnap;
    /// <summary>
    /// The joint fields hold the components added by UpdateCableDependencies, so that ClearJoints
    /// can destroy them before the next rebuild.
    /// </summary>
    private KinematicJoint oneEndKj;
    private FixedJoint oneEndFj;
    private Rigidbody oneEndRb;

    
    
    [SerializeField] private WireEndController otherEnd;
    
    private bool otherEndSnapped;
    private Grabbable otherEndGrab;
    private Snappable otherEndSnap;
    private KinematicJoint otherEndKj;
    private FixedJoint otherEndFj;
    private Rigidbody otherEndRb;


    [SerializeField] private GameObject drawWireObj;
    
    private Cable cable;
    private CableCollider cableCollider;
    private Grabbable wireGrab;
    private Snappable wireSnap;
    private KinematicJoint wireKj;
    private FixedJoint wireFj;
    private Rigidbody wireRB;


    [SerializeField] private Transform oneEndLRAnchor;
    public Transform OneEndLRAnchor => oneEndLRAnchor;
    
    [SerializeField] private Transform otherEndLRAnchor;
    public Transform OtherEndLRAnchor => otherEndLRAnchor;


    /// <summary>
    /// When true, the body stays kinematic and the StayKinematicAfterGrab flags stay set even after
    /// all ends are unsnapped.
    /// </summary>
    [SerializeField] private bool isBedienkastenWire;

    
    /// <summary>
    /// Builds a new two-item list on each read, with oneEnd first.
    /// </summary>
    public List<WireEndController> WireEndings => new List<WireEndController> { oneEnd, otherEnd };

    [SerializeField] private bool isConnectedToDispenser;

    public WireEndController OneEnd => oneEnd;

    public WireEndController OtherEnd => otherEnd;

    public bool IsConnectedToDispenser => isConnectedToDispenser;

    public UnityEvent OnGrabStateChanged;

    private void Awake()
    {
        Setup();
    }

    
    private void Setup()
    {
        oneEndGrab = oneEnd.GetComponent<Grabbable>();
        oneEndSnap = oneEnd.GetComponent<Snappable>();
        
        otherEndGrab = otherEnd.GetComponent<Grabbable>();
        otherEndSnap = otherEnd.GetComponent<Snappable>();


        cable = drawWireObj.GetComponent<Cable>();
        wireGrab = drawWireObj.GetComponent<Grabbable>();
        wireSnap = drawWireObj.GetComponent<Snappable>();
        cableCollider = drawWireObj.GetComponent<CableCollider>();

        oneEndRb = oneEnd.GetComponent<Rigidbody>();
        otherEndRb = otherEnd.GetComponent<Rigidbody>();
        wireRB = drawWireObj.GetComponent<Rigidbody>();

        // Gives each end a back-reference to this wire.
        oneEnd.OwnWire = this;
        otherEnd.OwnWire = this;


        #region Setup Dispenser-Mode
        if (IsConnectedToDispenser == true)
        {
            // In dispenser mode only oneEnd is active, and it stays kinematic even after being
            // grabbed; CutFromDispenser undoes all of this.
            oneEndRb.isKinematic = true;
            oneEndGrab.StayKinematicAfterGrab = true;
            otherEnd.gameObject.SetActive(false);
            drawWireObj.SetActive(false);
        }
        #endregion Setup Dispenser-Mode
    }


    private void OnEnable()
    {
        // Register grab events
        oneEndGrab.OnGrabbedEvent.AddListener(OneEndGrab);
        // Releasing any part re-evaluates the state. Grabbing calls a part-specific handler that
        // first releases conflicting parts.
        oneEndGrab.OnReleasedEvent.AddListener(ManageCableState);
        
        otherEndGrab.OnGrabbedEvent.AddListener(OtherEndGrab);
        otherEndGrab.OnReleasedEvent.AddListener(ManageCableState);
        
        wireGrab.OnGrabbedEvent.AddListener(WireBodyIsGrabbed);
        wireGrab.OnReleasedEvent.AddListener(ManageCableState);
    
        
        // Register collision events
        wireGrab.OnGrabbedEvent.AddListener(DisableCollisions);
        // Grabbing any part turns all active colliders under this object into triggers; releasing
        // any part turns them back.
        wireGrab.OnReleasedEvent.AddListener(EnableCollisions);
        
        oneEndGrab.OnGrabbedEvent.AddListener(DisableCollisions);
        oneEndGrab.OnReleasedEvent.AddListener(EnableCollisions);
        
        otherEndGrab.OnGrabbedEvent.AddListener(DisableCollisions);
        otherEndGrab.OnReleasedEvent.AddListener(EnableCollisions);
        
        
        // Register snap (into bedienkasten) events
        oneEndSnap.OnSnappedInteraction += OneEndSnappedInteraction;
        // Snap handlers only update the snapped flags and then defer to ManageSnappedEnds.
        otherEndSnap.OnSnappedInteraction += OtherEndSnappedInteraction;

        oneEndSnap.OnReleasedInteraction += OneEndReleasedInteraction;
        otherEndSnap.OnReleasedInteraction += OtherEndReleasedInteraction;
    }

    
    private void Start()
    {
        // Dispenser wires skip this step; CutFromDispenser does the same seeding later.
        if (IsConnectedToDispenser==false)
        {        
            // When loaded, assume that both ends are already snapped on a Pullable.
            grabState = WIREGRABSTATE.BothEndsGrabbed;
            // Seeding BothEndsGrabbed makes the first evaluation a change. With nothing held, the
            // new state is NoEndsGrabbed. Because the old state was BothEndsGrabbed with no end
            // snapped, the cable is set up, its collider is built, and fixed joints tie both ends
            // to the body.
            ManageCableState();
        }
    }


    private void OnDisable()
    {
        // Manually release grabs if the object with this script on it gets deactivated.
        if (oneEndGrab.IsGrabbed == true)
        {
            // Held parts are released while the handlers are still registered; unsubscribing
            // happens afterwards.
            oneEndGrab.ReleaseFromInteractor();
        }

        if (otherEndGrab.IsGrabbed == true)
        {
            otherEndGrab.ReleaseFromInteractor();
        }

        if (wireGrab.IsGrabbed == true)
        {
            wireGrab.ReleaseFromInteractor();
        }
        
        
        // Unregister grab events
        oneEndGrab.OnGrabbedEvent.RemoveListener(OneEndGrab);
        oneEndGrab.OnReleasedEvent.RemoveListener(ManageCableState);
        
        otherEndGrab.OnGrabbedEvent.RemoveListener(OtherEndGrab);
        otherEndGrab.OnReleasedEvent.RemoveListener(ManageCableState);
        
        wireGrab.OnGrabbedEvent.RemoveListener(WireBodyIsGrabbed);
        wireGrab.OnReleasedEvent.RemoveListener(ManageCableState);
    
        
        // Unregister collision events
        wireGrab.OnGrabbedEvent.RemoveListener(DisableCollisions);
        wireGrab.OnReleasedEvent.RemoveListener(EnableCollisions);
        
        oneEndGrab.OnGrabbedEvent.RemoveListener(DisableCollisions);
        oneEndGrab.OnReleasedEvent.RemoveListener(EnableCollisions);
        
        otherEndGrab.OnGrabbedEvent.RemoveListener(DisableCollisions);
        otherEndGrab.OnReleasedEvent.RemoveListener(EnableCollisions);
        
        
        // Unregister snap (into bedienkasten) events
        oneEndSnap.OnSnappedInteraction -= OneEndSnappedInteraction;
        otherEndSnap.OnSnappedInteraction -= OtherEndSnappedInteraction;

        oneEndSnap.OnReleasedInteraction -= OneEndReleasedInteraction;
        otherEndSnap.OnReleasedInteraction -= OtherEndReleasedInteraction;
    }
    



    #region Helper

    private void DisableCollisions()
    {
        // Only colliders on active objects are returned, so parts hidden in dispenser mode keep
        // their current setting.
        var cols = GetComponentsInChildren<Collider>();

        foreach (var col in cols)
        {
            // As triggers they still raise trigger events but no longer push against other
            // colliders while the wire is carried.
            col.isTrigger = true;
        }
    }

    private void EnableCollisions()
    {
        var cols = GetComponentsInChildren<Collider>();

        foreach (var col in cols)
        {
            col.isTrigger = false;
        }
    }
    #endregion Helper

    #region Screw Points //WSPoint

    public void RegisterWireScrewedPoint(WireScrewedPoint WSPoint)
    {
        // A null list is replaced with an empty one before the duplicate check.
        if (connectedWireScrewedPoints == null)
        {
            connectedWireScrewedPoints = new List<WireScrewedPoint>();
        }
        if (connectedWireScrewedPoints.Contains(WSPoint)) // Check if the list already contains this wire point
        {
            Debug.LogError("WireScrewedPoint already registered", gameObject);
            return; // Early out if the point is already registered
        }
        connectedWireScrewedPoints.Add(WSPoint);
    }


    public void UnregisterWireScrewedPoint(WireScrewedPoint WSPoint)
    {
        if (connectedWireScrewedPoints == null)
        {
            Debug.LogError("WireScrewedPoints is null.", gameObject);
            return;
        }
        if (!connectedWireScrewedPoints.Contains(WSPoint)) // Check if the list contains this wire point
        {
            Debug.LogError("WireScrewedPoint not registered", gameObject);
            return; // Early out if the point is not registered
        }
        connectedWireScrewedPoints.Remove(WSPoint);
    }
    #endregion Screw Points


    public void DisableVisuals()
    {
        // Only the direct children are toggled, not this object, so this component's OnDisable
        // does not run and no grab is released.
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(false);
        }
    }

    public void EnableVisuals()
    {
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(true);
        }
    }


    public void CutFromDispenser(Vector3 otherEndPos)
    {
        // Clearing the flag first lets ManageSnappedEnds react to snap changes from here on.
        isConnectedToDispenser = false;
        
        otherEnd.transform.position = otherEndPos;
        otherEnd.gameObject.SetActive(true);
        drawWireObj.SetActive(true);
        
        oneEndGrab.StayKinematicAfterGrab = false;
        otherEndGrab.StayKinematicAfterGrab = false;
        
        // oneEnd stays kinematic only while it is still held; the newly shown other end starts
        // free.
        oneEndRb.isKinematic = oneEndGrab.IsGrabbed;
        otherEndRb.isKinematic = false;

        // Seeding BothEndsGrabbed forces a change. Example: with oneEnd held and the other end
        // free, the state becomes OneEndGrabbed, and the other end and the body get
        // KinematicJoints toward oneEnd.
        grabState = WIREGRABSTATE.BothEndsGrabbed;
        ManageCableState();
    }

    private void WireBodyIsGrabbed()
    {
        // Grabbing the body takes over from the ends, so any held end is dropped before the state
        // is recomputed.
        if (oneEndGrab.IsGrabbed == true)
        { oneEndGrab.ReleaseFromInteractor(); }

        if (otherEndGrab.IsGrabbed == true)
        { otherEndGrab.ReleaseFromInteractor(); }
        
        
        ManageCableState();
    }

    private void OneEndGrab()
    {
        // A held other end is released only while it isn't snapped, so a snapped end plus a newly
        // grabbed end can yield BothEndsGrabbed.
        if (otherEndGrab.IsGrabbed == true && otherEndSnapped == false)
        { otherEndGrab.ReleaseFromInteractor(); }

        if (wireGrab.IsGrabbed == true)
        { wireGrab.ReleaseFromInteractor(); }
        
        
        ManageCableState();
    }

    private void OtherEndGrab()
    {
        if (oneEndGrab.IsGrabbed == true && oneEndSnapped == false)
        { oneEndGrab.ReleaseFromInteractor(); }

        if (wireGrab.IsGrabbed == true)
        { wireGrab.ReleaseFromInteractor(); }
        
        
        ManageCableState();
    }


    /// <summary>
    /// Branch order sets priority: a single held end wins over both, both over the body, else
    /// nothing is held. The state only counts as changed when the chosen state differs from the
    /// current one.
    /// </summary>
    private void ManageCableState()
    {
        var stateChanged = false;
        var oldState = grabState;
        var newState = WIREGRABSTATE.NoEndsGrabbed;

        // Example: oneEnd held, other end free and body held gives OneEndGrabbed; the
        // OneEndGrabbed branch below then releases the body.
        if (oneEndGrab.IsGrabbed != otherEndGrab.IsGrabbed)
        {
            newState = WIREGRABSTATE.OneEndGrabbed;
        }
        else if (oneEndGrab.IsGrabbed == true && otherEndGrab.IsGrabbed == true)
        {
            newState = WIREGRABSTATE.BothEndsGrabbed;
        }
        else if (wireGrab.IsGrabbed == true)
        {
            newState = WIREGRABSTATE.WireBodyGrabbed;
        }

        if (newState != grabState)
        {
            grabState = newState;
            stateChanged = true;
        }
        
        
        // Everything below, including the event, runs only on a change; re-evaluating to the same
        // state does nothing.
        if (stateChanged == true)
        {
            // If the wire was lying around on the ground like a noodle, update its visual rendering to look more like natural cable hanging down.
            if (oldState == WIREGRABSTATE.BothEndsGrabbed && oneEndSnapped == false && otherEndSnapped == false)
            {
                cable.Setup();
                cable.UpdateCable();
                cableCollider.UpdateCollider();

                UpdateWireBodyPhysics();
            }


            // Releases the parts that conflict with the new state.
            if (grabState == WIREGRABSTATE.OneEndGrabbed)
            {
                if (wireGrab.IsGrabbed == true)
                { wireGrab.ReleaseFromInteractor(); }
            }
            else if (grabState == WIREGRABSTATE.BothEndsGrabbed)
            {
                // With both ends held, the body colliders are removed. UpdateCollider rebuilds
                // them in the NoEndsGrabbed setup, and again when no end is snapped.
                cableCollider.RemoveColliders();
            }
            else if (grabState == WIREGRABSTATE.WireBodyGrabbed)
            {
                if (oneEndGrab.IsGrabbed == true)
                { oneEndGrab.ReleaseFromInteractor(); }

                if (otherEndGrab.IsGrabbed == true)
                { otherEndGrab.ReleaseFromInteractor(); }
            }

            

            // Joints are rebuilt from grabState after the releases above.
            UpdateCableDependencies();


            OnGrabStateChanged?.Invoke();
        }
    }


    private void UpdateCableDependencies()
    {
        // Old joints are destroyed first, so each state starts with no joints and only the joints
        // for grabState are added.
        ClearJoints();


        switch (grabState)
        {
            case WIREGRABSTATE.NoEndsGrabbed:
                // With nothing held, both ends are welded to the body with FixedJoints, so the
                // cable moves as one piece.
                oneEndFj = oneEnd.gameObject.AddComponent<FixedJoint>();
                oneEndFj.connectedBody = wireRB;

                otherEndFj = otherEnd.gameObject.AddComponent<FixedJoint>();
                otherEndFj.connectedBody = wireRB;

                cableCollider.UpdateCollider();
                break;
            
            case WIREGRABSTATE.OneEndGrabbed:
                // The held end is the target: the free end and the body follow its Rigidbody
                // through KinematicJoints.
                if (oneEndGrab.IsGrabbed == true)
                {
                    otherEndKj = otherEnd.gameObject.AddComponent<KinematicJoint>();
                    otherEndKj.targetRB = oneEndRb;

                    wireKj = drawWireObj.gameObject.AddComponent<KinematicJoint>();
                    wireKj.targetRB = oneEndRb;
                }
                else
                {
                    oneEndKj = oneEnd.gameObject.AddComponent<KinematicJoint>();
                    oneEndKj.targetRB = otherEndRb;

                    wireKj = drawWireObj.gameObject.AddComponent<KinematicJoint>();
                    wireKj.targetRB = otherEndRb;
                }
                break;
            
            case WIREGRABSTATE.WireBodyGrabbed:
                otherEndKj = otherEnd.gameObject.AddComponent<KinematicJoint>();
                otherEndKj.targetRB = wireRB;

                oneEndKj = oneEnd.gameObject.AddComponent<KinematicJoint>();
                oneEndKj.targetRB = wireRB;
                
                // The body is made kinematic here; within this class only ManageSnappedEnds sets
                // it back.
                wireRB.isKinematic = true;
                break;
            
            case WIREGRABSTATE.BothEndsGrabbed:
                // Only the body follows oneEnd, the other end gets no joint, and both ends are
                // made kinematic.
                wireKj = drawWireObj.gameObject.AddComponent<KinematicJoint>();
                wireKj.targetRB = oneEndRb;
                
                oneEndRb.isKinematic = true;
                otherEndRb.isKinematic = true;
                break;
        }
        
        UpdateWireBodyPhysics();
    }
    
    
    #region Snap Bedienkasten

    private void OneEndSnappedInteraction(SnapField snapField, Snappable snappable)
    {
        OneEndSnapChanged(true);
    }


    private void OneEndReleasedInteraction(SnapField snapField, Snappable snappable)
    {
        OneEndSnapChanged(false);
    }

    private void OtherEndSnappedInteraction(SnapField snapField, Snappable snappable)
    {
        OtherEndSnapChanged(true);
    }

    private void OtherEndReleasedInteraction(SnapField snapField, Snappable snappable)
    {
        OtherEndSnapChanged(false);
    }

    private void OneEndSnapChanged(bool newState)
    {
        oneEndSnapped = newState;
        ManageSnappedEnds();
    }


    private void OtherEndSnapChanged(bool newState)
    {
        otherEndSnapped = newState;
        ManageSnappedEnds();
    }

    
    private void ManageSnappedEnds()
    {
        // In dispenser mode only the snapped flags are stored and nothing else changes.
        if (isConnectedToDispenser == true)
            return;
        
        
        // The grab state is updated first, so the kinematic settings below override those applied
        // by UpdateCableDependencies.
        ManageCableState();


        // Example: with oneEnd snapped and the other end free, colliders are removed and all three
        // bodies become kinematic and stay so even after grabs.
        if (oneEndSnapped == true || otherEndSnapped == true)
        {
            cableCollider.RemoveColliders();

            wireRB.isKinematic = true;
            
            oneEndRb.isKinematic = true;
            otherEndRb.isKinematic = true;

            oneEndGrab.StayKinematicAfterGrab = true;
            otherEndGrab.StayKinematicAfterGrab = true;
            wireGrab.StayKinematicAfterGrab = true;
        }
        else
        {
            // Held ends keep their current kinematic setting.
            if (oneEndGrab.IsGrabbed == false)
            { oneEndRb.isKinematic = false; }

            if (otherEndGrab.IsGrabbed == false)
            { otherEndRb.isKinematic = false; }


            // Bedienkasten wires keep a kinematic body and keep the StayKinematicAfterGrab flags
            // set by the snapped branch.
            if (isBedienkastenWire == false)
            {
                wireRB.isKinematic = false;
                
                oneEndGrab.StayKinematicAfterGrab = false;
                otherEndGrab.StayKinematicAfterGrab = false;
                wireGrab.StayKinematicAfterGrab = false;
                
                wireRB.isKinematic = false;
            }

            cableCollider.UpdateCollider();

            UpdateWireBodyPhysics();
        }
    }

    /// <summary>
    /// Called after the collider set changes, so that centre of mass and inertia are recomputed
    /// from the current colliders.
    /// </summary>
    private void UpdateWireBodyPhysics()
    {
        wireRB.ResetCenterOfMass();
        wireRB.ResetInertiaTensor();
        
        oneEndRb.ResetInertiaTensor();
        otherEndRb.ResetInertiaTensor();
    }
    #endregion Snap Bedienkasten


    private void ClearJoints()
    {
        // All joint fields are checked, since any earlier state may have set any of them.
        if (oneEndFj != null)
            Destroy(oneEndFj);
        if (otherEndFj != null)
            Destroy(otherEndFj);
        if (wireFj != null)
            Destroy(wireFj);

        if (oneEndKj != null)
            Destroy(oneEndKj);
        if (otherEndKj != null)
            Destroy(otherEndKj);
        if (wireKj != null)
            Destroy(wireKj);
    }
}
