/*
 * Watches one screw and reports when a chosen cable object is fastened in the snap field it
 * belongs to. The tightened and loosened events both run the same check. That check compares the
 * snapped object with correctObject and fires correctCablePlaced or correctCableRemoved. It also
 * keeps a flag that other code reads through CorrectObjectPlaced.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

public class CorrectCableChecker : MonoBehaviour
{
    [Header("Drag & Drop")]
    public SnapField snapField;
    public ScrewBehaviour screwBehaviour;
    public GameObject correctObject;

    /// <summary>
    /// Set only by a successful match and cleared only by the loosened branch, so the removed event
    /// fires only after a placement was reported.
    /// </summary>
    private bool correctObjectPlaced = false;

    [Header("Events")]
    public UnityEvent correctCablePlaced;
    public UnityEvent correctCableRemoved;

    public bool CorrectObjectPlaced { get => correctObjectPlaced; }

    private void OnEnable()
    {
        screwBehaviour.OnTightlyScrewed.AddListener(CheckCables);
        screwBehaviour.OnLooselyScrewed.AddListener(CheckCables);
    }

    private void OnDisable()
    {
        screwBehaviour.OnTightlyScrewed.RemoveListener(CheckCables);
        screwBehaviour.OnLooselyScrewed.RemoveListener(CheckCables);
    }

    public void CheckCables()
    {
        // With no target object nothing can match, so the check stops and leaves the flag as it
        // is.
        if (correctObject == null)
        {
            return;
        }

        // If the object was right, but is not tightened anymore: remove
        if (!screwBehaviour.IsTightlyScrewed && correctObjectPlaced)
        {
            correctObjectPlaced = false;
            correctCableRemoved.Invoke();
            Debug.Log("Correct cable removed");
            return;
        }

        if (screwBehaviour.IsTightlyScrewed && snapField.snappedObject != null)
        {
            if (snapField.snappedObject.gameObject == correctObject)
            {
                correctObjectPlaced = true;
                correctCablePlaced.Invoke();
                Debug.Log("Correct cable placed");
                return;
            }
            else
            {
                Debug.Log("Cable is not correct.");
            }
        }
        Debug.Log("No object snapped.");
    }
}
