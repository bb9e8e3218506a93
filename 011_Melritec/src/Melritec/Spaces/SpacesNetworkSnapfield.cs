using Pritatec;
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(SnapField), typeof(SpacesNetworkIdentity))]
    public class SpacesNetworkSnapfield : SpacesNetworkComponent, IResettable
    {
        private SnapField _snapField;
        private SnapField snapField
        {
            get
            {
                if (_snapField == null)
                {
                    Setup();
                }
                return _snapField;
            }
            set
            {
                _snapField = value;
            }
        }
        private SpacesNetworkSnappable networkSnappable;

        /// <summary>
        /// Zero means the field is empty.
        /// </summary>
        public uint snappedObjectID;
        public bool isLocked;

        private SpacesNetworkSnappable originalSnappable;
        private bool originalIsLocked;

        private bool _isResetting = false;
        public bool IsResetting { get => _isResetting; }

        public void Awake()
        {
            Setup();
        }

        /// <summary>
        /// Set up listeners and delegates.
        /// </summary>
        private void Setup()
        {
            if (_snapField != null) { return; }

            snapField = GetComponent<SnapField>();

            snapField.OnItemPlaced.AddListener(ItemPlaced);
            snapField.OnItemRemoved.AddListener(ItemRemoved);
            // The field accepts only items whose network snappable this client has authority over.
            snapField.IsValidItemNetworkDelegate = HasAuthority;
        }
        public IEnumerator Start()
        {
            // Wait for three frames, giving everything time to wake up first.
            // This is important in ResetObject because we don't want to be trying to replace a snapped
            // object in a snap field that happens to be turned off.
            yield return null;
            yield return null;
            yield return null;

            // Recorded after three frames so the snapped object has had time to snap in first.
            SetCurrentStateAsOriginal();
            isLocked = snapField.IsLocked;
        }
        private void Update()
        {
            // A reset changes the lock state itself, and sending that change mid-reset is
            // suppressed here.
            if (_isResetting)
            {
                return;
            }
            if (snapField.IsLocked != isLocked)
            {
                isLocked = snapField.IsLocked;
                LocalToNetwork();
            }
        }
        private void OnDisable()
        {
            // Coroutines stop when the object is disabled, so a pending re-snap cannot clear the flag itself.
            _isResetting = false;
        }
        private void OnDestroy()
        {
            snapField.OnItemPlaced.RemoveListener(ItemPlaced);
            snapField.OnItemRemoved.RemoveListener(ItemRemoved);
            snapField.IsValidItemNetworkDelegate = null;
        }
        /// <summary>
        /// Check if the local player has authority over the snappable.
        /// </summary>
        /// <param name="snappable"></param>
        /// <returns></returns>
        public bool HasAuthority(Snappable snappable)
        {
            if (snappable == null) { return false; }

            if (!snappable.TryGetComponent<SpacesNetworkSnappable>(out var networkSnappable))
            {
                return false;
            }

            // Items without a SpacesNetworkSnappable are never valid.
            return networkSnappable.HasAuthority();
        }

        private async void LocalToNetwork()
        {
            if (!identity.HasAuthority)
            {
                await identity.WaitForAuthority(8f);
            }
            if (!identity.HasAuthority)
            {
                Debug.LogWarning("Failed to get Authority", this);
                return;
            }
            sendUpdateDelegate?.Invoke();
            // Authority is released right after sending so other users can take the field.
            identity.ReleaseAuthority(0f);
        }

        public void NetworkToLocal()
        {
            // The lock is applied before snapping, so a locked field may refuse or keep objects
            // during the snap below.
            if (snapField.IsLocked != isLocked)
            {
                snapField.IsLocked = isLocked;
            }

            // If no ID is given, release all items.
            if (snappedObjectID == 0 && snapField.IsItemInPlace)
            {
                snapField.ExtReleaseObject();
                return;
            }

            if (!SpacesNetworkIdentity.Exists(snappedObjectID))
            {
                Debug.LogWarning("Could not find NetworkSnappable with ID: " + snappedObjectID.ToString());
                return;
            }

            if (!SpacesNetworkIdentity.GetByID(snappedObjectID).TryGetComponent<Snappable>(out Snappable snappableObject))
            {
                Debug.LogError("Snapped object does not have a Snappable component.");
                return;
            }

            // Remote snap of the item named by the received netId; unknown ids are only warned
            // about.
            snapField.SnapObjectRemote(snappableObject);
        }

        private void ItemPlaced()
        {
            networkSnappable = snapField.snappedObject.GetComponent<SpacesNetworkSnappable>();

            if (networkSnappable == null)
            {
                Debug.LogError("Snapped object does not have a SpacesNetworkSnappable component.");
                return;
            }

            // Only the client owning the placed item reports it, so one placement is not sent by
            // every client.
            if (!networkSnappable.identity.HasAuthority)
            {
                return;
            }

            if (networkSnappable.identity.netId != snappedObjectID)
            {
                snappedObjectID = networkSnappable.identity.netId;
                LocalToNetwork();
            }
        }
        private void ItemRemoved()
        {
            // Every client that sees a removal sends it, each after gaining authority.
            snappedObjectID = 0;
            networkSnappable = null;
            LocalToNetwork();
        }

        public void OnAuthorityChanged()
        {
            if (snapField == null)
            {
                Setup();
            }
        }

        public void SetCurrentStateAsOriginal()
        {
            // Falls back to the live snapped object when no placement event has run yet.
            if (networkSnappable == null && snapField.snappedObject != null)
            {
                networkSnappable = snapField.snappedObject.GetComponent<SpacesNetworkSnappable>();
            }

            originalSnappable = networkSnappable;
            originalIsLocked = snapField.IsLocked;
        }

        public void ResetObject()
        {
            if (_isResetting)
            {
                return;
            }

            _isResetting = true;

            // Start by removing the currently snapped object, if it's not the object that should be snapped.
            if (networkSnappable != originalSnappable && snapField.snappedObject != null)
            {
                snapField.ExtReleaseObject();
            }

            // Right away change the locked state so that nothing can be snapped or released while the reset is happening.
            snapField.IsLocked = originalIsLocked;

            // Wait until the snap field and its snapped object have settled before re-snapping the original object.
            // A coroutine can't run on an inactive object, so in that case the reset ends here.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(WaitForSnapFieldSettled());
            }
            else
            {
                _isResetting = false;
            }
        }

        private IEnumerator WaitForSnapFieldSettled()
        {
            yield return null;

            float t = Time.time;
            // Waits up to 2 seconds for clearance and easing to end before deciding whether to
            // re-snap.
            yield return new WaitUntil(() => (!snapField.isWaitingForClearance && (snapField.snappedObject == null || snapField.snappedObject.Grabbable == null || !snapField.snappedObject.Grabbable.IsEasingIn)) || (Time.time - t) > 2f);

            // It's possible that originalSnappable is null if the actual SnapField is somewhere else in the hierarchy - but it's important that the SpacesNetworkSnappable
            // component is still on the GameObject.
            if (originalSnappable != null && originalSnappable.snappable != null && !(snapField.snappedObject != null || originalSnappable.snappable.CurrentSnapField != null))
            {
                // Snap the originally snapped object into place.
                snapField.ExtSnapObject(originalSnappable.snappable);
            }
            
            // Allow the object to be snapped back into place again.
            snapField.IsLocked = originalIsLocked;
            // Cleared only after the lock is restored, so Update sees no change to send.
            _isResetting = false;
        }
    }
}
