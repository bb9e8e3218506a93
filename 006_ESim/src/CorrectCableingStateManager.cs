/*
 * Tracks which cable meshes are joined by which wire colour and compares that against an expected
 * list picked by the test flag or the difficulty. currentConnections maps each of a pair's two
 * meshes to the same CableConnection, so every live connection appears under two keys.
 * AddConnection and RemoveConnection keep that map current as CableMeshHandler shows and hides
 * meshes. TestCorrectness fires one of two events, while ShowWrongConnections and
 * ShowMissingConnections change materials on the meshes. Awake hands itself to every
 * CableMeshController and CableMeshHandler in the scene, inactive ones too.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

public class CorrectCableingStateManager : MonoBehaviour
{
    public DifficultyManager _difficultyManager;
    public bool useTestConnections;
    public Material wrongConnectionMaterial;
    public Material missingConnectionMaterial;
    public Material wrongColorMaterial;
    public UnityEvent everythingCorrect;
    public UnityEvent somethingWrong;

    public List<CableConnection> correctConnectionsEasy;
    public List<CableConnection> correctConnectionsHard;
    public List<CableConnection> testConnections;
    /// <summary>
    /// Created in Start, so connections added before Start runs find it null.
    /// </summary>
    public Dictionary<CableMeshController, CableConnection> currentConnections;
    /// <summary>
    /// Meshes set to the missing look, kept so resetMarkedMissingMeshes can undo exactly those.
    /// </summary>
    private List<CableMeshController> markedMissingMeshes;

    private void Awake()
    {
        var cableMeshControllerList = FindObjectsOfType<CableMeshController>(true);
        foreach (var cableMeshController in cableMeshControllerList)
        {
            cableMeshController.CorrectCableingStateManager = this;
        }
        
        var cableMeshHandlerList = FindObjectsOfType<CableMeshHandler>(true);
        foreach (var cableMeshHandler in cableMeshHandlerList)
        {
            cableMeshHandler.CorrectCableingStateManager = this;
        }
    }

    void Start()
    {
        currentConnections = new Dictionary<CableMeshController, CableConnection>();
        markedMissingMeshes = new List<CableMeshController>();
    }

    public void AddConnection(CableMeshController cableMesh1, CableMeshController cableMesh2, WireController wire)
    {
        //make sure these cable meshes are no longer marked as missing
        markedMissingMeshes.Remove(cableMesh1.UpdateMissingTwinMeshes(wire.WireColor));
        markedMissingMeshes.Remove(cableMesh2.UpdateMissingTwinMeshes(wire.WireColor));

        var newCon = new CableConnection(cableMesh1, cableMesh2, wire.WireColor);
        // An old connection on this mesh is dropped under all its keys so its former partner does
        // not keep a stale entry. Example: A–B exists and A–C arrives: A and B are removed, then A
        // and C point to the new connection and B has no entry.
        if (currentConnections.TryGetValue(cableMesh1, out var con1))
        {
            foreach (var m in con1.cableMeshes)
            {
                currentConnections.Remove(m);
            }

            currentConnections[cableMesh1] = newCon;
        }
        else
        {
            currentConnections.Add(cableMesh1, newCon);
        }

        if (currentConnections.TryGetValue(cableMesh2, out var con2))
        {
            foreach (var m in con2.cableMeshes)
            {
                currentConnections.Remove(m);
            }

            currentConnections[cableMesh2] = newCon;
        }
        else
        {
            currentConnections.Add(cableMesh2, newCon);
        }
    }

    /// <summary>
    /// Either argument may be null; each found connection is removed under all of its mesh keys.
    /// </summary>
    public void RemoveConnection(CableMeshController cableMesh1, CableMeshController cableMesh2)
    {
        if (cableMesh1 != null && currentConnections.TryGetValue(cableMesh1, out var con1))
        {
            foreach (var m in con1.cableMeshes)
            {
                currentConnections.Remove(m);
            }
        }

        if (cableMesh2 != null && currentConnections.TryGetValue(cableMesh2, out var con2))
        {
            foreach (var m in con2.cableMeshes)
            {
                currentConnections.Remove(m);
            }
        }
    }

    public void TestCorrectness()
    {
        var wrong = GetWrongConnections(out var wrongColored);
        var tooMany = GetTooManyConnections();
        var missing = GetMissingConnections();

        // Success needs all four lists empty; only then are missing marks cleared before
        // everythingCorrect fires.
        if (wrong.Count == 0 && wrongColored.Count == 0 && tooMany.Count == 0 && missing.Count == 0)
        {
            resetMarkedMissingMeshes();
            everythingCorrect.Invoke();
        }
        else
        {
            somethingWrong.Invoke();
        }
    }

    /// <summary>
    /// Materials are only set, never restored, here; wrong-colour meshes are painted last, so on a
    /// mesh found in both groups wrongColorMaterial wins.
    /// </summary>
    public void ShowWrongConnections()
    {
        var tooManyConnections = GetTooManyConnections();
        var wrong = GetWrongConnections(out var wrongColored);

        foreach (var tooMany in tooManyConnections)
        {
            foreach (var cableMesh in tooMany.cableMeshes)
            {
                cableMesh.MeshRenderer.material = wrongConnectionMaterial;
            }
        }

        foreach (var wrongCon in wrong)
        {
            foreach (var cableMesh in wrongCon.cableMeshes)
            {
                cableMesh.MeshRenderer.material = wrongConnectionMaterial;
            }
        }

        foreach (var wrongCol in wrongColored)
        {
            foreach (var cableMesh in wrongCol.cableMeshes)
            {
                cableMesh.MeshRenderer.material = wrongColorMaterial;
            }
        }
    }

    public void ShowMissingConnections()
    {
        resetMarkedMissingMeshes();

        var missingConnections = GetMissingConnections();

        foreach (var missingConnection in missingConnections)
        {
            foreach (var cableMesh in missingConnection.cableMeshes)
            {
                // An active mesh that is not already marked gets its twin marked instead;
                // otherwise the mesh itself gets the missing look.
                if (cableMesh.gameObject.activeInHierarchy && cableMesh.MeshRenderer.sharedMaterial != missingConnectionMaterial)
                {
                    cableMesh.TwinCableMeshController.SetMeshAsMissing(true);
                    markedMissingMeshes.Add(cableMesh.TwinCableMeshController);
                }
                else
                {
                    cableMesh.SetMeshAsMissing(true);
                    markedMissingMeshes.Add(cableMesh);
                }
            }
        }
    }

    private void resetMarkedMissingMeshes()
    {
        foreach (var mesh in markedMissingMeshes)
        {
            mesh.SetMeshAsMissing(false);
        }

        markedMissingMeshes.Clear();
    }

    private List<CableConnection> GetWrongConnections(out List<CableConnection> wrongColoredConnections)
    {
        // The test list overrides the difficulty; otherwise easy mode picks the easy list and
        // anything else the hard list.
        var correctConnections = useTestConnections
            ? testConnections
            : _difficultyManager.IsEasyModeActive
                ? correctConnectionsEasy
                : correctConnectionsHard;

        var wrongConnections = new List<CableConnection>();

        wrongColoredConnections = new List<CableConnection>();

        foreach (var correctConnection in correctConnections)
        {
            if (correctConnection.cableMeshes == null || correctConnection.cableMeshes.Length == 0)
                continue;

            foreach (var correctCableMesh in correctConnection.cableMeshes)
            {
                // Expected meshes with no current connection are skipped here;
                // GetMissingConnections covers them.
                if (!currentConnections.TryGetValue(correctCableMesh, out var connection))
                    continue;

                foreach (var cableMesh in connection.cableMeshes)
                {
                    if (cableMesh == correctCableMesh)
                        continue;

                    // A partner outside the expected connection makes it wrong; a partner inside
                    // it but with a different colour makes it wrong-coloured. A connection whose
                    // two ends are both expected can be added twice, once per end, which only
                    // matters for whether the count is zero.
                    if (!correctConnection.IsContainingMesh(cableMesh))
                    {
                        //found mesh which is wrong
                        wrongConnections.Add(connection);
                    }
                    else if (correctConnection.cableColor != connection.cableColor)
                    {
                        //found wrong colored connection
                        wrongColoredConnections.Add(connection);
                    }
                }
            }
        }

        return wrongConnections;
    }

    private List<CableConnection> GetTooManyConnections()
    {
        var correctConnections = useTestConnections
            ? testConnections
            : _difficultyManager.IsEasyModeActive
                ? correctConnectionsEasy
                : correctConnectionsHard;

        var tooManyConnections = new List<CableConnection>();

        // Values lists each connection once per mesh key, so a surplus connection is normally
        // added twice.
        foreach (var currentCon in currentConnections.Values)
        {
            if (!correctConnections.Any(correctCon => correctCon.IsContainingConnection(currentCon)))
            {
                tooManyConnections.Add(currentCon);
            }
        }

        return tooManyConnections;
    }

    private List<CableConnection> GetMissingConnections()
    {
        var correctConnections = useTestConnections
            ? testConnections
            : _difficultyManager.IsEasyModeActive
                ? correctConnectionsEasy
                : correctConnectionsHard;

        var missingConnections = new List<CableConnection>();

        foreach (var correctCon in correctConnections)
        {
            // A null result means the expected connection reports nothing missing.
            var missingCon = correctCon.SuggestMissingConnection();
            if (missingCon != null)
                missingConnections.Add(missingCon);
        }

        return missingConnections;
    }
}
