using System;
using System.Linq;
using Melritec.Spaces;
using UnityEngine;
using UnityEngine.UI;
namespace Spaces 
{
    public class SpacesNetworkRuntimeSpawnController : MonoBehaviour
    {
        public SpacesNetworkPrefabTable prefabTable;

        public Action<SpacesNetworkIdentity> onLocallySpawned;
        public Action<SpacesNetworkIdentity> onLocallyDespawned;

        /// <summary>
        /// If weare the owner of the prefab, this will call the local spawn function
        /// </summary>
        public void SpawnPrefab(SpacesNetworkSpawnable spawnable, Vector3 position, Quaternion rotation)
        {
            SpacesNetworkSpawnable prefab;
            CheckPrefabTable(spawnable, out prefab);
            if (prefab == null)
            {
                return;
            }

            // Instantiate the prefab
            GameObject spawnedPrefab = Instantiate(prefab.gameObject, position, rotation);
            SpacesNetworkIdentity identity = spawnedPrefab.GetComponent<SpacesNetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("Identity is null!", this);
                return;
            }

            onLocallySpawned?.Invoke(identity);
        }

        /// <summary>
        /// Spawns the prefab of the given ID in the table. Call this as the owner of the spawned Object. 
        /// </summary>
        public SpacesNetworkIdentity SpawnPrefabRemote(SpacesNetworkSpawnable spawnable, Vector3 position, Quaternion rotation)
        {
            SpacesNetworkSpawnable prefab;
            CheckPrefabTable(spawnable, out prefab);
            if (prefab == null)
            {
                return null;
            }

            // Instantiate the prefab
            GameObject spawnedPrefab = Instantiate(prefab.gameObject, position, rotation);
            SpacesNetworkIdentity identity = spawnedPrefab.GetComponent<SpacesNetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("Identity is null!", this);
                return null;
            }

            return identity;
        }

        /// <summary>
        /// Despawns the spawnable locally and on the network (call from the owner)
        /// </summary>
        /// <param name="identity"></param>
        public void DespawnSpacesNetworkSpawnable(SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                Debug.LogError("Identity is null!", this);
                return;
            }

            onLocallyDespawned?.Invoke(identity);

            Destroy(identity.gameObject);
        }

        public void DespawnSpacesNetworkSpawnableRemote(SpacesNetworkIdentity identity)
        {
            if (identity == null)
            {
                return;
            }

            Destroy(identity.gameObject);
        }

        private void CheckPrefabTable(SpacesNetworkSpawnable spawnable, out SpacesNetworkSpawnable prefab)
        {
            if (prefabTable == null)
            {
                Debug.LogError("Prefab table is null!", this);
                prefab = null;
                return;
            }

            if (spawnable == null)
            {
                Debug.LogError("Spawnable is null!", this);
                prefab = null;
                return;
            }

            prefab = null;
            // Look for the prefab in the table
            foreach (SpacesNetworkSpawnable spawnableInTable in prefabTable.spacesNetworkSpawnables)
            {
                if (spawnableInTable.spawnableId == spawnable.spawnableId)
                {
                    prefab = spawnableInTable;
                    break;
                }
            }

            if (prefab == null)
            {
                Debug.LogError("Prefab not found in prefab table!", this);
                return;
            }
        }

        public static SpacesNetworkRuntimeSpawnController GetSpawnControllerForPrefab(Guid spawnableId)
        {
#if UNITY_2023_1_OR_NEWER
            SpacesNetworkRuntimeSpawnController[] spawnControllers = FindObjectsByType<SpacesNetworkRuntimeSpawnController>(FindObjectsSortMode.None);
#else
            SpacesNetworkRuntimeSpawnController[] spawnControllers = FindObjectsOfType<SpacesNetworkRuntimeSpawnController>();
#endif
            if (spawnControllers == null)
            {
                Debug.LogError("No SpacesNetworkRuntimeSpawnController found!");
            }

            // look through all spawn controllers to find the one that has the spawnable
            foreach (SpacesNetworkRuntimeSpawnController spawnController in spawnControllers)
            {
                if (spawnController.prefabTable == null) continue;
                foreach (SpacesNetworkSpawnable spawnableInTable in spawnController.prefabTable.spacesNetworkSpawnables)
                {
                    if (spawnableInTable.spawnableId == spawnableId)
                    {
                        return spawnController;
                    }
                }
            }

            return null;
        }


    }
}
