/*
 * Gives each SpacesNetworkIdentity that carries a SpacesNetworkComponent its own Fusion-spawned
 * syncer. On a new room load, and only if no syncer exists yet, every such identity in the scene
 * gets one, inactive identities included. SpawnStuffDuringRuntime does the same for a single
 * identity after checking it. SpawnAndConnect binds the syncer to the identity through InitNetId
 * in the before-spawned callback, so the binding exists before the object is networked, and then
 * names the syncer after the identity.
 */
using Fusion;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesNetworkComponentSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkComponentSyncPrefab;

        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            SpacesNetworkComponentSyncFusion[] syncers = FindObjectsOfType<SpacesNetworkComponentSyncFusion>();
            if (syncers.Length == 0)
            {
                NetworkRunner runner = FindObjectOfType<NetworkRunner>();
                SpacesNetworkIdentity[] ids = FindObjectsOfType<SpacesNetworkIdentity>(true);
                if (ids != null)
                {
                    foreach (SpacesNetworkIdentity spacesNetworkIdentity in ids)
                    {
                        if (spacesNetworkIdentity.GetComponent<SpacesNetworkComponent>() != null)
                        {
                            SpawnAndConnect(runner, spacesNetworkIdentity);
                        }
                    }
                }
            }
        }

        private void SpawnAndConnect(NetworkRunner runner, SpacesNetworkIdentity spacesNetworkIdentity)
        {
            NetworkObject syncerObj = runner.Spawn(spacesNetworkComponentSyncPrefab, null, null, null,
                (NetworkRunner a, NetworkObject syncer) =>
                {
                    syncer.GetComponent<SpacesNetworkComponentSyncFusion>().InitNetId(spacesNetworkIdentity);
                });
            // An identity named Door yields a syncer named "SYNCER - Door".
            syncerObj.name = "SYNCER - " + spacesNetworkIdentity.name;
        }

        public void SpawnStuffDuringRuntime(SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null!", this);
                return;
            }
            // Identities without a SpacesNetworkComponent are refused, matching the filter used at
            // room load.
            if (identity.GetComponent<SpacesNetworkComponent>() == null)
            {
                Debug.LogError("Component is null!", this);
                return;
            }
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            SpawnAndConnect(runner, identity);
        }
    }
}
