/*
 * Ties a wire snap point to a screw. Placing a wire enables the screw, registers this point with
 * the wire's WireController and highlights the screw. Tightening or disabling the screw locks the
 * snapfield and marks the wire fixed, while loosening it unlocks the snapfield. For a Bedienkasten
 * snapfield outside VR mode, the screw is ignored and the wire counts as fixed as soon as it is in
 * place. When a point shares its screw with a second snapfield, highlighting and unregistering are
 * handled so the shared screw is not cleared while the other wire still needs it.
 * OnWireFixedChanged fires only when the fixed state really changes.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// A wire placement point whose wire is held in place by a screw.
/// </summary>
public class WireScrewedPoint : WirePlacementPoint
{
    public ScrewBehaviour screw;
    public UnityEvent OnCablePlacedInTwoCableScrew;

    [HideInInspector]
    public SpacesPortHelper SpacesPortHelper;

    protected override void OnEnable()
    {
        // Removing each listener before adding it means a repeated OnEnable leaves each handler
        // subscribed once, not twice.
        screw.OnTightlyScrewed.RemoveListener(ManageFixedWireBool);
        screw.OnLooselyScrewed.RemoveListener(ManageFixedWireBool);
        screw.OnScrewIsActiveChanged.RemoveListener(ManageFixedWireBool);
        wireSnapfield.OnItemPlaced.RemoveListener(RegisterWireScrewedPoint);
        wireSnapfield.OnItemRemoved.RemoveListener(UnRegisterWireScrewedPoint);

        screw.OnTightlyScrewed.AddListener(ManageFixedWireBool);
        screw.OnLooselyScrewed.AddListener(ManageFixedWireBool);
        screw.OnScrewIsActiveChanged.AddListener(ManageFixedWireBool);
        wireSnapfield.OnItemPlaced.AddListener(RegisterWireScrewedPoint);
        wireSnapfield.OnItemRemoved.AddListener(UnRegisterWireScrewedPoint);
    }

    void Start()
    {
        // Start runs after the first OnEnable. It clears the fixed state and gives the snapfield a
        // back reference to this point.
        isWireFixed = false;
        wireSnapfield.point = this;
    }

    protected override void OnDisable()
    {
        screw.OnTightlyScrewed.RemoveListener(ManageFixedWireBool);
        screw.OnLooselyScrewed.RemoveListener(ManageFixedWireBool);
        screw.OnScrewIsActiveChanged.RemoveListener(ManageFixedWireBool);
        wireSnapfield.OnItemPlaced.RemoveListener(RegisterWireScrewedPoint);
        wireSnapfield.OnItemRemoved.RemoveListener(UnRegisterWireScrewedPoint);
    }

    /// <summary>
    /// Locks or unlocks the snapped wire depending on the screw state and updates the fixed state.
    /// </summary>
    public void ManageFixedWireBool()
    {
        // Outside VR on a Bedienkasten snapfield, the fixed state follows placement alone; the
        // screw and lock are left untouched.
        if (wireSnapfield.isBedienkastenWireSnapfield && !SpacesPortHelper.IsVRModeActive())
        {
            if (wireSnapfield.IsItemInPlace)
            {
                Debug.Log("WireScrewedPoint: ManageFixedWireBool: Wire is fixed", gameObject);
                SetWireIsFixed();
                return;
            }

            Debug.Log("WireScrewedPoint: ManageFixedWireBool: Wire is not fixed", gameObject);
            SetWireIsNotFixed();
            return;
        }

        Debug.Log("ManageFixedWireBool: " + name, gameObject);

        // A disabled screw is handled like a tight one, so the snapfield still locks.
        if (screw.IsTightlyScrewed || !screw.IsScrewEnabled)
        {
            // The wire stops being grabbable while locked. It is set fixed only if it actually
            // sits in place; otherwise the fixed state is left as it was.
            if (wireSnapfield.snappedObject != null)
                wireSnapfield.snappedObject.IsInteractable = false;

            wireSnapfield.IsLocked = true;

            if (wireSnapfield.IsItemInPlace)
            {
                Debug.Log("WireScrewedPoint: ManageFixedWireBool: Wire is fixed", gameObject);
                SetWireIsFixed();
            }
        }
        else
        {
            // After loosening, only VR mode lets the wire be grabbed again. Outside VR it stays
            // non-interactable even though the snapfield unlocks.
            if (SpacesPortHelper.IsVRModeActive())
            {
                if (wireSnapfield.snappedObject != null)
                    wireSnapfield.snappedObject.IsInteractable = true;
            }
            else if (wireSnapfield.snappedObject != null)
            {
                wireSnapfield.snappedObject.IsInteractable = false;
            }

            wireSnapfield.IsLocked = false;
            Debug.Log("WireScrewedPoint: ManageFixedWireBool: Wire is not fixed", gameObject);
            SetWireIsNotFixed();
        }
    }

    void RegisterWireScrewedPoint()
    {
        // The screw can be turned only once a wire has been placed.
        screw.enabled = true;

        // The controller is looked up in the parents of the snapped wire. Each of its screwed
        // points that shares a screw with a second snapfield then raises
        // OnCablePlacedInTwoCableScrew.
        var wireController = wireSnapfield.snappedObject.gameObject.GetComponentInParent<WireController>();
        wireController.RegisterWireScrewedPoint(this);

        foreach (var point in wireController.connectedWireScrewedPoints)
        {
            if (point.wireSnapfield.sameScrewSnapField != null)
                point.OnCablePlacedInTwoCableScrew?.Invoke();
        }

        // Outside VR, a shared-screw point does not highlight its screw on placement.
        if (!SpacesPortHelper.IsVRModeActive() && wireSnapfield.sameScrewSnapField != null)
            return;

        screw.GetComponent<HighlightController>().MarkObject();
    }

    void UnRegisterWireScrewedPoint()
    {
        Debug.Log("Unregistering CableScrewedPoint", gameObject);

        // In VR with a shared screw, only the removed wire is unregistered. The screw stays
        // enabled, and its highlight is cleared only when the other snapfield on the same screw is
        // empty too.
        if (SpacesPortHelper.IsVRModeActive() && wireSnapfield.sameScrewSnapField != null && wireSnapfield.prevSnappedObject != null)
        {
            wireSnapfield.prevSnappedObject.gameObject.GetComponentInParent<WireController>()?.UnregisterWireScrewedPoint(this);

            if (wireSnapfield.sameScrewSnapField.snappedObject == null)
                screw.GetComponent<HighlightController>().UnmarkObject();

            return;
        }

        // In every other case, the wire that was just removed is unregistered, and the screw loses
        // its highlight and is disabled until another wire is placed.
        if (wireSnapfield != null && wireSnapfield.prevSnappedObject != null)
            wireSnapfield.prevSnappedObject.gameObject.GetComponentInParent<WireController>()?.UnregisterWireScrewedPoint(this);

        screw.GetComponent<HighlightController>().UnmarkObject();
        screw.enabled = false;
    }

    protected override void SetWireIsFixed()
    {
        // The event fires only on a false-to-true change, so repeated screw events do not raise it
        // again.
        if (!isWireFixed)
        {
            Debug.Log("Setting isWireFixed to " + true + " on " + name, gameObject);
            isWireFixed = true;
            OnWireFixedChanged?.Invoke();
        }

        if (wireSnapfield.snappedObject == null)
            return;

        // A fixed wire needs no more screwing, so the screw highlight is cleared.
        screw.GetComponent<HighlightController>().UnmarkObject();
    }

    protected override void SetWireIsNotFixed()
    {
        if (isWireFixed)
        {
            Debug.Log("Setting isWireFixed to " + false + " on " + name, gameObject);
            isWireFixed = false;
            OnWireFixedChanged?.Invoke();
        }

        if (wireSnapfield.snappedObject == null)
            return;

        // With a wire present, the screw is highlighted as needing tightening, except for a
        // shared-screw point outside VR mode.
        if (!SpacesPortHelper.IsVRModeActive() && wireSnapfield.sameScrewSnapField != null)
            return;

        screw.GetComponent<HighlightController>().MarkObject();
    }
}
