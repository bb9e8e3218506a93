using System.Collections;
using System.Collections.Generic;
using Fusion.XR.Shared;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

using Fusion;

using Pritatec;
using Spaces.Common;

namespace Spaces.Demo
{

    /// <summary>
    /// Massively copied from the Pritatec Snap Controller but with Networking support for Fusion 2020
    /// </summary>
    public class NetworkSnapField : NetworkBehaviour, IStateAuthorityChanged
    {
        /// <summary>
        /// When false, an allowed object that is still grabbed waits for its OnReleased before
        /// snapping; an object that is not grabbed snaps at once either way.
        /// </summary>
        [SerializeField]
        [Tooltip("Shall object be positioned on contact when released from controller")]
        bool snapOnContact = true;
        [SerializeField]
        [Tooltip("True if Objects can be put from one SnapField directly to another SnapField")]
        bool snapObjectFromOtherSnapField = false;
        [SerializeField]
        float positioningDuration = 0.3f;
        [SerializeField]
        [Tooltip("Items that can be placed into this field")]
        public List<GameObject> itemsThatFit = new List<GameObject>();
        public List<IdentificationTag> idsThatFit = new List<IdentificationTag>();

        [Header("Runtime Info")]
        [Tooltip("They Grabbable object currently snapped by or in vicinity of this field")]
        public Grabbable snappedObject;

        [Header("Local Events")]
        public UnityEvent OnItemPlaced;
        public UnityEvent OnItemRemoved;
        public UnityEvent OnItemEntersVicinity;
        public UnityEvent OnItemExitsVicinity;
        [Tooltip("Is invoked at the end of the positioning routine when the item has reached its final position and rotation during snapped placement.")]
        public UnityEvent OnItemPositioned;

        private Coroutine positioningRoutine;
        private Coroutine triggerExitCooldownRoutine;
        /// <summary>
        /// Counts consecutive fixed updates with no OnTriggerStay from the snapped object; it is
        /// reset to zero on every stay while justReleased is set.
        /// </summary>
        private int framesNoStay = 0;
        private bool isItemInPlace = false;
        private bool justReleased = false;
        private bool holdInPlace = false;

        /// <summary>
        /// Raw value 0 means no object snapped. Every peer runs SnappedObjectSyncChanged when this
        /// changes, so it is the shared record of what the field holds.
        /// </summary>
        [Networked(OnChanged = nameof(SnappedObjectSyncChanged), OnChangedTargets = OnChangedTargets.All)]
        NetworkId SnappedObjectSync {get;set;}

        [SerializeField]
        NetworkObject snappedNetworkObject;

        public bool IsItemInPlace => isItemInPlace;

        private void OnEnable()
        {
            holdInPlace = false;
        }

        private void OnDisable()
        {
            // Runs even when nothing is snapped; ReleaseObject then only logs a warning and
            // returns.
            ReleaseObject(null, null);
        }

        /// <summary>
        /// We need to update the SnappedObject position during LateUpdate
        /// because otherwise it will be just in the middle of the compute
        /// that the object is already ahead of its physical movement
        /// </summary>
        private void LateUpdate()
        {
            // holdInPlace only becomes true once PositioningRoutine ends or state authority is
            // regained, so the glide is not overwritten by this hold.
            if (holdInPlace && isItemInPlace)
            {
                UpdateChildTransform();
            }
        }

        /// <summary>
        /// Snap the transform position of the held object to this snap position
        /// </summary>
        private void UpdateChildTransform()
        {
            if (isItemInPlace)
            {
                // Snap to snap position
                snappedObject.transform.position = gameObject.transform.position;
                snappedObject.transform.eulerAngles = gameObject.transform.eulerAngles;
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            // Only one object per field: a second allowed object entering while one is held or
            // nearby is ignored.
            if (!isItemInPlace && snappedObject == null)
            {
                Grabbable otherGrabbable = other.GetComponentInParent<Grabbable>();
                if (otherGrabbable != null && IsValidItem(otherGrabbable))
                {
                    snappedObject = otherGrabbable;
                    OnItemEntersVicinity?.Invoke();
                    if (snapOnContact || !snappedObject.IsGrabbed)
                    {
                        SnapObject(null, null);
                    }
                    else
                    {
                        // Removed again in SnapObject or when the exit cooldown finishes, so it
                        // never fires for an object that has left.
                        snappedObject.OnReleased += SnapObject;
                    }
                }
            }
        }

        private void OnTriggerStay(Collider other)
        {
            /* Reset the exit cooldown counter */
            if (justReleased && other.GetComponentInParent<Grabbable>() == snappedObject)
            {
                framesNoStay = 0;
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (isItemInPlace)
            {
                return;
            }
            if (other.GetComponentInParent<Grabbable>() == snappedObject && triggerExitCooldownRoutine == null)
            {
                triggerExitCooldownRoutine = StartCoroutine(TriggerExitCooldownRoutine());
            }
        }

        /// <summary>
        /// Check if the passed Grabbable can be snapped into this field
        /// </summary>
        /// <param name="otherGrabbable"> new Grabbable to check </param>
        /// <returns></returns>
        private bool IsValidItem(Grabbable otherGrabbable)
        {
            Identification otherID = otherGrabbable.GetComponent<Identification>();
            if ( //checks for either game objects or id tags for the valid items allowed into the socket
                (itemsThatFit.Contains(otherGrabbable.gameObject) || (otherID != null && idsThatFit.Contains(otherID.ID)))
                &&
                // added condition for having state authority before being able to snap a field
                    (!SpacesConfig.OfflineMode && otherGrabbable.GetComponent<NetworkObject>() != null && !otherGrabbable.GetComponent<NetworkObject>().HasStateAuthority)==false
               )
            {
                if(snapObjectFromOtherSnapField == false)
                {
                    // Check if the object is already snapped to another field
                    foreach (SnapField snapField in FindObjectsOfType<SnapField>())
                    {
                        if (snapField.snappedObject != null && snapField.snappedObject.gameObject == otherGrabbable.gameObject)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Triggers a cooldown for the TriggerExit event that requires
        /// GameObjects other than your hands entering and leaving the snap volume.
        /// </summary>
        /// <returns></returns>
        IEnumerator TriggerExitCooldownRoutine()
        {
            // The object must go 5 fixed updates with no stay event before it counts as having
            // left; each OnTriggerStay while justReleased puts the count back to zero.
            while (framesNoStay < 5)
            {
                yield return new WaitForFixedUpdate();
                framesNoStay++;
            }
            if(snappedObject)
                snappedObject.OnReleased -= SnapObject;
            snappedObject = null;
            framesNoStay = 0;
            justReleased = false;
            OnItemExitsVicinity?.Invoke();
            triggerExitCooldownRoutine = null;
            yield break;
        }

        void SnapObject(SYLERIX_Controller c, Interactable i)
        {
            if (snappedObject != null)
            {
                snappedObject.ReleaseFromInteractor();
                snappedObject.GetComponent<Rigidbody>().isKinematic = true;
                // Also stops a running exit cooldown, which is why its handle is cleared on the
                // next line.
                StopAllCoroutines(); // Snapping has to be interruptable
                triggerExitCooldownRoutine = null;
                positioningRoutine = StartCoroutine(PositioningRoutine());
                snappedObject.OnReleased -= SnapObject;
                // Taking hold of the object again releases it from the field, so it can be moved
                // to a new snap position.
                snappedObject.OnGrabbed += ReleaseObject; // use grabbed instead of release because of resnapping
                isItemInPlace = true;
                OnItemPlaced?.Invoke();

                // Fusion Networking Support - send network message to others
                SyncOnItemPlaced();
            }
        }

        void ReleaseObject(SYLERIX_Controller c, Interactable i)
        {
            if (snappedObject == null)
            {
                Debug.LogWarning("ReleaseObject called, but no object snapped!");
                return;
            }
            snappedObject.OnGrabbed -= ReleaseObject;
            if (positioningRoutine != null)
            {
                StopCoroutine(positioningRoutine);
                positioningRoutine = null;
            }
            isItemInPlace = false;
            justReleased = true;
            holdInPlace = false;

            // Without state authority the shared value cannot be written here, so the authority is
            // asked to release and its change comes back through SnappedObjectSync.
            if(Object != null && !Object.HasStateAuthority)
            {
                // network RPC - request for state authority (could be also done directly)
                RPC_Release();
            }
            else
            {
                // state authority - local event for release
                OnItemRemoved?.Invoke();
                // Fusion Networking Support - send network message to others
                if (Object != null)
                    SyncOnItemReleased();
            }
        }

        private IEnumerator PositioningRoutine()
        {
            float startTime = Time.time;
            Vector3 startPosition = snappedObject.transform.position;
            Quaternion startRotation = snappedObject.transform.rotation;
            float positioningTime = 0;
            while (Time.time < startTime + positioningDuration)
            {
                // The parameter runs from 0.5 to 1, so only the second half of the SmoothStep
                // curve is used: movement starts fast and eases out. At half the duration the
                // parameter is 0.75 and the blend is 0.84375.
                positioningTime = Mathf.SmoothStep(0, 1, 0.5f + (0.5f * ((Time.time - startTime) / positioningDuration)));
                snappedObject.transform.position = Vector3.Lerp(startPosition, transform.position, positioningTime);
                snappedObject.transform.rotation = Quaternion.Lerp(startRotation, transform.rotation, positioningTime);
                yield return null;
            }
            // Sets the exact final pose, since the loop ends before the blend reaches 1.
            snappedObject.transform.position = transform.position;
            snappedObject.transform.rotation = transform.rotation;
            holdInPlace = true;
            OnItemPositioned?.Invoke();
            positioningRoutine = null;
        }

        /// <summary>
        /// Enables or disables the snapping functionality without destroying the component.
        /// </summary>
        /// <param name="enable"> Whether to enable or disable the snapping. </param>
        public void EnableSnapField(bool enable)
        {
            GetComponent<Collider>().enabled = enable;
        }

        /// <summary>
        /// Enables or disables the grabbing of the snapped object without destroying the component.
        /// </summary>
        /// <param name="enable"> Whether to enable or disable the grabbing of the snapped object. </param>
        public void EnableGrabbing(bool enable)
        {
            if (snappedObject == null)
            {
                return;
            }
            snappedObject.IsInteractable = enable;
        }

        /// <summary>
        /// Snap in an object under a controller using an <see cref="Interactable"/>
        /// </summary>
        /// <param name="i"> The <see cref="Interactable"/> to snap in the field. </param>
        public void ExtSnapObject(Interactable i)
        {
            if (snappedObject != null)
            {
                return;
            }
            
            snappedObject = i.GetComponent<Grabbable>();
            SnapObject(null, i);
        }

        /// <summary>
        /// Release the snapped object from the field.
        /// </summary>
        public void ExtReleaseObject()
        {
            if (snappedObject == null)
            {
                return;
            }
            ReleaseObject(null, null);
        }

        /// <summary>
        /// Final release of the snapped object from the field.
        /// The snapped object is grabbable, this will release it.
        /// </summary>
        public void ExtFinalReleaseObject()
        {
            Debug.LogWarning("ExtFinalReleaseObject is DEPRACATED", this);
            ReleaseObject(null, null);
        }

        /**************************************************
        ****** Networked Events ***************************
        **************************************************/

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_Release()
        {
            Debug.Log($"NetworkSnapField({name}): RPC_Release");
            ExtReleaseObject();
        }



        [Preserve]
        protected static void SnappedObjectSyncChanged(Changed<NetworkSnapField> changed)
        {
            changed.LoadNew();
            var s = changed.Behaviour.SnappedObjectSync;
            Debug.Log($"Newval: {s}");

            changed.Behaviour.UpdateSnappedObject();
        }


        private void UpdateSnappedObject()
        {
            // Zero is the "nothing snapped" value written by SyncOnItemReleased.
            if (SnappedObjectSync.Raw == 0) // nullptr
            {
                // The release was already done by the authority; only clear the local hold here.
                if (isItemInPlace && snappedObject != null)
                {
                    snappedObject.OnGrabbed -= ReleaseObject;
                    if (positioningRoutine != null)
                    {
                        StopCoroutine(positioningRoutine);
                        positioningRoutine = null;
                    }
                    isItemInPlace = false;
                    justReleased = true;
                    holdInPlace = false;
                }
                snappedNetworkObject = null;
                return;
            }
            Runner.TryFindObject(SnappedObjectSync, out snappedNetworkObject);
            if (snappedNetworkObject == null)
            {
                Debug.LogWarning("SnappedNetworkObject Reference not found!",this);
                return;
            }

            Debug.Log("Object snappedObject reference to " + snappedNetworkObject.name,snappedNetworkObject);
            // Also true on the peer that did the placing, since it already set snappedObject
            // before writing the id, so it skips the setup below.
            if (snappedObject != null)
            {
                Debug.LogError("We can a remote updated for the SnappedObjectSync - there should not be another object being snapped already!");
                return;
            }
            snappedObject = snappedNetworkObject.GetComponent<Grabbable>();
            
            // Make sure the object is in place
            isItemInPlace = true;

            snappedObject.OnGrabbed += ReleaseObject;
        }

        public async void SyncOnItemPlaced()
        {
            if(Object == null)
            {
                Debug.LogWarning("No NetworkObject found! Offline? Missing Component?", this);
                return;
            }
            // make sure the state authority for the child is on sync
            await Object.WaitForStateAuthority();
            SnappedObjectSync = snappedObject.GetComponent<NetworkObject>().Id;
        }

        public void SyncOnItemReleased()
        {
            SnappedObjectSync = new NetworkId(){Raw = 0u};
        }

        public async void StateAuthorityChanged()
        {
            Debug.Log("State Authority Changed",this);
            if (Object.HasStateAuthority)
            {
                if(snappedObject)
                {
                    // The object is only pinned again after its own state authority has also come
                    // to this peer.
                    await snappedObject.GetComponent<NetworkObject>().WaitForStateAuthority();
                    isItemInPlace = true;
                    holdInPlace = true;
                }
            }
            else
            {
                // set so that we don't hold anything in place
                holdInPlace = false;
            }
        }

    }
}
