/*
 * Records the local position and parent in Awake so the object can later be put back, optionally
 * re-parented first.
 */
using UnityEngine;

/// <summary>
/// Resets the local position of the attached gameobject
/// </summary>
public class ObjectPositionReset : MonoBehaviour {
  private Vector3 localStartPosition;
  private Transform originalParent;

  private void Awake() {
    localStartPosition = transform.localPosition;
    originalParent = transform.parent;
  }

  public void ResetPosition() {
    transform.localPosition = localStartPosition;
  }

  public void UnparentAndResetPosition() {
    // Passing false keeps the stored local position relative to the original parent.
    transform.SetParent(originalParent, false);
    transform.localPosition = localStartPosition;
  }
}
