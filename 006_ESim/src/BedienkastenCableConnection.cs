/*
 * Checks one expected cable hookup between one or two wire snap points and, when it is not right,
 * reports why through three out parameters: objects in the wrong place, a screw to point the user
 * at, and objects with the wrong wire color. The check first looks for the expected one-ended
 * cable in connection1, then in connection2, and the branch taken decides which side must also
 * hold the matching wire end. If the cable is in neither, it falls through to a general diagnosis
 * that always returns false.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class BedienkastenCableConnection
{
    public GameObject correctOneEndedCable;
    public SnapField_Wire connection1;
    public SnapField_Wire connection2;
    public WireController.WIRECOLOR cableColor;


    /// <summary>
    /// Checks the Cable-Context for the Connection. Returns true if the connection is correct.
    /// </summary>
    public bool isConnectionCorrect(out List<GameObject> wrongPlacedObjects, out ScrewBehaviour missingScrew, out List<GameObject> wrongColoredObjects)
    {
        // All outputs are set up front, so every return path hands back non-null lists and, unless
        // a screw is named, a null screw.
        wrongPlacedObjects = new List<GameObject>();
        wrongColoredObjects = new List<GameObject>();
        missingScrew = null;
        SnapField_Wire sameScrewSnapfield = null;

        //Überprüfen, ob in "Connection 1" das richtige OneEnded- oder TwoEndet-Cable drinliegt.
        if (connection1.isObjectPlacedInAnySnapField(correctOneEndedCable, out sameScrewSnapfield))
        {
            //Wenn die zugehörige "2te Connection" null ist, heißt dies, dass lediglich das richtige OneEnded-Cable im Snapfield liegen muss.
            if (connection2 == null)
            {
                //Jedoch muss überprüft werden, ob es sich im Snapfield im Bedienkasten befindet.
                if(sameScrewSnapfield != null)
                {
                    // With only one connection, the snap field sharing the cable's screw must stay
                    // empty, and anything in it counts as wrongly placed.
                    if (sameScrewSnapfield.snappedObject != null)
                    {
                        wrongPlacedObjects.Add(sameScrewSnapfield.snappedObject.gameObject);
                        return false;
                    }
                }

                return true;
            }
            else
            {
                if (sameScrewSnapfield == null)
                {
                    Debug.LogError(connection1.name + " is supposed to take 2 Cables, but has no sameScrewSnapfield.");
                }

                // For a two-point hookup the shared-screw field must hold a wire end; while it is
                // empty, that field's screw is reported as the missing step.
                if(sameScrewSnapfield.snappedObject == null)
                {
                    missingScrew = sameScrewSnapfield.point.screw;
                    return false;
                }

                WireEndController snappedWireEnd;

                if (!sameScrewSnapfield.snappedObject.TryGetComponent<WireEndController>(out snappedWireEnd))
                {
                    wrongPlacedObjects.Add(sameScrewSnapfield.snappedObject.gameObject);
                    return false;
                }

                // The wire whose end sits at connection1 must have its other end in connection2,
                // and only then is its color compared with cableColor, so a correct route with a
                // wrong color is reported as miscolored rather than misplaced.
                if (connection2.isObjectPlacedInAnySnapField(snappedWireEnd.OtherEnd.gameObject, out sameScrewSnapfield))
                {
                    if(snappedWireEnd.OwnWire.WireColor != cableColor)
                    {
                        wrongColoredObjects.Add(snappedWireEnd.gameObject);
                        return false;
                    }
                    return true;
                }

                wrongPlacedObjects.Add(snappedWireEnd.OtherEnd.gameObject);
                return false;
            }
        }
        else if (connection2 != null && connection2.isObjectPlacedInAnySnapField(correctOneEndedCable, out sameScrewSnapfield))
        {
            // Mirrors the branch above with the two connections swapped, for when the expected
            // cable was placed at connection2.
            if(connection1 == null)
            {
                if(sameScrewSnapfield != null)
                {
                    if (sameScrewSnapfield.snappedObject != null)
                    {
                        wrongPlacedObjects.Add(sameScrewSnapfield.snappedObject.gameObject);
                        return false;
                    }
                }
            }

            if (sameScrewSnapfield == null)
            {
                Debug.LogError(connection2.name + " is supposed to take 2 Cables, but has no sameScrewSnapfield.");
            }

            if (sameScrewSnapfield.snappedObject == null)
            {
                missingScrew = sameScrewSnapfield.point.screw;
                return false;
            }

            WireEndController snappedWireEnd;

            if (!sameScrewSnapfield.snappedObject.TryGetComponent<WireEndController>(out snappedWireEnd))
            {
                wrongPlacedObjects.Add(sameScrewSnapfield.snappedObject.gameObject);
                return false;
            }

            if(connection1.isObjectPlacedInAnySnapField(snappedWireEnd.OtherEnd.gameObject, out sameScrewSnapfield))
            {
                if (snappedWireEnd.OwnWire.WireColor != cableColor)
                {
                    wrongColoredObjects.Add(snappedWireEnd.gameObject);
                    return false;
                }
                return true;
            }
            wrongPlacedObjects.Add(snappedWireEnd.OtherEnd.gameObject);
            return false;
        }

        // Neither connection holds the expected cable, so connection1's screw is named while it
        // has a free field, otherwise connection2's.
        if (connection1.IsAnySnapfieldFree())
        {
            missingScrew = connection1.point.screw;
        }
        else if (connection2 != null)
        {
            missingScrew = connection2.point.screw;
        }

        // With one connection, everything snapped there is wrong; otherwise the two connections
        // are compared, wrongPlacedObjects is passed by ref so the callee can fill it, and a
        // linked wire of the wrong color is flagged by its first end.
        if (connection2 == null && connection1.IsAnyObjectPlacedInAny())
        {
            wrongPlacedObjects = connection1.getAllSnappedObjects();
        }
        else
        {
            WireController otherEndWire;
            if(connection1.isConnectedToOtherWireSnapfield(connection2, ref wrongPlacedObjects, out otherEndWire))
            {
                if(otherEndWire.WireColor != cableColor)
                {
                    wrongColoredObjects.Add(otherEndWire.OneEnd.gameObject);
                }
            }
        }

        return false;
    }
}
