using System;
using System.Collections.Generic;
using Fusion;
using Spaces.Common;
using UnityEngine;

/// <summary>
/// The trigger volume in front of a quiz station. It counts every player standing in it, local and
/// remote, so the count is the same on all peers.
/// </summary>
public class QuizZone : MonoBehaviour
{
    public event Action OnPlayerEnter;
    public event Action OnPlayerExit;

    private readonly List<SpacesPlayer> playersInside = new List<SpacesPlayer>();

    /// <summary>
    /// Players that left the session are destroyed without leaving the trigger, so they are dropped
    /// here.
    /// </summary>
    public int PlayerCount()
    {
        playersInside.RemoveAll(p => p == null);
        return playersInside.Count;
    }

    public bool IamInside()
    {
        var localPlayer = SpacesPlayer.LocalPlayer;
        return localPlayer != null && playersInside.Contains(localPlayer);
    }

    /// <summary>
    /// Whether the player with this Fusion player id, the input authority of its avatar, stands in
    /// the zone.
    /// </summary>
    public bool IsInside(int playerId)
    {
        return playersInside.Exists(p => p != null && p.GetComponent<NetworkObject>().InputAuthority.PlayerId == playerId);
    }

    private void OnTriggerEnter(Collider other)
    {
        var player = other.GetComponentInParent<SpacesPlayer>();
        if (player != null && !playersInside.Contains(player))
        {
            playersInside.Add(player);
            OnPlayerEnter?.Invoke();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        var player = other.GetComponentInParent<SpacesPlayer>();
        if (player != null && playersInside.Remove(player))
        {
            OnPlayerExit?.Invoke();
        }
    }
}
