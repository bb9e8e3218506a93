/*
 * Connects a SnapField to the electrical node on the same GameObject. When a Probe snaps in, it
 * receives that node through PlacedAtProbePoint, and through RemovedFromProbePoint when it leaves;
 * objects without a Probe are ignored.
 */
using Pritatec;
using UnityEngine;

/// <summary>
///     Use the ProbePoint Script to place the probes into the correct position
/// </summary>
public class ProbePoint : MonoBehaviour
{
    public SnapField SnapField
    {
        get { return snapField; }
    }

    public bool IsProbePlaced
    {
        get { return isProbePlaced; }
    }

    public GameObject hint;
    private ESim.ENode eNode;
    private SnapField snapField;
    private Probe placedProbe;
    private bool isProbePlaced = false;
    private void Awake()
    {
        snapField = GetComponent<SnapField>();
        eNode = GetComponent<ESim.ENode>();
    }

    /// <summary>
    /// Listeners follow the enabled state, so a disabled point reports neither placements nor
    /// removals.
    /// </summary>
    private void OnEnable()
    {
        if (snapField != null)
        {
            snapField.OnItemPlaced.AddListener(ProbePlaced);
            snapField.OnItemRemoved.AddListener(ProbeRemoved);
        }
    }

    private void OnDisable()
    {
        if (snapField != null)
        {
            snapField.OnItemPlaced.RemoveListener(ProbePlaced);
            snapField.OnItemRemoved.RemoveListener(ProbeRemoved);
        }
    }

    private void ProbePlaced()
    {
        placedProbe = snapField.snappedObject.gameObject.GetComponent<Probe>();
        if (placedProbe != null)
        {
            placedProbe.PlacedAtProbePoint(eNode);
            isProbePlaced = true;

        }
    }

    private void ProbeRemoved()
    {
        if (placedProbe == null)
        {
            return;
        }
        placedProbe.RemovedFromProbePoint(eNode);
        isProbePlaced = false;


    }
}
