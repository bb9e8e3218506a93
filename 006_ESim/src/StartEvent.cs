/*
 * Raises a configurable event once, in the component's Start.
 */
using UnityEngine;
using UnityEngine.Events;

public class StartEvent : MonoBehaviour
{
    public UnityEvent start;

    private void Start()
    {
        start.Invoke();
    }
}
