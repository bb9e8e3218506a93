/*
 * Counts Increment calls and fires threasholdReached once invokeThreshold is reached, then starts
 * again at zero, e.g. threshold 2 fires on every second call; Decrement never goes below zero.
 */
using UnityEngine;
using UnityEngine.Events;

public class EventCounter : MonoBehaviour
{
    public int invokeThreshold = 2;
    public UnityEvent threasholdReached;

    private int count = 0;


    public void Increment()
    {
        count++;

        if (count >= invokeThreshold)
        {
            threasholdReached.Invoke();
            count = 0;
        }
    }

    public void Decrement()
    {
        count--;

        if (count < 0)
        {
            count = 0;
        }
    }

    public void Reset()
    {
        count = 0;
    }
}
