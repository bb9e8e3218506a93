/*
 * Describes one wiring link as a set of cable meshes plus a wire color and answers questions about
 * it: an order-independent ID, whether it contains a given mesh or another link, and which mesh
 * still has to be connected. Mesh identity is loose, because a mesh and its twin count as the same
 * through IsEquivalentTo.
 */
using System;
using System.Linq;
using UnityEngine;

[Serializable]
public class CableConnection
{
    public CableMeshController[] cableMeshes;
    public WireController.WIRECOLOR cableColor;

    public string UniqueID
    {
        get
        {
            // Sorting the IDs makes the string independent of array order, e.g. meshes with IDs 34
            // and 12 give "12-34-Black" either way.
            var sortedIds = cableMeshes.Select(mesh => mesh.GetInstanceID().ToString()).OrderBy(id => id);
            return string.Join("-", sortedIds) + "-" + cableColor.ToString();
        }
    }

    public CableConnection(CableMeshController firstCableMesh, WireController.WIRECOLOR cableColor)
    {
        this.cableColor = cableColor;
        cableMeshes = new CableMeshController[] { firstCableMesh };
    }

    public CableConnection(CableMeshController firstCableMesh, CableMeshController secondCableMesh, WireController.WIRECOLOR cableColor)
    {
        this.cableColor = cableColor;
        cableMeshes = new CableMeshController[] { firstCableMesh, secondCableMesh };
    }

    public CableConnection(CableMeshController[] cableMeshes, WireController.WIRECOLOR cableColor)
    {
        this.cableColor = cableColor;
        this.cableMeshes = cableMeshes;
    }
    
    /// <summary>
    /// Builds a suggestion around the mesh GetMissingCableMeshController reports, paired with
    /// another free mesh when one exists and otherwise alone; it returns null when nothing is
    /// missing.
    /// </summary>
    public CableConnection SuggestMissingConnection()
    {
        CableConnection suggestion = null;
        
        CableMeshController missingMeshController = GetMissingCableMeshController();
        if (missingMeshController != null)
        {
            CableMeshController otherMeshController = GetFreeMeshController(missingMeshController);
            if (otherMeshController != null)
            {
                suggestion = new CableConnection(missingMeshController, otherMeshController, cableColor);
            }
            else
            {
                suggestion = new CableConnection(missingMeshController, cableColor);
            }
        }

        return suggestion;
    }

    public bool IsContainingMesh(CableMeshController cableMesh)
    {
        foreach (var mesh in cableMeshes)
        {
            if (mesh != null && mesh.IsEquivalentTo(cableMesh)) return true;
        }

        return false;
    }

    /// <summary>
    /// True when every mesh of other matches some mesh here, ignoring order and any extra meshes
    /// here, so an other with an empty array yields true.
    /// </summary>
    public bool IsContainingConnection(CableConnection other)
    {
        if (other == null) return false;

        foreach (var otherMesh in other.cableMeshes)
        {
            bool isContainingMesh = false;
            foreach (var mesh in cableMeshes)
            {
                if (mesh.IsEquivalentTo(otherMesh))
                {
                    isContainingMesh = true;
                    break;
                }
            }

            if (!isContainingMesh)
            {
                return false;
            }
        }

        return true;
    }

    private CableMeshController GetMissingCableMeshController()
    {
        if (cableMeshes == null || cableMeshes.Length == 0)
        {
            return null;
        }

        // A mesh with neither itself nor its twin showing is returned at once; meshes where
        // exactly one of the pair shows are counted, and only more than two of them, e.g. three,
        // yield a free mesh from the whole connection.
        int halfConnectedCount = 0;
        CableMeshController halfConnectedCableMesh = null;
        foreach (var mesh in cableMeshes)
        {
            if (mesh != null && !mesh.isAnyConnected())
            {
                return mesh;
            }

            if (mesh.isSelfConnected() != mesh.isTwinConnected())
            {
                halfConnectedCount++;
                halfConnectedCableMesh = GetFreeMeshController();
            }
        }

        if (halfConnectedCount > 2)
        {
            return halfConnectedCableMesh;
        }

        return null;
    }

    /// <summary>
    /// Asks each mesh in order for whichever of itself or its twin is not showing, skipping
    /// excludedController so the suggestion's second mesh differs from its first.
    /// </summary>
    private CableMeshController GetFreeMeshController(CableMeshController excludedController = null)
    {
        foreach (var mesh in cableMeshes)
        {
            CableMeshController controller = mesh.GetFreeMeshController();

            if (controller != null && controller != excludedController)
            {
                return controller;
            }
        }

        return null;
    }
}
