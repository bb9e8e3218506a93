/*
 * Gives each SpacesNetworkIdentity that carries an ISpacesNetworkVariable component its own
 * Fusion-spawned syncer. On a new room load, and only if no variable syncer exists yet, every such
 * identity in the scene gets one, inactive identities included. SpawnStuffDuringRuntime does the
 * same for a single identity after checking it. SpawnAndConnect binds the syncer through InitNetId
 * in the before-spawned callback, so the binding exists before the object is networked, and then
 * names the syncer after the identity.
 */
using Fusion;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesNetworkVariableSyncSpawner : MonoBehaviour
    {
        public GameObject spacesNetworkVariableSyncPrefab;

        private void Start()
        {
            RoomController.instance.OnNewRoomLoaded += SpawnStuff;
        }

        private void SpawnStuff()
        {
            SpacesNetworkVariableSyncFusion[] syncers = FindObjectsOfType<SpacesNetworkVariableSyncFusion>();
            if (syncers.Length == 0)
            {
                NetworkRunner runner = FindObjectOfType<NetworkRunner>();
                SpacesNetworkIdentity[] ids = FindObjectsOfType<SpacesNetworkIdentity>(true);
                if (ids != null)
                {
                    foreach (SpacesNetworkIdentity spacesNetworkIdentity in ids)
                    {
                        if (spacesNetworkIdentity.GetComponent<ISpacesNetworkVariable>() != null)
                        {
                            SpawnAndConnect(runner, spacesNetworkIdentity);
                        }
                    }
                }
            }
        }

        private void SpawnAndConnect(NetworkRunner runner, SpacesNetworkIdentity spacesNetworkIdentity)
        {
            NetworkObject syncerObj = runner.Spawn(spacesNetworkVariableSyncPrefab, null, null, null,
                (NetworkRunner a, NetworkObject syncer) =>
                {
                    syncer.GetComponent<SpacesNetworkVariableSyncFusion>().InitNetId(spacesNetworkIdentity);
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
            // Identities without an ISpacesNetworkVariable component are refused, matching the
            // filter used at room load.
            if (identity.GetComponent<ISpacesNetworkVariable>() == null)
            {
                Debug.LogError("Component is null!", this);
                return;
            }
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            SpawnAndConnect(runner, identity);
        }
    }
}
