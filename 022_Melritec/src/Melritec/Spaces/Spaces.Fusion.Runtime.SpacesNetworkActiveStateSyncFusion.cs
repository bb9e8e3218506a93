/*
 * Keeps the active flag of scene objects carrying SpacesNetworkActiveState in step across peers
 * through ActiveStatesDictionary, keyed by each object's netId. Keys come from the public Setup or
 * from AddActiveState. Other peers, when spawned, match scene objects to existing keys and read
 * the stored values. Each registered object's onValueChanged points at SendUpdateToMaster, so
 * local toggles go to the state authority, which applies them through UpdateValue.
 */
namespace Melritec.Spaces
{
    using Fusion;
    using Fusion.XR.Shared;
    using System.Collections.Generic;
    using UnityEngine;
    using System;

    public partial class SpacesNetworkActiveStateSyncFusion : NetworkBehaviour
    {
        /// <summary>
        /// Callbacks waiting for the authority's answer, keyed by netId. A second request for the
        /// same netId before the answer replaces the first callback, which is then never called.
        /// </summary>
        Dictionary<uint, Action<bool>> pendingAddRequests = new Dictionary<uint, Action<bool>>();


        SpacesNetworkActiveState[] activeStates;

        /// <summary>
        /// False once the dictionary is full; with a capacity of 16 and 16 entries it is false.
        /// </summary>
        public bool hasCapacity => ActiveStatesDictionary.Count < ActiveStatesDictionary.Capacity;

        public override void Spawned()
        {
            base.Spawned();
            // Only peers without state authority take this path. It finds the local objects and
            // reads the stored values; the state authority does neither here.
            if (!HasStateAuthority)
            {
                Setup();
                ReadValuesFromNetwork();
            }
            Debug.Log("SpacesNetworkActiveStateSyncFusion Spawned", gameObject);
        }

        /// <summary>
        /// Registers the given objects: each non-null entry gets a key holding its current
        /// activeSelf, routes its changes to SendUpdateToMaster and records its current state as
        /// the original.
        /// </summary>
        public void Setup(SpacesNetworkActiveState[] states)
        {
            activeStates = states;
            foreach (var state in activeStates)
            {
                if (state == null)
                    continue;

                ActiveStatesDictionary.Add(state.netId, state.gameObject.activeSelf);
                state.onValueChanged = SendUpdateToMaster;
                state.SetCurrentStateAsOriginal();
            }
        }

        void Setup()
        {
            List<SpacesNetworkActiveState> _states = new List<SpacesNetworkActiveState>();
            // Includes inactive objects, since an object may be switched off right now and still
            // be tracked.
            activeStates = UnityEngine.Object.FindObjectsByType<SpacesNetworkActiveState>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var state in activeStates)
            {
                if (state == null)
                    continue;
                // Objects whose netId has no key are dropped, so activeStates holds only
                // registered objects.
                if (ActiveStatesDictionary.ContainsKey(state.netId))
                {
                    state.onValueChanged = SendUpdateToMaster;
                    state.SetCurrentStateAsOriginal();
                    _states.Add(state);
                }
            }

            activeStates = _states.ToArray();
        }

        /// <summary>
        /// The result arrives by callback, not by return value. The authority adds the state at
        /// once. Another peer asks the authority by RPC. If no authority exists, it waits up to 8
        /// seconds to gain it and reports false if it does not.
        /// </summary>
        public async void AddActiveState(SpacesNetworkActiveState state, Action<bool> callback)
        {
            if (state == null)
            {
                Debug.LogError("AddActiveState failed: state is null.");
                callback?.Invoke(false);
                return;
            }

            if (HasStateAuthority)
            {
                bool result = AddActiveStateInternal(state);
                Debug.Log("We have authority, result: " + result);
                callback?.Invoke(result);
            }
            else if (Object.StateAuthority != PlayerRef.None)
            {
                // Stored before sending so that the answer RPC can find it.
                pendingAddRequests[state.netId] = callback;
                RPC_RequestAddActiveState(state.netId);
                Debug.Log("We don't have authority, sending RPC.");
            }
            else
            {
                await Object.WaitForStateAuthority(8f);

                if (HasStateAuthority)
                {
                    bool result = AddActiveStateInternal(state);
                    Debug.Log("We have received authority, result: " + result);

                    callback?.Invoke(result);
                }
                else
                {
                    Debug.LogError("AddActiveState failed: No State Authority.");
                    callback?.Invoke(false);
                }
            }
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        void RPC_RequestAddActiveState(uint netId, RpcInfo info = default)
        {
            Debug.Log("RPC_RequestAddActiveState: " + netId + " from " + info.Source + " to " + Object.StateAuthority + " on " + Object);
            PlayerRef requester = info.Source;
            // The requester only sends a netId, so the object must be found again on this peer; if
            // it is missing, false is returned.
            SpacesNetworkActiveState state = FindStateByNetId(netId);

            if (state == null)
            {
                Debug.LogError("RPC_RequestAddActiveState failed: Could not find state with netId " + netId);
                RPC_ResponseAddActiveState(netId, false, requester);
                return;
            }

            bool result = AddActiveStateInternal(state);
            RPC_ResponseAddActiveState(netId, result, requester);
        }

        /// <summary>
        /// Targets only the requester. Its callback is looked up by netId and removed after it
        /// runs; an answer with no waiting callback does nothing.
        /// </summary>
        [Rpc(RpcSources.StateAuthority, RpcTargets.Proxies)]
        void RPC_ResponseAddActiveState(uint netId, bool result, [RpcTarget] PlayerRef targetPlayer, RpcInfo info = default)
        {
            Debug.Log("RPC_ResponseAddActiveState: " + netId + " to " + targetPlayer + " on " + Object);
            if (pendingAddRequests.TryGetValue(netId, out Action<bool> callback))
            {
                callback?.Invoke(result);
                pendingAddRequests.Remove(netId);
            }
        }

        SpacesNetworkActiveState FindStateByNetId(uint netId)
        {
            if (activeStates != null)
            {
                foreach (var state in activeStates)
                {
                    if (state != null && state.netId == netId)
                        return state;
                }
            }

            // Fallback for objects not in the cached array, for example ones never registered
            // here; it includes inactive objects.
            var allStates = UnityEngine.Object.FindObjectsOfType<SpacesNetworkActiveState>(true);
            foreach (var state in allStates)
            {
                if (state != null && state.netId == netId)
                    return state;
            }

            return null;
        }


        /// <summary>
        /// Whenever any state authority exists, even this peer, the change goes through the RPC.
        /// Only with no authority does it wait up to 8 seconds and then apply the change locally if
        /// it gained authority; otherwise it only logs a warning.
        /// </summary>
        async void SendUpdateToMaster(bool value, uint index)
        {
            if (Object.StateAuthority == PlayerRef.None)
            {
                await Object.WaitForStateAuthority(8f);

                if (HasStateAuthority)
                    UpdateValue(value, index);
                else
                    Debug.LogWarning("Failed to get authority for SpacesNetworkActiveStateSyncFusion.");
            }
            else
            {
                RPC_SendUpdateToMaster(value, index);
            }
        }

        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        void RPC_SendUpdateToMaster(bool value, uint index)
        {
            UpdateValue(value, index);
        }

        void UpdateValue(bool value, uint id)
        {
            // UpdateValue never inserts keys; a change for an unregistered id is logged and
            // dropped.
            if (ActiveStatesDictionary.ContainsKey(id))
            {
                ActiveStatesDictionary.Set(id, value);
            }
            else
            {
                Debug.LogError("ActiveStatesDictionary does not contain key: " + id, gameObject);
            }
        }
    }

}
