/*
 * Swaps a loose wire for a fixed wire model once its ends are seated at point A and, if set, point
 * B. Both points report changes through OnWireFixedChanged, which reruns CheckWirePlacement.
 * Placing hides the loose wire and its snapped ends and shows placedWireGO; unfixing either point
 * restores them. isWirePlaced keeps the two branches apart, so each event fires once per change.
 */
using UnityEngine;
using UnityEngine.Events;

public class PlacedWire : MonoBehaviour
{
    [Header("Wire Point A needs a reference!")]
    public WirePlacementPoint wirePointA;
    [Header("Wire Point B is optional for those wires, that are fixed in two places.")]
    public WirePlacementPoint wirePointB;
    public GameObject placedWireGO;

    private bool isWirePlaced = false;

    public UnityEvent OnWirePlaced;
    public UnityEvent OnWireRemoved;

    private void OnEnable()
    {

        wirePointA.OnWireFixedChanged += CheckWirePlacement;
        if (wirePointB)
        {
            wirePointB.OnWireFixedChanged += CheckWirePlacement;
        }
    }

    private void Start()
    {
        // The fixed model starts hidden whatever its scene state; only CheckWirePlacement shows
        // it.
        placedWireGO.SetActive(false);
    }

    private void OnDisable()
    {
        wirePointA.OnWireFixedChanged -= CheckWirePlacement;
        if (wirePointB)
        {
            wirePointB.OnWireFixedChanged -= CheckWirePlacement;
        }
    }

    private void CheckWirePlacement()
    {
        if (isWirePlaced)
        {
            // Loosening either required point undoes the placement; the loose wire is reactivated
            // through point A's WireEndController.
            if (!wirePointA.IsWireFixed || (wirePointB != null && !wirePointB.IsWireFixed))
            {
                wirePointA.wireSnapfield.snappedObject.gameObject.GetComponent<WireEndController>().OwnWire.gameObject.SetActive(true);
                wirePointA.wireSnapfield.snappedObject.gameObject.SetActive(true);
                if (wirePointB != null)
                {
                    wirePointB.wireSnapfield.snappedObject.gameObject.SetActive(true);
                }
                placedWireGO.SetActive(false);
                isWirePlaced = false;
                OnWireRemoved?.Invoke();
            }
        }
        else
        {
            if (wirePointA.IsWireFixed && (wirePointB != null ? wirePointB.IsWireFixed : true))
            {
                var wireEndA = wirePointA.wireSnapfield.snappedObject?.gameObject.GetComponent<WireEndController>();
                var wireEndB = wirePointB?.wireSnapfield.snappedObject?.gameObject.GetComponent<WireEndController>();
                // With two points, both ends must belong to the same WireController; a wire with
                // only point A skips this test.
                if (wirePointB == null || wireEndA?.OwnWire == wireEndB?.OwnWire)
                {
                    wireEndA.OwnWire.gameObject.SetActive(false);
                    wirePointA.wireSnapfield.snappedObject.gameObject.SetActive(false);
                    if (wirePointB != null)
                    {
                        wirePointB.wireSnapfield.snappedObject.gameObject.SetActive(false);
                    }
                    placedWireGO.SetActive(true);
                    isWirePlaced = true;
                    OnWirePlaced?.Invoke();
                }
            }
        }
    }
}
