/*
 * Extends a snap field for wire ends, paired through sameScrewSnapField with a second field at the
 * same screw so the pair can be queried as one. Snapping and releasing set IsAttached on the wire
 * end. For fields flagged isBedienkastenWireSnapfield, they also turn the screw automatically when
 * VR mode is not active. The query methods report how the pair is occupied and which field of the
 * pair lacks a given object. They also report whether a wire runs from this pair to another pair.
 */
using System.Collections.Generic;
using Pritatec;
using UnityEngine;

public class SnapField_Wire : SnapField
{
    public WireScrewedPoint point;
    public SnapField_Wire sameScrewSnapField; //other snapfield, described from the same point of view as this snapfield
    public bool isBedienkastenWireSnapfield;
    [HideInInspector]
    public SpacesPortHelper SpacesPortHelper;

    protected override void SnapObject()
    {
        base.SnapObject();
        if(snappedObject != null) snappedObject.gameObject.GetComponentInChildren<WireEndController>().IsAttached = true;
        if (isBedienkastenWireSnapfield && !SpacesPortHelper.IsVRModeActive()) {
            point.screw.AutoRotateScrew();
        }
    }

    protected override void ReleaseObject()
    {
        if (snappedObject != null) snappedObject.gameObject.GetComponentInChildren<WireEndController>().IsAttached = false;
        base.ReleaseObject();
        if (isBedienkastenWireSnapfield && !SpacesPortHelper.IsVRModeActive()) {
            point.screw.AutoRotateScrew();
        }
    }

    public bool IsAnyObjectPlacedInAny()
    {
        if (snappedObject != null) return true;
        if (sameScrewSnapField != null && sameScrewSnapField.snappedObject != null) return true;
        return false;
    }

    public List<GameObject> getAllSnappedObjects()
    {
        List<GameObject> l = new List<GameObject>();
        if (snappedObject != null) l.Add(snappedObject.gameObject);
        if (sameScrewSnapField != null && sameScrewSnapField.snappedObject != null) l.Add(sameScrewSnapField.snappedObject.gameObject);
        return l;
    }

    public bool IsAnySnapfieldFree()
    {
        if (snappedObject == null) return true;
        if (sameScrewSnapField != null && sameScrewSnapField.snappedObject == null) return true;

        return false;
    }

    /// <summary>
    /// If the object sits in this field, the out value is the paired field, which is null when
    /// unpaired. If it sits in the paired field, the out value is this field. Both checks run, so a
    /// match in the paired field wins.
    /// </summary>
    public bool isObjectPlacedInAnySnapField(GameObject gameObject, out SnapField_Wire SnapfieldNotContainingObject)
    {
        bool out_val = false;
        SnapfieldNotContainingObject = null;
        if (snappedObject != null && snappedObject.gameObject == gameObject)
        {
            out_val = true;
            SnapfieldNotContainingObject = sameScrewSnapField;
        }
        if (sameScrewSnapField != null && sameScrewSnapField.snappedObject != null && sameScrewSnapField.snappedObject.gameObject == gameObject)
        {
            out_val = true;
            SnapfieldNotContainingObject = this;
        }

        return out_val;
    }

    /// <summary>
    /// Checks the wire end in this field, then the one in the paired field. Returns true at the
    /// first end whose other end lies in either field of Snapfield, handing back that end's
    /// OwnWire. wrongObjects is created when null.
    /// </summary>
    public bool isConnectedToOtherWireSnapfield(SnapField_Wire Snapfield, ref List<GameObject> wrongObjects, out WireController connectingWire)
    {
        if (wrongObjects == null) wrongObjects = new List<GameObject>();
        WireEndController temp = null;

        if (snappedObject != null)
        {
            snappedObject.TryGetComponent<WireEndController>(out temp);
            if (temp == null) Debug.Log(snappedObject.name + " WireENd is null!");
            else if (temp.OtherEnd == null) Debug.Log(temp.name + " OtherEnd is null!");
            else if (temp.OtherEnd.gameObject == null) Debug.Log(temp.OtherEnd.name + " GameObject is null!");


            SnapField_Wire t;
            if (temp != null && Snapfield.isObjectPlacedInAnySnapField(temp.OtherEnd.gameObject, out t))
            {
                connectingWire = temp.OwnWire;
                return true;
            }
            // An end that does not lead to Snapfield is recorded before the paired field is
            // checked. For example, if this end leads elsewhere and the paired end leads to
            // Snapfield, wrongObjects gains this end and the method still returns true.
            wrongObjects.Add(snappedObject.gameObject);
        }
        temp = null;
        if (sameScrewSnapField != null && sameScrewSnapField.snappedObject != null)
        {
            sameScrewSnapField.snappedObject.TryGetComponent<WireEndController>(out temp);
            if (temp == null) Debug.Log(sameScrewSnapField.snappedObject.name + " WireENd is null!");
            else if (temp.OtherEnd == null) Debug.Log(temp.name + " OtherEnd is null!");
            else if (temp.OtherEnd.gameObject == null) Debug.Log(temp.OtherEnd.name + " GameObject is null!");

            SnapField_Wire t;
            if (temp != null && Snapfield.isObjectPlacedInAnySnapField(temp.OtherEnd.gameObject, out t))
            {
                connectingWire = temp.OwnWire;
                return true;
            }

            wrongObjects.Add(sameScrewSnapField.snappedObject.gameObject);
        }
        connectingWire = null;
        return false;
    }

}
