using UnityEngine;
using UnityEngine.Events;
using Spaces.Common;
using Spaces.Demo;
using Pritatec;

public class WireDispenseController : MonoBehaviour
{
    [SerializeField]
    private GameObject wirePrefab;

    [SerializeField]
    private Transform spawnPoint;

    public GameObject CurrentWire => currentWire;

    private GameObject currentWire;

    [Space]
    //needed for wire-calculation
    [SerializeField] private GameObject drawWire;
    private CurveCalculation curveMath;

    [SerializeField] Transform ownWireAnchor;

    /// <summary>
    /// Setting this updates every Grabbable on the current wire, so a wire must exist by then;
    /// Awake spawns one.
    /// </summary>
    public bool IsWireInteractable
    {
        get => isWireInteractable;
        set
        {
            isWireInteractable = value;
            foreach (Grabbable grab in currentWire.GetComponentsInChildren<Grabbable>())
                grab.IsInteractable = isWireInteractable;
        }
    }
    /// <summary>
    /// New wires copy this flag, so a lock also applies to wires spawned after a cut.
    /// </summary>
    bool isWireInteractable = true;

    public UnityEvent OnWireCut;
    CableCollider collider;

    void Awake()
    {
        // Both components must be on drawWire before SpawnWire runs, since SpawnWire uses
        // curveMath.
        curveMath = drawWire.GetComponent<CurveCalculation>();
        collider = drawWire.GetComponent<CableCollider>();

        SpawnWire();
    }

    // spawns a new connecting wire and enables the logic connected to it
    void SpawnWire(Vector3? newSpawnPoint = null)
    {

        currentWire = Instantiate(wirePrefab);
        // After a cut the new wire starts at the cut point with no rotation; otherwise it uses the
        // spawn point's pose.
        currentWire.transform.position = newSpawnPoint.HasValue ? newSpawnPoint.Value : spawnPoint.position;
        currentWire.transform.rotation = newSpawnPoint.HasValue ? Quaternion.identity : spawnPoint.rotation;
        currentWire.SetActive(true);

        // enable + assign snapping the curve, needs to be set to the respective wire
        curveMath.SetAnchors(ownWireAnchor, currentWire.GetComponent<WireController>().OneEndLRAnchor);

        foreach (Grabbable grab in currentWire.GetComponentsInChildren<Grabbable>())
        {
            grab.IsInteractable = isWireInteractable;
        }
    }




    // This is the method called when cable cutters are used to cut the dispensers wire.
    public void CutWire(Vector3 cutPoint)
    {
        if (!IsWireInteractable) return;
        OnWireCut.Invoke();
        // The cut is applied to the old wire before the replacement takes its place as
        // currentWire.
        currentWire.GetComponent<WireController>().CutFromDispenser(cutPoint);

        SpawnWire(cutPoint);

    }
}
