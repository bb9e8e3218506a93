/*
 * Controls one cable segment that may be paired with a twin segment, and together the pair decides
 * whether a wire link counts as present. A segment counts as connected when its GameObject is
 * active in the hierarchy and it does not use the missing-connection material, and CableConnection
 * builds its checks on this. Both manager fields are assigned from outside, CableManager by
 * CableManager's Awake, and must be set before the material methods run.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(HighlightController), typeof(Interactable))]
public class CableMeshController : MonoBehaviour
{
    public bool isMissing => _isMissing;
    public CableMeshController TwinCableMeshController;
    
    private HighlightController highlight;
    [HideInInspector] public MeshRenderer MeshRenderer;
    private bool _isMissing;
    public BaseGrabbable grabbable;

    [HideInInspector] public CableManager CableManager;
    [HideInInspector] public CorrectCableingStateManager CorrectCableingStateManager;

    private void Awake()
    {
        grabbable = GetComponent<BaseGrabbable>();
        MeshRenderer = GetComponent<MeshRenderer>();
        highlight = GetComponent<HighlightController>();

        // Twin links are meant to be mutual, because IsEquivalentTo and isTwinConnected only
        // follow this side's reference.
        if (TwinCableMeshController != null && TwinCableMeshController.TwinCableMeshController == null)
        {
            Debug.LogWarning("CableMeshController " + name + " references " + TwinCableMeshController.name + " as a twin, but not vice versa. This may lead to unexpected behaviour. Please check and fix the references.");
        }
    }

    private void OnDisable()
    {
        // This clears every listener, including the handler added by RegisterHandler, so the
        // handler has to be registered again after re-enabling.
        grabbable.OnGrabbedEvent.RemoveAllListeners();
    }

    public void SetMeshAsMissing(bool isMissing)
    {
        if (_isMissing == isMissing)
        {
            return;
        }
        else
        {
            _isMissing = isMissing;
        }

        // The object is shown while missing, drawn with the missing-connection material as a
        // placeholder; clearing the flag hides it and resets it to yellow-green.
        gameObject.SetActive(isMissing);

        if (isMissing)
        {
            MeshRenderer.material = CorrectCableingStateManager.missingConnectionMaterial;
        }
        else
        {
            MeshRenderer.material = CableManager.GetWireMaterial(WireController.WIRECOLOR.YellowGreen);
        }
    }

    /// <summary>
    /// Marks itself, or else its twin, as no longer missing and recolors it in wireColor while
    /// leaving the active state as it is; returns the mesh changed, or null.
    /// </summary>
    public CableMeshController UpdateMissingTwinMeshes(WireController.WIRECOLOR wireColor)
    {
        if (_isMissing)
        {
            _isMissing = false;
            MeshRenderer.material = CableManager.GetWireMaterial(wireColor);
            return this;
        }

        if (TwinCableMeshController != null && TwinCableMeshController.isMissing)
        {
            TwinCableMeshController._isMissing = false;
            TwinCableMeshController.MeshRenderer.material = CableManager.GetWireMaterial(wireColor);
            return TwinCableMeshController;
        }

        return null;
    }

    public bool isSelfConnected()
    {
        return gameObject.activeInHierarchy && MeshRenderer.sharedMaterial != CorrectCableingStateManager.missingConnectionMaterial;
    }

    public bool isTwinConnected()
    {
        if (TwinCableMeshController == null) return false;
        
        return TwinCableMeshController.gameObject.activeInHierarchy && TwinCableMeshController.MeshRenderer.sharedMaterial != CorrectCableingStateManager.missingConnectionMaterial;
    }

    public bool isAnyConnected()
    {
        return isSelfConnected() || isTwinConnected();
    }

    /// <summary>
    /// Returns this when it is not showing, else the twin when that is not showing; with no twin
    /// that second case returns null, as does a fully connected pair.
    /// </summary>
    public CableMeshController GetFreeMeshController()
    {
        if (!isSelfConnected())
        {
            return this;
        }

        if (!isTwinConnected())
        {
            return TwinCableMeshController;
        }

        return null;
    }

    public void HighlightCableMesh()
    {
        highlight.MarkObject();
    }

    public void UnHighlightCableMesh()
    {
        highlight.UnmarkObject();
    }

    public void RegisterHandler(CableMeshHandler handler)
    {
        grabbable = GetComponent<BaseGrabbable>();
        
        // Removing first keeps repeated registration from adding the same listener twice, and
        // grabbable is fetched again in case this runs before Awake.
        grabbable.OnGrabbedEvent.RemoveListener(handler.DespawnCable);
        grabbable.OnGrabbedEvent.AddListener(handler.DespawnCable);
    }

    public bool IsEquivalentTo(CableMeshController other)
    {
        if (other == null) return false;

        return this == other || (TwinCableMeshController != null && TwinCableMeshController == other);
    }
}
