/*
 * Claims Fusion state authority for a Grabbable when it is picked up and gives it back after a
 * physics-driven release. A grab without authority requests it. The StateAuthorityChanged callback
 * then makes FORCE or NEWTON bodies kinematic when authority is gained, or drops the object from
 * the controller when it is lost. Releasing a kinematic FORCE or NEWTON object starts a timed
 * coroutine that releases authority unless the object has been grabbed again.
 */
using System.Collections;
using Fusion;
using Pritatec;
using Spaces.Common;
using UnityEngine;

namespace Spaces.Fusion
{
  [RequireComponent(typeof(Grabbable))]
  public class NetworkGrabbableFusion : NetworkBehaviour, IStateAuthorityChanged
  {
    Grabbable grabbable;
    /// <summary>
    /// Holds the Time.time of the last request and is used only to log how long authority took. For
    /// example, a request at 12.0 and a gain at 12.3 logs 0.3.
    /// </summary>
    private float requestOwnershipTime;

    public void Awake()
    {
      var offlineMode = SpacesConfig.OfflineMode;
    }

    private void Start()
    {
      if (grabbable == null)
      {
        Setup();
      }
    }

    /// <summary>
    /// Attaches the grab handlers. Start and StateAuthorityChanged each call this only while
    /// grabbable is null, so the handlers are attached once, whichever runs first.
    /// </summary>
    public void Setup()
    {
      grabbable = GetComponent<Grabbable>();
      grabbable.OnGrabbed += OnBeforeGrab;
      grabbable.OnReleased += OnReleased;
    }

    void OnBeforeGrab(SYLERIX_Controller c, Interactable i)
    {
      // Requests authority only when online, on a spawned object, and when this peer lacks
      // authority. Otherwise the grab goes ahead with no network step.
      if (!SpacesConfig.OfflineMode && Object != null && !Object.HasStateAuthority)
      {
        if (grabbable.connectedRigidbody != null)
        {
          Debug.Log("Rigidbody is kinematic: " + grabbable.connectedRigidbody.isKinematic);
        }
        Object.RequestStateAuthority();
        requestOwnershipTime = Time.time;
        Debug.Log("NetworkGrabbableFusion: Requested Ownership.", this);
      }
    }

    public void StateAuthorityChanged()
    {
      if(grabbable == null)
      {
        // We cannot guarante that the syncing of the SYLERIXGrabbableFusion prefab takes place before switching to authority.
        Setup();
      }
      if (Object.HasStateAuthority)
      {
        Debug.Log("NetworkGrabbableFusion: Got Ownership!", this);
        Debug.Log("Got Ownership within seconds: " + (Time.time - requestOwnershipTime));
        if(grabbable.connectedRigidbody != null)
        {
          Debug.Log("Rigidbody is kinematic: " + grabbable.connectedRigidbody.isKinematic);
          if(grabbable.grabType == Grabbable.GRAB_TYPE.FORCE || grabbable.grabType == Grabbable.GRAB_TYPE.NEWTON)
          {
            grabbable.connectedRigidbody.isKinematic = true;
          }
        }
      }
      else
      {
        Debug.Log("NetworkGrabbableFusion: Lost Ownership - Release from controller!", this);
        if (grabbable.connectedRigidbody != null)
        {
          Debug.Log("Rigidbody is kinematic: " + grabbable.connectedRigidbody.isKinematic);
        }
        grabbable.ReleaseFromInteractor();
      }
    }

    
    void OnReleased(SYLERIX_Controller c, Interactable i)
    {
      Debug.Log("NetworkGrabbableFusion.OnReleased", gameObject);
      Debug.Log("Rigidbody is kinematic: " + grabbable.connectedRigidbody.isKinematic);

      // Cancels any release coroutine left from an earlier release, so only the newest one can
      // run.
      StopAllCoroutines();
      switch (grabbable.grabType)
      {
        case Grabbable.GRAB_TYPE.INSTANTANEOUS:
        case Grabbable.GRAB_TYPE.KINEMATIC:
          break;
        case Grabbable.GRAB_TYPE.FORCE:
        case Grabbable.GRAB_TYPE.NEWTON:
          // We have to give the bimanual user the next frame to assume control before releasing authority
          if (grabbable.connectedRigidbody.isKinematic)
          {
            StartCoroutine(ClearOwnershipNextFrame());
          }
          break;
      }
    }

    IEnumerator ClearOwnershipNextFrame()
    {
      Debug.Log("NetworkGrabbableFusion.ClearOwnershipNextFrame", gameObject);
      yield return new WaitForSeconds(0.1f);

      // If the object is grabbed again during the 0.1 s wait, this peer keeps authority.
      if (!grabbable.IsGrabbed)
      {
        Object.ReleaseStateAuthority();
      }
    }
  }
}
