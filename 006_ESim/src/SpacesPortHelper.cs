/*
 * Prepares a scene for spaces use. Awake always hands this helper to every WireScrewedPoint,
 * SnapField_Wire and CableMeshHandler, inactive ones included. When the scene is flagged as a
 * spaces scene, it also destroys one list of objects and deactivates another. The same setup can
 * be run from the context menu in the editor, which also sets the flag.
 */
using Pritatec;
using Pritatec.Common;
using Melritec.Spaces.SDK;
using UnityEngine;

public class SpacesPortHelper : MonoBehaviour
{
    [SerializeField] private bool _isSpacesScene;
    public bool IsSpacesScene => _isSpacesScene;
    
    [SerializeField, Tooltip("These GameObjects will be removed when 'Setup Spaces Asset Bundle Scene' is called.")] 
    private SpacesInputReceiver _spacesInputReceiver;
    
    [SerializeField, Tooltip("GameObjects that can't be removed, because they are part of a prefab, can be referenced here. They will be deactivated when 'Setup Spaces Asset Bundle Scene' is called. ")] 
    private GameObject[] _removeGOs;
    
    [Tooltip("GameObjects that can't be removed, because they are part of a prefab, can be referenced here. They will be deactivated when 'Setup Spaces Asset Bundle Scene' is called. ")]
    [SerializeField] private GameObject[] _deactivateGOs;

    private void Awake()
    {
        SetupReferences();

        if (!IsSpacesScene)
            return;

        SetupSpacesAssetBundleScene();
    }

    private void SetupReferences()
    {
        var screwPoints = FindObjectsOfType<WireScrewedPoint>(true);
        screwPoints.ForEach(x => x.SpacesPortHelper = this);
        
        var snapFieldWires = FindObjectsOfType<SnapField_Wire>(true);
        snapFieldWires.ForEach(x => x.SpacesPortHelper = this);

        var cableMeshHandlers = FindObjectsOfType<CableMeshHandler>(true);
        cableMeshHandlers.ForEach(x => x.SpacesPortHelper = this);
    }

    [ContextMenu("Setup Spaces Asset Bundle Scene")]
    public void SetupSpacesAssetBundleScene()
    {
        // The flag is set before the lists are processed, so IsSpacesScene reads true from here
        // on.
        _isSpacesScene = true;
        
        RemoveGOs();
        DeactivateGOs();
    }

    private void RemoveGOs()
    {
        foreach (var go in _removeGOs)
        {
            // Empty slots in either list are skipped.
            if (go == null) continue;

            // Destroy is deferred to the end of the frame in play mode, while edit-mode runs from
            // the context menu use DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(go);
            }
            else
            {
                DestroyImmediate(go);
            }
        }
    }

    private void DeactivateGOs()
    {
        foreach (var go in _deactivateGOs)
        {
            if (go == null) continue;
            
            go.SetActive(false);
        }
    }

    public bool IsVRModeActive()
    {
        return _spacesInputReceiver.IsVRModeActive();
    }
}
