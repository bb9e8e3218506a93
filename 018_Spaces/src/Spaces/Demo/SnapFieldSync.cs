/*
 * Mirrors which networked object a sibling SnapField holds across peers through one networked
 * NetworkId. The field's local placed and removed events drive the writes: placement waits for
 * this object's state authority and stores the snapped object's Id, while removal clears the Id
 * directly when this peer has authority and otherwise asks the authority through an RPC. Every
 * change of the Id runs UpdateSnappedObject on all peers, which either releases the field on a
 * zero Id or resolves the Id through the runner and snaps that object remotely.
 */
using UnityEngine;
using UnityEngine.Scripting;
using Fusion.XR.Shared;

using Fusion;

using Pritatec;

namespace Spaces.Demo
{
    [RequireComponent(typeof(SnapField))]
    public class SnapFieldSync : NetworkBehaviour, IStateAuthorityChanged
    {
        public SnapField snapfield;

        [Networked(OnChanged = nameof(SnappedObjectSyncChanged), OnChangedTargets = OnChangedTargets.All)]
        NetworkId SnappedObjectSync {get;set;}

        [SerializeField]
        NetworkObject snappedNetworkObject;

        void OnEnable()
        {
            snapfield = GetComponent<SnapField>();
            // Makes the field accept only snappables whose NetworkObject this peer holds state
            // authority over; OnDisable clears it again.
            snapfield.IsValidItemNetworkDelegate = new System.Func<Snappable, bool>(IsValidNetworkItem);
            snapfield.OnItemPlaced.AddListener(SyncOnItemPlaced);
            snapfield.OnItemRemoved.AddListener(SyncOnItemRemoved);
        }

        void OnDisable()
        {
            snapfield.OnItemPlaced.RemoveListener(SyncOnItemPlaced);
            snapfield.OnItemRemoved.RemoveListener(SyncOnItemRemoved);

            snapfield.IsValidItemNetworkDelegate = null;
        }


        // THis function cannot be fully synced as the implementation of the Attach/Detach functions does not seem to work well
        void SyncOnItemRemoved(){
            Debug.Log("SnapFieldSync.SyncOnItemRemoved",this.gameObject);
            // Only the state authority writes the networked Id; other peers route the release to
            // it through RPC_Release.
            if(Object.HasStateAuthority)
            {
                SyncOnItemReleased();
                return;
            }
            RPC_Release();
        }

        public bool IsValidNetworkItem(Snappable snappable)
        {
            // A null snappable, a missing NetworkObject or authority held by another peer all
            // yield false.
            return snappable != null && snappable.GetComponent<NetworkObject>() != null && snappable.GetComponent<NetworkObject>().HasStateAuthority;
        }

        /**************************************************
        ****** Networked Events ***************************
        **************************************************/

        public async void SyncOnItemPlaced(){
            if(Object == null)
            {
                Debug.LogWarning("No NetworkObject found! Offline? Missing Component?", this);
                return;
            }
            // Skips the write when the field holds nothing or holds an object this peer has no
            // authority over.
            if(IsValidNetworkItem(snapfield.snappedObject))
            {
                // make sure the state authority for the child is on sync
                await Object.WaitForStateAuthority();
                // The Id is read after the await returns, so it is taken from whatever the field
                // holds at that moment.
                SnappedObjectSync = snapfield.snappedObject.GetComponent<NetworkObject>().Id;
            }
        }

        [Preserve]
        protected static void SnappedObjectSyncChanged(Changed<SnapFieldSync> changed)
        {
            Debug.Log($"Newval: {changed.Behaviour.SnappedObjectSync}");

            changed.Behaviour.UpdateSnappedObject();
        }


        private void UpdateSnappedObject()
        {
            // A Raw value of 0 is the cleared state written by SyncOnItemReleased.
            if (SnappedObjectSync.Raw == 0) // nullptr
            {
                snapfield.ExtReleaseObject();
                snappedNetworkObject = null;
                return;
            }
            // If the Id cannot be resolved here, the change is only logged and the field is left
            // as it was.
            Runner.TryFindObject(SnappedObjectSync, out snappedNetworkObject);
            if (snappedNetworkObject == null)
            {
                Debug.LogWarning("SnappedNetworkObject Reference not found!",this);
                return;
            }

            // This only warns; the remote snap below still runs.
            if (snapfield.snappedObject != null)
            {
                Debug.LogWarning("Got a remote updated for the SnappedObjectSync, but there is another object being snapped already!");
            }
            Debug.Log("Update snappedObject reference to " + snappedNetworkObject.name,snappedNetworkObject);

            snapfield.SnapObjectRemote(snappedNetworkObject.GetComponent<Snappable>());
        }

        public void SyncOnItemReleased()
        {
            // Writing zero triggers SnappedObjectSyncChanged on every peer, and each one then
            // releases its field.
            SnappedObjectSync = new NetworkId(){Raw = 0u};
        }

        public void StateAuthorityChanged()
        {
            Debug.Log("State Authority Changed to: "+Object.HasStateAuthority,this);
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_Release()
        {   // Called as soon as the exiting happens on the remote, not just when the final release happens!
            // By its RpcTargets setting, this body runs on the state authority, which releases its
            // own field.
            Debug.Log($"NetworkSnapField({name}): RPC_Release");
            snapfield.ExtReleaseObject();
        }
    }
}
