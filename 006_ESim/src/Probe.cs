/*
 * Handles a tester probe that is moved either by the desktop mouse tool or by grabbing. Each frame
 * it finds the ProbePoint it is over, shows that point's hint, and snaps into the point on use.
 * ProbePoint reports the snap back through PlacedAtProbePoint and RemovedFromProbePoint, which set
 * eNode and raise the events FlukeController listens to. After a snap the probe cannot be grabbed
 * for 0.1 s, and during that time its not-interactable outline is replaced by the interactable
 * one.
 */
using System;
using Pritatec;
using UnityEngine;
using ESim;

/// <summary>
/// This script is mainly for the probes and handles all feedbacks and look of the probes
/// </summary>
public class Probe : MonoBehaviour, ITool
{
    public Action<ENode> OnProbePlaced;
    public Action<ENode> OnProbeRemoved;

    public ProbeType probeType;
    public ENode eNode;

    [SerializeField] private DesktopInteractionManager _desktopInteractionManager;

    private bool _isPlaced = false;
    public bool IsPlaced { get => _isPlaced; }

    private BaseGrabbable _baseGrabbable;
    private Snappable _snappable;
    private MouseTool _mouseTool;

    private ProbePoint _currentProbePoint;
    private ProbePoint _lastProbePoint;

    private bool _isHoveringProbePoint;

    private int _layerMask;
    private HighlightController _highlightController;

    private HighlightingEffectConfiguration.OutlineConfig _notInteractableOutlineConfig;

    private void Awake()
    {
        _baseGrabbable = GetComponent<BaseGrabbable>();
        _snappable = GetComponent<Snappable>();
        _mouseTool = GetComponent<MouseTool>();

        // A bit mask holding only the bit for the named layer, so the raycast hits probe points on
        // that layer and nothing else.
        _layerMask = 1 << LayerMask.NameToLayer("Custom Content 2");
        _highlightController = GetComponent<HighlightController>();

        _notInteractableOutlineConfig = _highlightController.config.hoveredNotInteractableSettings.outlineConfig;
    }

    private void Update()
    {
        if (_desktopInteractionManager.ActiveTool == _mouseTool)
        {
            Vector3 mousePos = Input.mousePosition;
            Ray ray = Camera.main.ScreenPointToRay(mousePos);

            // In mouse-tool mode the target is found along the mouse ray up to 20 units away;
            // otherwise the snap field the probe touches decides the hover target.
            if (Physics.Raycast(ray, out RaycastHit hit, 20, _layerMask) && hit.collider.TryGetComponent(out _currentProbePoint))
            {
                _isHoveringProbePoint = true;
            }
            else
            {
                _isHoveringProbePoint = false;
            }
        }
        else
        {
            if (_snappable.CurrentTouchedSnapfield != null)
            {
                _isHoveringProbePoint = _snappable.CurrentTouchedSnapfield.TryGetComponent(out _currentProbePoint);
            }
            else
            {
                _isHoveringProbePoint = false;
            }
        }

        if (_isHoveringProbePoint)
        {
            // Hints are swapped only when the target changes: the old hint is hidden and the new
            // one shown, rather than toggling every frame.
            if (_lastProbePoint != _currentProbePoint)
            {
                _lastProbePoint?.hint.SetActive(false);
                _currentProbePoint?.hint.SetActive(true);

                _lastProbePoint = _currentProbePoint;
            }
        }
        else
        {
            _currentProbePoint?.hint.SetActive(false);

            _currentProbePoint = null;
            _lastProbePoint = null;
        }
    }

    /// <summary>
    /// Restores the outline in case the probe is disabled before RestoreInteractableState has run.
    /// </summary>
    private void OnDisable()
    {
        _highlightController.config.hoveredNotInteractableSettings.outlineConfig = _notInteractableOutlineConfig;
    }

    public void UseTool()
    {
        PlaceProbeTool();
    }

    public void FullyCloseTool()
    {
        // Probe is a closed tool already
    }

    public void PlacedAtProbePoint(ENode eNode)
    {
        this.eNode = eNode;
        _isPlaced = true;
        OnProbePlaced?.Invoke(eNode);
    }

    public void RemovedFromProbePoint(ENode eNode)
    {
        _isPlaced = false;
        // The event fires before eNode is cleared, so listeners reading this probe's eNode still
        // see the removed node.
        OnProbeRemoved?.Invoke(eNode);

        this.eNode = null;
    }

    public void PlaceProbeToolWhenGrabbed()
    {
        if (_baseGrabbable.IsGrabbed)
        {
            PlaceProbeTool();
        }
    }

    private void PlaceProbeTool()
    {
        if (_currentProbePoint != null)
        {
            _currentProbePoint.SnapField.ExtSnapObject(_snappable);
            _desktopInteractionManager.ResetTool();

            _highlightController.config.hoveredNotInteractableSettings.outlineConfig = _highlightController.config.hoveredInteractableSettings.outlineConfig;
            _baseGrabbable.IsInteractable = false;
            // Invoke looks the method up by its name string, so renaming RestoreInteractableState
            // would stop the restore.
            Invoke("RestoreInteractableState", 0.1f);

            return;
        }
        else
        {
            // When not over a probe point and the tool was used on a probe, that probe is released
            // from its field and the tool is reset.
            if (_mouseTool.GetInteractedCollider().TryGetComponent(out Probe probe))
            {
                if (probe._snappable.CurrentSnapField != null)
                {
                    probe._snappable.CurrentSnapField.ExtReleaseObject();
                }
                _desktopInteractionManager.ResetTool();
            }
        }
    }

    public void RestoreInteractableState()
    {
        _highlightController.config.hoveredNotInteractableSettings.outlineConfig = _notInteractableOutlineConfig;
        _baseGrabbable.IsInteractable = true;
    }
}
