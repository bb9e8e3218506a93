/*
 * Replaces a loose cable with a fixed cable mesh once both ends of the same cable are snapped and
 * both screws are tight. Either screw's tightened event runs CheckCables. CheckCables checks both
 * screws first, then both snap fields, then whether the two snapped ends share a parent object.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

public class SameCableChecker : MonoBehaviour
{
    [Header("SnapField with the Snappable")]
    public SnapField snapField_1;
    public SnapField snapField_2;
    [Header("ScrewBehaviour of the Snappable")]
    public ScrewBehaviour screwBehaviour_1;
    public ScrewBehaviour screwBehaviour_2;
    [Header("Mesh of the fixed wire")]
    public GameObject cableMesh;

    [Header("Events")]
    public UnityEvent sameCablePlaced;

    private void OnEnable()
    {
        screwBehaviour_1.OnTightlyScrewed.AddListener(CheckCables);
        screwBehaviour_2.OnTightlyScrewed.AddListener(CheckCables);
    }

    private void OnDisable()
    {
        screwBehaviour_1.OnTightlyScrewed.RemoveListener(CheckCables);
        screwBehaviour_2.OnTightlyScrewed.RemoveListener(CheckCables);
    }

    public void CheckCables()
    {
        // Each event comes from only one screw, so both are checked here; the cable counts only
        // when the second screw is tightened too.
        if (!screwBehaviour_1.IsTightlyScrewed || !screwBehaviour_2.IsTightlyScrewed)
        {
            Debug.Log("Not all screws are tightened");
            return;
        }

        if (snapField_1.snappedObject != null && snapField_2.snappedObject != null)
        {
            // Ends of one cable share a transform parent. On a match both fields release their
            // ends before the parent is destroyed, then cableMesh is shown and sameCablePlaced
            // fires.
            if (snapField_1.snappedObject.gameObject.transform.parent == snapField_2.snappedObject.gameObject.transform.parent)
            {
                GameObject parent = snapField_1.snappedObject.gameObject.transform.parent.gameObject;
                snapField_1.ExtReleaseObject();
                snapField_2.ExtReleaseObject();
                Destroy(parent);
                cableMesh.SetActive(true);
                sameCablePlaced.Invoke();
                return;
            }
            else
            {
                Debug.Log("Cables are not the same");
            }
        }
        Debug.Log("One Object not Snapped");
    }
}
