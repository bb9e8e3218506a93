/*
 * Writes either the inspector-set text or a passed-in string to the Unity console.
 */
using UnityEngine;

public class LogSomething : MonoBehaviour {
  [SerializeField]
  private string logMessage = "Hello World!";

  [ContextMenu("Log")]
  public void Log() {
    Debug.Log(logMessage);
  }

  public void Log(string message) {
    Debug.Log(message);
  }
}
