/*
 * Replaces a wire's own visuals with prebuilt cable meshes once the wire sits in this screw point
 * and its ends are attached, and reverses that when the wire leaves or, in VR mode, any end is
 * loose. WireScrewedPoint events drive UpdateCableMeshState, which picks ActivateCableMeshes or
 * DeactivateCableMeshes. Activation collects the CableMeshController from each connected point's
 * handler, shows those meshes, links hover highlighting between the two twins and reports the pair
 * to CorrectCableingStateManager. Deactivation clears wire and controller state on every connected
 * handler and removes the pair again. The public manager fields must be assigned before these
 * paths run.
 */
using Pritatec;
using UnityEngine;

/// <summary>
/// OnEnable fetches WireScrewedPoint with GetComponent and uses it at once, so this attribute keeps
/// that component present.
/// </summary>
[RequireComponent(typeof(WireScrewedPoint))]
public class CableMeshHandler : MonoBehaviour
{
    [SerializeField] private GameObject cableMesh;
    private WireScrewedPoint wireScrewedPoint;

    /// <summary>
    /// The first connected point's mesh controller lands here and each later one in
    /// meshController2, so with more than two connected points the last one wins.
    /// </summary>
    private CableMeshController meshController1;
    private CableMeshController meshController2;
    /// <summary>
    /// The WireController last found snapped here; DeactivateCableMeshes on any handler of the same
    /// wire sets it back to null.
    /// </summary>
    private WireController wire;
    [HideInInspector] public DesktopCabelingManager DesktopCabelingManager;
    [HideInInspector] public SpacesPortHelper SpacesPortHelper;
    [HideInInspector] public CableManager CableManager;
    [HideInInspector] public CorrectCableingStateManager CorrectCableingStateManager;


    private void OnEnable()
    {
        wireScrewedPoint = GetComponent<WireScrewedPoint>();

        // Removing before adding keeps one subscription per event when the component is disabled
        // and enabled again.
        wireScrewedPoint.OnWireFixedChanged -= UpdateCableMeshState;
        wireScrewedPoint.OnCablePlacedInTwoCableScrew.RemoveListener(UpdateCableMeshState);

        wireScrewedPoint.OnWireFixedChanged += UpdateCableMeshState;
        wireScrewedPoint.OnCablePlacedInTwoCableScrew.AddListener(UpdateCableMeshState);
    }

    private void OnDisable()
    {
        wireScrewedPoint.OnWireFixedChanged -= UpdateCableMeshState;
        wireScrewedPoint.OnCablePlacedInTwoCableScrew.RemoveListener(UpdateCableMeshState);
    }

    /// <summary>
    /// There are three cases: nothing snapped but a wire remembered hides the meshes; nothing
    /// snapped and no wire does nothing; a snapped wire is checked further. Example: a wire on two
    /// points, one not fixed, in VR mode, is deactivated; outside VR mode the same wire is
    /// activated, because the fixed check only applies in VR mode.
    /// </summary>
    public void UpdateCableMeshState()
    {
        //if no cable is snapped, deactivate cable mesh
        if (wireScrewedPoint.wireSnapfield.snappedObject == null && wire != null)
        {
            DeactivateCableMeshes(wire);
        }
        //if a cable is snapped
        else if (wireScrewedPoint.wireSnapfield.snappedObject != null)
        {
            // The snapped object can be a child of the wire, so the controller is searched upward
            // through the parents.
            wire = wireScrewedPoint.wireSnapfield.snappedObject.gameObject.GetComponentInParent<WireController>();

            if (wire == null)
            {
                Debug.LogError(
                    "No WireController found in the hirarchy of " + wireScrewedPoint.wireSnapfield.snappedObject.name,
                    gameObject);
                return;
            }

            //if cable is connected to less than two screw points deactivate cable mesh
            if (wire.connectedWireScrewedPoints.Count < 2)
            {
                DeactivateCableMeshes(wire);
            }
            //else if the wire is screwed at both ends, the cable mesh can be activated
            else
            {
                //loop through all connected wire points to check if all ends are fixed.
                //this check should not be solved with unity events since use of priorities
                //is necessary here
                foreach (var connectedWireScrewedPoint in wire.connectedWireScrewedPoints)
                {
                    // A single loose end in VR mode is enough to hide the meshes of the whole
                    // wire.
                    if (!connectedWireScrewedPoint.IsWireFixed && SpacesPortHelper.IsVRModeActive())
                    {
                        //if wire are not transparent anymore the mesh has to be deactivated; this happens
                        //if any screw is not fastened; the mesh must not be activated
                        DeactivateCableMeshes(wire);
                        return;
                    }
                }

                ActivateCableMeshes(wire);
            }
        }
    }

    /// <summary>
    /// Runs once per update that finds the wire attached, so the same wire can be activated several
    /// times; the remove-then-add listener pairs below keep the hover links single.
    /// </summary>
    private void ActivateCableMeshes(WireController wire)
    {
        Debug.Log("Activating and registering Cable meshes: " + wire.name, gameObject);

        foreach (var connectedWireScrewedPoint in wire.connectedWireScrewedPoints)
        {
            connectedWireScrewedPoint.TryGetComponent(out CableMeshHandler otherMeshHandler);

            if (otherMeshHandler == null)
                Debug.LogError("CableMeshHandler not found on " + connectedWireScrewedPoint.name,
                    connectedWireScrewedPoint.gameObject);

            //register cable meshes to the mesh controllers
            if (meshController1 == null)
            {
                // The controller comes from the other handler's cableMesh, and this handler
                // registers itself on it, so each twin learns which handler owns the pair.
                otherMeshHandler.cableMesh.TryGetComponent(out CableMeshController cableMeshController);
                meshController1 = cableMeshController;
                meshController1.RegisterHandler(this);
            }
            else
            {
                otherMeshHandler.cableMesh.TryGetComponent(out CableMeshController cableMeshController);
                meshController2 = cableMeshController;
                meshController2.RegisterHandler(this);
            }

            //activate cable meshes of both screw points, since a function is called on this script
            if (otherMeshHandler != null) otherMeshHandler.SetCableMeshActive(true, wire);
        }

        //add highlight of twin mesh to interactions with mesh controllers
        meshController1.grabbable.OnHoverStartEvent
            .RemoveListener(meshController2.HighlightCableMesh);
        meshController1.grabbable.OnHoverEndEvent
            .RemoveListener(meshController2.UnHighlightCableMesh);
        meshController1.grabbable.OnHoverStartEvent
            .AddListener(meshController2.HighlightCableMesh);
        meshController1.grabbable.OnHoverEndEvent
            .AddListener(meshController2.UnHighlightCableMesh);
        meshController2.grabbable.OnHoverStartEvent
            .RemoveListener(meshController1.HighlightCableMesh);
        meshController2.grabbable.OnHoverEndEvent
            .RemoveListener(meshController1.UnHighlightCableMesh);
        meshController2.grabbable.OnHoverStartEvent
            .AddListener(meshController1.HighlightCableMesh);
        meshController2.grabbable.OnHoverEndEvent
            .AddListener(meshController1.UnHighlightCableMesh);

        // Every activation passes the current pair on; AddConnection replaces any earlier entries
        // for these meshes.
        CorrectCableingStateManager.AddConnection(meshController1, meshController2, wire);
    }

    public void DeactivateCableMeshes(WireController wire)
    {
        // The loop below nulls the controllers on every connected handler, this one included when
        // it is connected, so the pair is copied first for RemoveConnection.
        var meshController1Tmp = meshController1;
        var meshController2Tmp = meshController2;

        Debug.Log("Deactivaing cable meshes: " + wire.name, gameObject);

        foreach (var connectedScrewPoint in wire.connectedWireScrewedPoints)
        {
            var connectedMeshHandler = connectedScrewPoint.GetComponent<CableMeshHandler>();
            if (connectedMeshHandler != null)
            {
                connectedMeshHandler.SetCableMeshActive(false, wire);

                //remove highlight of twin mesh to interactions with mesh controllers
                if (connectedMeshHandler.meshController1 != null)
                {
                    // The hover links were added both ways in ActivateCableMeshes, so both
                    // directions are unlinked here.
                    connectedMeshHandler.meshController1.grabbable.OnHoverStartEvent
                        .RemoveListener(connectedMeshHandler.meshController2.HighlightCableMesh);
                    connectedMeshHandler.meshController1.grabbable.OnHoverEndEvent
                        .RemoveListener(connectedMeshHandler.meshController2.UnHighlightCableMesh);
                }

                if (connectedMeshHandler.meshController2 != null)
                {
                    connectedMeshHandler.meshController2.grabbable.OnHoverStartEvent
                        .RemoveListener(connectedMeshHandler.meshController1.HighlightCableMesh);
                    connectedMeshHandler.meshController2.grabbable.OnHoverEndEvent
                        .RemoveListener(connectedMeshHandler.meshController1.UnHighlightCableMesh);
                }

                // If this handler never held controllers, the first connected handler that did
                // supplies the pair to remove.
                if (meshController1Tmp == null && connectedMeshHandler.meshController1 != null)
                {
                    meshController1Tmp = connectedMeshHandler.meshController1;
                    meshController2Tmp = connectedMeshHandler.meshController2;
                }

                connectedMeshHandler.wire = null;
                connectedMeshHandler.meshController1 = null;
                connectedMeshHandler.meshController2 = null;
            }
            else
            {
                Debug.LogError("CableMeshHandler not found on " + connectedScrewPoint.name,
                    connectedScrewPoint.gameObject);
            }
        }

        // RemoveConnection ignores null arguments, so a wire that never got meshes passes through
        // here unchanged.
        CorrectCableingStateManager.RemoveConnection(meshController1Tmp, meshController2Tmp);
    }

    private void SetCableMeshActive(bool active, WireController wire)
    {
        // The material is set from the wire colour only when showing, so a mesh that is shown
        // again picks up the current colour.
        if (active) cableMesh.GetComponent<Renderer>().material = CableManager.GetWireMaterial(wire.WireColor);

        cableMesh.SetActive(active);
        // The wire's own visuals are switched to the opposite state of the mesh.
        SetWireVisualsActive(!active, wire);
    }

    private static void SetWireVisualsActive(bool active, WireController wire)
    {
        if (active)
        {
            wire.EnableVisuals();
        }
        else
        {
            wire.DisableVisuals();
        }
    }

    /// <summary>
    /// Returns the mesh controller of cable mesh twin of the screw point
    /// </summary>
    /// <param name="meshController"></param>
    /// <returns></returns>
    public CableMeshController GetOtherMeshController(CableMeshController meshController)
    {
        // A controller that is neither registered twin yields null.
        if (meshController == meshController1) return meshController2;
        if (meshController == meshController2) return meshController1;
        return null;
    }

    public void DespawnCable()
    {
        // Nothing happens outside removal mode or when no wire is remembered.
        if (DesktopCabelingManager.RemovalModeEnabled)
        {
            if (wire == null)
            {
                return;
            }

            foreach (var wireScrewedPoint in wire.connectedWireScrewedPoints)
            {
                // AutoRotateScrew is called only on screws that report themselves tightly screwed.
                if (wireScrewedPoint.screw.IsTightlyScrewed)
                {
                    wireScrewedPoint.screw.AutoRotateScrew();
                }
            }

            // DeactivateCableMeshes sets wire to null on each connected handler, this one
            // included, so the object to destroy is kept in a local first.
            var w = wire;
        
            DeactivateCableMeshes(wire);
            Destroy(w.gameObject);
        }
    }
}
