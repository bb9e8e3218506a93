using UnityEngine;

/// <summary>
/// WireEndEvent overrided to being serializable via UnityEditor and remain visible in Inspector
/// </summary>
[System.Serializable]
public class WireEndEvent : UnityEngine.Events.UnityEvent<WireEndController.WireEndState> { }

/// <summary>
/// Changes any wire end that enters this trigger to the configured state.
/// </summary>
public class ChangeWireEnd : MonoBehaviour
{
    [SerializeField]
    private WireEndController.WireEndState changeToState;

    [Space]
    public WireEndEvent OnWireEndChanged;

    private void OnTriggerEnter(Collider other)
    {
        DoChangeWireEnd(other);
    }

    public void DoChangeWireEnd(Collider other)
    {
        // check for direct wire end this script is attached to
        if (other.GetComponent<WireEndController>() != null)
        {
            // The event fires only when ChangeEndState reports a change, so repeated contact with
            // the same state does not fire again.
            if (other.GetComponent<WireEndController>().ChangeEndState(changeToState))
            {
                // dispatch event
                OnWireEndChanged?.Invoke(changeToState);
            }
        }
        // check for wire end which is connected to the initially triggered collider (wire point spheres)
        else if (other.attachedRigidbody?.GetComponent<WireEndController>() != null)
        {
            // check for hook defined state change
            if (other.attachedRigidbody.GetComponent<WireEndController>().ChangeEndState(changeToState))
            {
                // dispatch event if wire has been changed successfully
                OnWireEndChanged?.Invoke(changeToState);
            }
        }
    }
}
