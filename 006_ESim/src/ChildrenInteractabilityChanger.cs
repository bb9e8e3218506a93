/*
 * Sets IsInteractable on every Interactable from GetComponentsInChildren, which includes this
 * object and by default skips inactive ones.
 */
using UnityEngine;
using Pritatec;
using UnityEngine.Events;
using UnityEngine.UI;

public class ChildrenInteractabilityChanger : MonoBehaviour
{
    public void SetInteractableStateForAllChildren(bool state)
    {
        var interactables = GetComponentsInChildren<Interactable>();
        foreach(Interactable interactable in interactables)
        {
            interactable.IsInteractable = state;
        }
    }
}
