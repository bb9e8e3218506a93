/*
 * Keeps a networked syncer object in step with each object that a
 * SpacesNetworkRuntimeSpawnController spawns or despawns locally. After every room load it
 * subscribes to the spawn controllers present at that moment. A local spawn creates a syncer bound
 * to the identity, and a local despawn finds the syncer whose NetworkIdSync matches the identity's
 * netId and removes it. OnDestroy drops the subscriptions from the controllers present when it
 * runs.
 */
using Fusion;
using System.Collections;
using UnityEngine;
using Spaces;

namespace Melritec.Spaces
{
    public class SpacesNetworkSpawnableSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkSpawnableSyncPrefab;

        private void Start()
        {
            RoomController.instance.OnRoomLoaded += ConnectRuntimeSpawners;
        }

        private void ConnectRuntimeSpawners(string roomName)
        {
            SpacesNetworkRuntimeSpawnController[] runtimeSpawners = FindObjectsOfType<SpacesNetworkRuntimeSpawnController>();
            foreach (var spawner in runtimeSpawners)
            {
                spawner.onLocallySpawned += OnLocallySpawned;
                spawner.onLocallyDespawned += OnLocallyDespawned;
            }
        }

        private void OnDestroy()
        {
            foreach (var spawner in FindObjectsOfType<SpacesNetworkRuntimeSpawnController>())
            {
                spawner.onLocallySpawned -= OnLocallySpawned;
                spawner.onLocallyDespawned -= OnLocallyDespawned;
            }
        }

        private void OnLocallySpawned(SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null.", this);
                return;
            }
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            // Setup runs in the before-spawned callback, so the syncer carries the identity from
            // the moment it is networked.
            runner.Spawn(spacesNetworkSpawnableSyncPrefab, null, null, null,
                (NetworkRunner runner, NetworkObject syncer) =>
                {
                    syncer.GetComponent<SpacesNetworkSpawnableSyncFusion>().Setup(identity);
                });
        }

        private void OnLocallyDespawned(SpacesNetworkIdentity identity)
        {
            StartCoroutine(OnLocallyDespawnedRoutine(identity));
        }

        private IEnumerator OnLocallyDespawnedRoutine(SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null.", this);
                yield break;
            }

            foreach (var syncer in FindObjectsByType<SpacesNetworkSpawnableSyncFusion>(FindObjectsSortMode.None))
            {
                if (syncer != null && syncer.NetworkIdSync == identity.netId)
                {
                    float waitStartTime = Time.time;
                    // Only the state authority can despawn, so authority is requested and then
                    // polled once per frame for up to 5 seconds; the loop ends early if authority
                    // is granted or the network object goes away.
                    syncer.Object.RequestStateAuthority();
                    while (syncer.Object != null && !syncer.Object.HasStateAuthority && Time.time - waitStartTime < 5f)
                    {
                        yield return null;
                    }
                    // A syncer whose object vanished while waiting needs no despawn, so the
                    // routine simply ends.
                    if (syncer.Object == null) 
                        yield break;
                    if (syncer.Object.HasStateAuthority)
                    {
                        NetworkRunner runner = FindObjectOfType<NetworkRunner>();
                        runner.Despawn(syncer.Object);
                    }
                    else
                    {
                        Debug.LogError("Could not get state authority for despawning.", this);
                    }
                    // Only the first matching syncer is handled; the routine stops here whether or
                    // not the despawn happened.
                    yield break;
                }
            }
        }
    }
}
