/*
 * Turns a wire snap field's placed and removed events into an IsWireFixed flag plus one
 * OnWireFixedChanged callback, which PlacedWire listens to. The flag is set before the callback,
 * so listeners read the new value.
 */
using UnityEngine;
using UnityEngine.Events;

public class WirePlacementPoint : MonoBehaviour
{
    [Tooltip("Snapfield should only accept grabbables with a WireEndController component.")]
    public SnapField_Wire wireSnapfield;

    protected bool isWireFixed = false;
    public bool IsWireFixed { get => isWireFixed; }

    public System.Action OnWireFixedChanged;

    protected virtual void OnEnable()
    {
        // Removing before adding keeps repeated enables from registering duplicate listeners.
        wireSnapfield.OnItemPlaced.RemoveListener(SetWireIsFixed);
        wireSnapfield.OnItemRemoved.RemoveListener(SetWireIsNotFixed);
        wireSnapfield.OnItemPlaced.AddListener(SetWireIsFixed);
        wireSnapfield.OnItemRemoved.AddListener(SetWireIsNotFixed);
    }
    protected virtual void OnDisable()
    {
        wireSnapfield.OnItemPlaced.RemoveListener(SetWireIsFixed);
        wireSnapfield.OnItemRemoved.RemoveListener(SetWireIsNotFixed);
    }

    protected virtual void SetWireIsFixed()
    {
        isWireFixed = true;
        OnWireFixedChanged?.Invoke();
    }

    protected virtual void SetWireIsNotFixed()
    {
        isWireFixed = false;
        OnWireFixedChanged?.Invoke();
    }
}
