/*
 * Spawns copies of a prefab at a spawn point through whichever
 * SpacesNetworkRuntimeSpawnController's prefab table lists that prefab's spawnable ID. Start
 * checks the prefab, caches its SpacesNetworkSpawnable and falls back to this object's transform
 * when no spawn point is set. Spawn looks up the controller on every call and passes each instance
 * to it.
 */
using UnityEngine;
using Spaces;

namespace Spaces
{
    public class SpacesNetworkRuntimeSpawner : MonoBehaviour
    {
        [SerializeField] GameObject prefab;

        [Tooltip("If null, will use the spawner object's transform.")]
        [SerializeField] Transform spawnPoint;

        SpacesNetworkSpawnable spawnable;

        /// <summary>
        /// Each failed check logs an error and returns early, leaving spawnable unset.
        /// </summary>
        void Start()
        {
            if (prefab == null)
            {
                Debug.LogError("Prefab is null!", this);
                return;
            }

            spawnable = prefab.GetComponent<SpacesNetworkSpawnable>();

            if (spawnable == null)
            {
                Debug.LogError("Prefab does not have SpacesNetworkSpawnable component!", this);
                return;
            }

            if (spawnPoint == null)
            {
                spawnPoint = transform;
            }
        }

        /// <summary>
        /// Spawns the prefab at the spawn point.
        /// </summary>
        /// <param name="count">How many of these prefabs to spawn</param>
        public void Spawn(int count = 1)
        {
            // The controller lookup searches every controller in the scene on each call rather
            // than caching one. With a count of 0 or less, the loop below spawns nothing.
            SpacesNetworkRuntimeSpawnController spawnController = SpacesNetworkRuntimeSpawnController.GetSpawnControllerForPrefab(spawnable.spawnableId);

            if (spawnController != null)
            {
                for (int i = 0; i < count; i++)
                {
                    spawnController.SpawnPrefab(spawnable, spawnPoint.transform.position, spawnPoint.transform.rotation);
                }
            }
            else
            {
                Debug.LogError("Spawnable not found in any prefab table referenced in any SpacesNetworkRuntimeSpawnController!", this);
            }
        }
    }
}
