/*
 * Writes the string it receives to the Unity console through Debug.Log.
 */
using UnityEngine;

public class EventDebugger : MonoBehaviour
{
    public void Log(string log)
    {
        Debug.Log(log);
    }
}
