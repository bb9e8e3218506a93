using UnityEngine;
using UnityEngine.Scripting;
using System.Linq;
using System.Collections;
using Fusion;
using Fusion.XR.Shared;
using Object = UnityEngine.Object;

namespace Melritec.Spaces
{
    /// <summary>
    /// <see href="https://doc.photonengine.com/fusion/current/getting-started/fusion-concepts"/>
    /// </summary>
    [NetworkBehaviourWeaved(1)]
    public abstract partial class SpacesNetworkSyncFusion<T> : NetworkBehaviour, IStateAuthorityChanged where T : ISpacesNetworkUpdateSender
    {
        /// <summary>
        /// Filled in ConnectTo with every T component on the linked identity; stays null until a
        /// connection happens, so lookups before that return default.
        /// </summary>
        protected T[] SyncComponents;

        #region varibales
        /// <summary>
        /// Networked id of the linked scene object, one word at offset 0; 0 means not yet assigned.
        /// </summary>
        [DefaultForProperty(nameof(SpacesNetworkId), 0, 1)]
        [SerializeField]
        private uint _SpacesNetworkId = default;

        /// <summary>
        /// Resolved local object for SpacesNetworkId; null until Setup or InitNetId finds it, which
        /// is what OnNetworkIdChanged checks.
        /// </summary>
        private SpacesNetworkIdentity spacesNetworkIdentity;
        /// <summary>
        /// Holds the running retry so that repeated failed Setup calls start at most one coroutine.
        /// </summary>
        private Coroutine RetrySetupRoutine;
        #endregion

        // see: https://doc.photonengine.com/fusion/current/manual/state-authority
        // HasStateAuthority => on the client who spawned the object
        // HasInputAuthority => on the client + server

        public abstract void LocalToNetwork();
        public abstract void NetworkToLocal();

        public uint NetworkId => SpacesNetworkId;

        /// <summary>
        /// Kept from stripping because it is only reached through the network change callback, not
        /// by a direct call.
        /// </summary>
        [Preserve]
        public static void OnNetworkIdChanged(Changed<SpacesNetworkSyncFusion<T>> changed)
        {
            //this will be called on all clients when joining later
            if (changed.Behaviour.spacesNetworkIdentity == null)
            {
                // Only runs when no identity is linked yet, so a late joiner connects once and an
                // id update after linking is ignored.
                changed.Behaviour.Setup();
            }
        }

        /// <summary>
        /// On the authority the id and identity were set through InitNetId before spawning, so only
        /// the connection remains to be made.
        /// </summary>
        public override void Spawned()
        {
            //for host master
            if (SpacesNetworkId != 0)
            {
                if (HasStateAuthority)
                {
                    // Uses the identity cached by InitNetId; an id set without it (in the
                    // inspector) is looked up first.
                    if (spacesNetworkIdentity == null) Setup(); else ConnectTo(spacesNetworkIdentity);
                }
            }

            else
            {
                // is already set for remote clients by SpacesNetworkIdentity

                if (HasStateAuthority)
                {
                    // The authority must have assigned an id before spawning; with 0 no object can
                    // be linked.
                    Debug.LogError("SpacesNetworkId is 0 on the master!", this);
                }
            }
        }

        /// <summary>
        /// Tries three more times, after about 0.1s, 1s and 5s (6.1s in total), stopping at the
        /// first success, then logs one error.
        /// </summary>
        private IEnumerator RetrySetup()
        {
            //wait for slightly more than 0.1s since that is max time offset
            yield return new WaitForSecondsRealtime(0.1f);
            Setup();
            if (spacesNetworkIdentity != null)
            {
                yield break;
            }

            yield return new WaitForSecondsRealtime(1f);
            Setup();
            if (spacesNetworkIdentity != null)
            {
                yield break;
            }

            yield return new WaitForSecondsRealtime(5f);
            Setup();
            if (spacesNetworkIdentity != null)
            {
                yield break;
            }

            Debug.LogError("Could not find SpacesNetworkIdentity for netID: " + SpacesNetworkId);
        }

        /// <summary>
        /// Looks up the identity by the networked id; when it is not present locally yet, it defers
        /// to the retry coroutine instead of failing.
        /// </summary>
        private void Setup()
        {
            spacesNetworkIdentity = SpacesNetworkIdentity.GetByID(SpacesNetworkId);
            if (spacesNetworkIdentity == null)
            {
                if (RetrySetupRoutine == null)
                {
                    RetrySetupRoutine = StartCoroutine(RetrySetup());
                }
                return;
            }
            gameObject.name = "SYNCER - " + spacesNetworkIdentity.name;
            InitNetId(spacesNetworkIdentity);
            ConnectTo(spacesNetworkIdentity);
        }

        /// <summary>
        /// Must run before spawning so the networked id is part of the initial state that other
        /// clients receive.
        /// </summary>
        public virtual void InitNetId(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            //has to be called before spawning so that Property is synced
            this.SpacesNetworkId = spacesNetworkIdentity.netId;
            this.spacesNetworkIdentity = spacesNetworkIdentity;
        }

        public virtual void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            // Each identity expects exactly one syncer; a second connect overwrites the delegates,
            // and the last one connected wins.
            if (spacesNetworkIdentity.requestAuthorityDelegate != null)
            {
                Debug.LogError("requestAuthorityDelegate is already set - this should noch happen!", this);
            }

            // make sure to always use the one of the last connected
            spacesNetworkIdentity.requestAuthorityDelegate = Object.RequestStateAuthority;
            spacesNetworkIdentity.clearAuthorityDelegate = Object.ReleaseStateAuthority;
            // Reports false when the network object is gone, so callers need no separate null
            // check.
            spacesNetworkIdentity.checkAuthorityDelegate = () => Object != null && Object.HasStateAuthority;
            //hook up to last connected (works if there is only one instance)
            SyncComponents = spacesNetworkIdentity.GetComponents<T>();
            foreach (var networkScript in SyncComponents)
            {
                networkScript.sendUpdateDelegate = LocalToNetwork;
            }

            //happens instantly on host client
            if (Object.HasStateAuthority)
            {
                // The authority publishes its local values; every other client first takes over
                // what the network already holds.
                LocalToNetwork();
            }
            else
            {
                NetworkToLocal();
            }
        }

        // called from interface IStateAuthorityChanged
        public void StateAuthorityChanged()
        {
            spacesNetworkIdentity.NotifyAuthorityChangeListeners();
        }

        /// <summary>
        /// Returns null when nothing is connected yet or no component of that type exists.
        /// </summary>
        public TComponent FirstOfTypeOrDefault<TComponent>() where TComponent : class
        => SyncComponents?.OfType<TComponent>().FirstOrDefault();

        #region Property Shortcuts
        /// <summary>
        /// Moves the inspector value into network state at spawn; CopyStateToBackingFields mirrors
        /// it back.
        /// </summary>
        public override void CopyBackingFieldsToState(bool called)
        {
            SpacesNetworkId = _SpacesNetworkId;
        }

        public override void CopyStateToBackingFields()
        {
            _SpacesNetworkId = SpacesNetworkId;
        }
        #endregion
    }
}
