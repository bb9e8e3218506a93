using Melritec.Spaces.SDK;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace Melritec.Spaces.Clara.Context
{
  /// <summary>
  /// Trigger component for a stationary Clara zone.
  /// Detects local player entry/exit and reports to StationaryClaraManager.
  /// Should be on a GameObject with a Trigger collider.
  /// </summary>
  public class StationaryClaraZoneTrigger : MonoBehaviour
  {
    /// <summary>
    /// NameToLayer returns -1 when no layer has this name, and IsLocalPlayer then skips the layer
    /// filter and matches on name alone.
    /// </summary>
    private const string PlayerLayerName = "Player";
    private const string LocalPlayerHeadName = "LocalPlayerHead";

    [SerializeField] private bool debugMode = false;

    private int playerLayer = -1;
    private ClaraContext.StationaryClaraZone zone;

    private void Awake()
    {
      Log($"Awake on {name}");

      // Get Player layer index
      playerLayer = LayerMask.NameToLayer(PlayerLayerName);
      Log($"Player layer index: {playerLayer}");

      // Get the StationaryClaraZone on this object or parent
      zone = GetComponent<ClaraContext.StationaryClaraZone>();
      if (zone == null)
      {
        zone = GetComponentInParent<ClaraContext.StationaryClaraZone>();
      }

      if (zone == null)
      {
        Debug.LogError($"[StationaryClaraZoneTrigger] No StationaryClaraZone found on {name} or its parents.");
        enabled = false;
        return;
      }

      Log($"Found zone: {zone.name}");

      // Ensure we have a trigger collider
      var col = GetComponent<Collider>();
      if (col == null)
      {
        Debug.LogError($"[StationaryClaraZoneTrigger] No Collider found on {name}.");
        // The Rigidbody is not added in this case, since a zone with no collider gets no trigger
        // events.
        return;
      }

      if (!col.isTrigger)
      {
        // Unity only sends trigger messages for trigger colliders, so a solid collider is switched
        // over here, and it stops blocking movement as a result.
        col.isTrigger = true;
        Log($"Set collider to trigger on {name}");
      }

      // Add Rigidbody if needed for trigger detection
      if (GetComponent<Rigidbody>() == null)
      {
        // Unity sends trigger events only when one of the two objects has a Rigidbody. Kinematic
        // with no gravity keeps the zone fixed in place.
        var rb = gameObject.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        rb.useGravity = false;
        Log($"Added kinematic Rigidbody to {name}");
      }

      Log($"Setup complete on {name}");
    }

    private void OnTriggerEnter(Collider other)
    {
      Log($"OnTriggerEnter: {other.gameObject.name} (layer: {other.gameObject.layer})");

      if (!IsLocalPlayer(other))
      {
        Log("Not local player, ignoring");
        return;
      }

      Log($"Local player entered zone! Manager instance: {(StationaryClaraManager.Instance != null ? "exists" : "NULL")}");
      // If no manager instance exists yet, the entry is dropped, not queued.
      StationaryClaraManager.Instance?.OnPlayerEnteredZone(zone);
    }

    private void OnTriggerExit(Collider other)
    {
      Log($"OnTriggerExit: {other.gameObject.name}");

      if (!IsLocalPlayer(other))
      {
        return;
      }

      Log("Local player exited zone!");
      StationaryClaraManager.Instance?.OnPlayerExitedZone(zone);
    }

    /// <summary>
    /// Only the active object named exactly LocalPlayerHead counts, and it must also be on the
    /// Player layer when that layer exists.
    /// </summary>
    private bool IsLocalPlayer(Collider other)
    {
      var go = other.gameObject;

      // Only check the layer if the Player layer exists
      if (playerLayer != -1 && go.layer != playerLayer)
      {
        return false;
      }

      // Check name and active state
      return go.name == LocalPlayerHeadName && go.activeInHierarchy;
    }

    private void Log(string message)
    {
      if (debugMode)
      {
        Debug.Log($"[StationaryClaraZoneTrigger] {message}");
      }
    }
  }
}
