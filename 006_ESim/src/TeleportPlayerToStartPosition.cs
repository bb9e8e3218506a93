/*
 * Waits one frame after Start, then moves to the start position through the first teleporter in
 * its children, active or not, facing the start position's forward direction.
 */
using System.Collections;
using System.Collections.Generic;
using Pritatec.Teleporter;
using UnityEngine;

public class TeleportPlayerToStartPosition : MonoBehaviour
{
    public Transform startPosition;
    
    public IEnumerator Start()
    {
        yield return null;
        
        GetComponentInChildren<Teleporter>(true).MoveToPos(startPosition.position, startPosition.rotation*Vector3.forward);
    }
}
