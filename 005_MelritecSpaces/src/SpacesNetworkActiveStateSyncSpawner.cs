/*
 * Creates Fusion-networked syncer objects that each carry up to 64 SpacesNetworkActiveState
 * components. When a new room loads and no syncer exists yet, SpawnStuff collects every active
 * state in the scene, inactive ones included, and spawns enough syncers. PopulateSyncer fills each
 * syncer with its block of 64 inside the spawn's before-spawned callback. States added at runtime
 * go through AddActiveStateToSyncer, which offers the state to existing syncers with free capacity
 * one at a time and spawns a new syncer only when none accepts it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;


namespace Melritec.Spaces
{
    public class SpacesNetworkActiveStateSyncSpawner : MonoBehaviour
    {
        public const int ACTIVE_STATES_PER_SYNCER = 64;

        public GameObject spacesNetworkActiveStateSyncPrefab;

        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            SpacesNetworkActiveStateSyncFusion[] syncers = FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>();
            // Skipping the spawn when any syncer already exists keeps a repeated room-load event
            // from spawning a second set.
            if (syncers.Length == 0)
            {
                NetworkRunner runner = FindObjectOfType<NetworkRunner>();
                SpacesNetworkActiveState[] _spacesNetworkActiveStates = FindObjectsByType<SpacesNetworkActiveState>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                if (_spacesNetworkActiveStates != null)
                {
                    int numSyncers = 1;
                    if (_spacesNetworkActiveStates.Length > ACTIVE_STATES_PER_SYNCER)
                    {
                        // The block count comes from integer division: 65 states give 65 / 64 + 1
                        // = 2 syncers, while 64 or fewer stay at 1.
                        numSyncers = _spacesNetworkActiveStates.Length / ACTIVE_STATES_PER_SYNCER + 1;
                    }
                    for (int i = 0; i < numSyncers; i++)
                    {
                        // Filling happens in the before-spawned callback, so the syncer holds its
                        // states by the time it is networked; i selects which block of 64 it
                        // takes.
                        runner.Spawn(spacesNetworkActiveStateSyncPrefab, null, null, null, ((NetworkRunner a, NetworkObject obj) => { InitializeOnBeforeSpawned(obj, _spacesNetworkActiveStates, i); }));
                    }
                }
            }
        }

        private void InitializeOnBeforeSpawned(NetworkObject obj, SpacesNetworkActiveState[] _spacesNetworkActiveStates, int i)
        {
            PopulateSyncer(_spacesNetworkActiveStates, i, obj.GetComponent<SpacesNetworkActiveStateSyncFusion>());
        }

        private static void PopulateSyncer(SpacesNetworkActiveState[] _spacesNetworkActiveStates, int i, SpacesNetworkActiveStateSyncFusion syncer)
        {
            // The array is always 64 long, and slots past the end of the list stay null; with 70
            // states, syncer 1 gets indices 64 to 69 in slots 0 to 5 and nulls after them.
            SpacesNetworkActiveState[] activeStates = new SpacesNetworkActiveState[ACTIVE_STATES_PER_SYNCER];
            for (int j = 0; j < ACTIVE_STATES_PER_SYNCER; j++)
            {
                int index = i * ACTIVE_STATES_PER_SYNCER + j;
                if (index < _spacesNetworkActiveStates.Length)
                {
                    activeStates[j] = _spacesNetworkActiveStates[index];
                }
            }
            syncer.Setup(activeStates);
        }

        public void SpawnStuffDuringRuntime(SpacesNetworkActiveState newState)
        {
            StartCoroutine(AddActiveStateToSyncer(newState));
        }

        private IEnumerator AddActiveStateToSyncer(SpacesNetworkActiveState newState)
        {
            SpacesNetworkActiveStateSyncFusion[] existingSyncers = FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>();
            bool added = false;

            foreach (var syncer in existingSyncers)
            {
                Debug.Log("Syncer " + syncer.name + " has capacity: " + syncer.hasCapacity);
                if (syncer.hasCapacity)
                {
                    bool callbackReceived = false;
                    // AddActiveState answers through a callback, so the coroutine waits for it
                    // before trying the next syncer; a syncer that refuses leaves added false and
                    // the loop moves on.
                    syncer.AddActiveState(newState, (bool success) =>
                    {
                        added = success;
                        callbackReceived = true;
                    });

                    yield return new WaitUntil(() => callbackReceived);

                    if (added)
                    {
                        Debug.Log("Successfully added to existing syncer");
                        yield break;
                    }
                }
            }

            // No suitable syncer found, spawn a new one
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            if (runner == null)
            {
                Debug.LogError("No NetworkRunner found. Cannot create new syncer.");
                yield break;
            }

            NetworkObject newSyncerObject = null;
            Debug.Log("Atempting to spawn new syncer.");
            // The spawned object arrives through the before-spawned callback, and the coroutine
            // checks once per frame until it has been set.
            runner.Spawn(spacesNetworkActiveStateSyncPrefab, null, null, null,
                (NetworkRunner runner, NetworkObject obj) =>
                {
                    newSyncerObject = obj;
                });

            yield return new WaitUntil(() => newSyncerObject != null);

            SpacesNetworkActiveStateSyncFusion newSyncer = newSyncerObject.GetComponent<SpacesNetworkActiveStateSyncFusion>();

            if (newSyncer == null)
            {
                Debug.LogError("Failed to get SpacesNetworkActiveStateSyncFusion component from new syncer.");
                yield break;
            }

            // The new syncer is set up with a one-element array holding only the new state.
            newSyncer.Setup(new SpacesNetworkActiveState[] { newState });
        }
    }
}
