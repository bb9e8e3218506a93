/*
 * Tracks the preparation stage of one wire end and shows the child model for that stage.
 * ChangeEndState checks that the step is allowed from the current state and then swaps which of
 * the four models is active. It then stores the state and raises OnEndStateChanged. When a step is
 * refused it returns false and changes nothing.
 */
using UnityEngine;

public class WireEndController : MonoBehaviour
{
    [SerializeField] private WireEndState endState = WireEndState.Unclipped;
    [Tooltip("Wire is a braid of several smaller wires and needs a ferrule crimped upon to be placed.")]
    public bool isStrand = true;

    public GameObject unclipped;
    public GameObject clipped;
    public GameObject ferrulePlaced;
    public GameObject crimped;

    public enum WireEndState { Unclipped, Clipped, FerrulePlaced, Crimped }
    public WireEndState EndState { get => endState; }
    public WireController OwnWire { get; set; }
    /// <summary>
    /// Requires OwnWire to be set; returns whichever end of that wire is not this one.
    /// </summary>
    public WireEndController OtherEnd { get => OwnWire.OneEnd == this ? OwnWire.OtherEnd : OwnWire.OneEnd; }
    public bool IsAttached { get; set; } = false;

    public event System.Action OnEndStateChanged;


    public bool ChangeEndState(WireEndState state)
    {
        switch (state)
        {
            // Unclipped is allowed from any state and resets the end.
            case WireEndState.Unclipped:
                unclipped.SetActive(true);
                clipped.SetActive(false);
                ferrulePlaced.SetActive(false);
                crimped.SetActive(false);
                break;

            case WireEndState.Clipped:
                if (endState != WireEndState.Unclipped) return false;
                unclipped.SetActive(false);
                clipped.SetActive(true);
                ferrulePlaced.SetActive(false);
                crimped.SetActive(false);
                break;

            case WireEndState.FerrulePlaced:
                // A strand needs a clipped end first; a non-strand end may take a ferrule from any
                // state.
                if (endState != WireEndState.Clipped && isStrand) return false;
                unclipped.SetActive(false);
                clipped.SetActive(false);
                ferrulePlaced.SetActive(true);
                crimped.SetActive(false);
                break;

            case WireEndState.Crimped:
                // Crimping is allowed only right after a ferrule has been placed.
                if (endState != WireEndState.FerrulePlaced) return false;
                unclipped.SetActive(false);
                clipped.SetActive(false);
                ferrulePlaced.SetActive(false);
                crimped.SetActive(true);
                break;

            default:
                return false;

        }

        // Reached only by permitted steps, so listeners always see the new state already stored.
        endState = state;
        OnEndStateChanged?.Invoke();

        return true;
    }
}
