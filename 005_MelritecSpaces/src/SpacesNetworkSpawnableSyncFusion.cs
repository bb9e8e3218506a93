using UnityEngine;
using Spaces;
using Spaces.Fusion;
using Spaces.Utils;
using Fusion;
using Debug = Spaces.Utils.Debug;
using System;
using Melritec.Spaces.Common.Playmaker;

namespace Melritec.Spaces
{
    /// <summary>
    /// Networked record of an object spawned at runtime, carrying its identity ID, pooled ID,
    /// spawnable type, position and rotation so other participants can recreate it and remove it
    /// together.
    /// </summary>
    public class SpacesNetworkSpawnableSyncFusion : NetworkBehaviour
    {
        public uint NetworkIdSync => networkIdSync;

        [SerializeField, Networked] private uint networkIdSync { get; set; }
        [SerializeField, Networked] private uint pooledComponentIdSync { get; set; }
        [SerializeField, Networked] private Guid spawnableIdSync { get; set; }
        [Networked] private Vector3 positionSync { get; set; }
        [Networked] private Quaternion rotationSync { get; set; }

        private SpacesNetworkSpawnable spawnable;

        public override void Spawned()
        {
            // Remote peers rebuild the object locally from the networked values; only the state
            // authority spawns the component syncers.
            if (!HasStateAuthority)
            {
                RemoteSetup();
                return;
            }


            SpawnComponentSyncers();
        }

        /// <summary>
        /// Must run on the state authority before Spawned, because Spawned and RemoteSetup read the
        /// networked IDs and transform written here.
        /// </summary>
        public void Setup(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            spawnable = spacesNetworkIdentity.GetComponent<SpacesNetworkSpawnable>();
            // Without a SpacesNetworkSpawnable there is no spawnable ID to share, so nothing is
            // written.
            if (spawnable == null)
            {
                UnityEngine.Debug.LogError("Spawnable is null!", this);
                return;
            }

            // Set the Networking properties for the Identity
            networkIdSync = SpacesNetworkIdentity.GenerateUniqueID();
            // The same ID is set locally and in networkIdSync so remote peers register their copy
            // under an identical ID.
            spacesNetworkIdentity.SpawnedDuringRuntime(networkIdSync);

            // Set the Networking properties for the Pooled Component (if any)
            pooledComponentIdSync = SpacesNetworkPooledComponent.GenerateUniqueID();
            // A pooled ID is generated even when no pooled component exists; it is only applied if
            // one is found.
            if (spacesNetworkIdentity.TryGetComponent<SpacesNetworkPooledComponent>(out SpacesNetworkPooledComponent spacesNetworkPooledComponent))
            {
                spacesNetworkPooledComponent.SpawnedDuringRuntime(pooledComponentIdSync);
            }

            // Set the Spawnable ID
            spawnableIdSync = spawnable.spawnableId;

            // Set the Position and Rotation
            positionSync = spacesNetworkIdentity.transform.position;
            rotationSync = spacesNetworkIdentity.transform.rotation;
        }

        /// <summary>
        /// Depends on Setup having registered the identity under networkIdSync; otherwise the
        /// lookup fails and an error is logged.
        /// </summary>
        private void SpawnComponentSyncers()
        {
            // Retrieve the new SpacesNetworkIdentity
            SpacesNetworkIdentity identity = SpacesNetworkIdentity.GetByID(networkIdSync);
            if (identity != null)
            {
                // Set the name of the GameObject to something useful
                gameObject.name = $"Spawnable-SYNCER - {identity.name}";

                // From the Identity, we get the all the other necessary components
                // SpacesNetworkComponent, SpacesNetworkPlayMakerFSM, ISpacesNetworkVariable, SpacesNetworkActiveState
                // Then, we use the corresponding Spawner to spawn the components
                SpacesNetworkComponent networkedComponent = identity.GetComponent<SpacesNetworkComponent>();
                SpacesNetworkPlayMakerFSM networkedPlayMaker = identity.GetComponent<SpacesNetworkPlayMakerFSM>();
                ISpacesNetworkVariable networkedVariable = identity.GetComponent<ISpacesNetworkVariable>();
                SpacesNetworkActiveState networkedActiveState = identity.GetComponent<SpacesNetworkActiveState>();

                if (networkedComponent != null)
                {
                    // Each spawner is located with FindObjectOfType, so one must exist in the
                    // scene whenever the identity has the matching component.
                    FindObjectOfType<SpacesNetworkComponentSyncSpawner>().SpawnStuffDuringRuntime(identity);
                }
                if (networkedPlayMaker != null)
                {
                    FindObjectOfType<PlayMakerFSMSyncSpawner>().SpawnStuffDuringRuntime(identity); ;
                }
                if (networkedVariable != null)
                {
                    FindObjectOfType<SpacesNetworkVariableSyncSpawner>().SpawnStuffDuringRuntime(identity);
                }
                if (networkedActiveState != null)
                {
                    // Unlike the others, the active-state spawner is given the component itself
                    // rather than the identity.
                    FindObjectOfType<SpacesNetworkActiveStateSyncSpawner>().SpawnStuffDuringRuntime(networkedActiveState);
                }
                return;
            }
            UnityEngine.Debug.LogError($"Identity is null! Could not find ID: {networkIdSync}", this);
        }

        /// <summary>
        /// Searches every spawn controller's prefab table for the spawnable ID and spawns the first
        /// match at the synced position and rotation.
        /// </summary>
        public void RemoteSetup()
        {
            // Find all SpacesNetworkRuntimeSpawnControllers in the scene
            SpacesNetworkRuntimeSpawnController[] spawnControllers = FindObjectsByType<SpacesNetworkRuntimeSpawnController>(FindObjectsSortMode.None);

            SpacesNetworkSpawnable networkSpawnable = null; // Declaring the variable outside the loop to keep it in scope.
            SpacesNetworkIdentity networkSpacesNetworkIdentity = null;

            // Find the appropriate SpacesNetworkSpawnable and spawn it with the controller that holds it
            foreach (SpacesNetworkRuntimeSpawnController spawnController in spawnControllers)
            {
                if (spawnController.prefabTable == null) continue;
                foreach (SpacesNetworkSpawnable n in spawnController.prefabTable.spacesNetworkSpawnables)
                {
                    if (n.spawnableId == spawnableIdSync)
                    {
                        networkSpawnable = n;
                        break;
                    }
                }

                // Stops at the first controller holding the prefab; if none holds it nothing is
                // spawned and the ID is not registered.
                if (networkSpawnable != null)
                {
                    networkSpacesNetworkIdentity = spawnController.SpawnPrefabRemote(networkSpawnable, positionSync, rotationSync);
                    break;
                }
            }

            // Set the Networking properties for the Identity
            if (networkSpacesNetworkIdentity != null)
            {
                // Registers the remote copy under the authority's ID so later lookups by
                // networkIdSync, including despawn, find it.
                networkSpacesNetworkIdentity.SpawnedDuringRuntime(networkIdSync);
            }
        }

        /// <summary>
        /// Only despawns syncers that match this object's ID (its active state by the pooled ID),
        /// and does nothing once the runner is gone or shut down.
        /// </summary>
        private void DespawnComponentSyncers(NetworkRunner runner)
        {
            if (runner == null || runner.IsShutdown)
            {
                return;
            }
            // Find and Despawn SpacesNetworkComponentSyncFusion
            foreach (SpacesNetworkComponentSyncFusion componentSyncFusion in FindObjectsByType<SpacesNetworkComponentSyncFusion>(FindObjectsSortMode.None))
            {
                // Compare the identity of the Synchronizer
                if (componentSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(componentSyncFusion.Object);
                }
            }

            // Find and Despawn PlayMakerFsmSyncFusion
            foreach (PlayMakerFsmSyncFusion playMakerFsmSyncFusion in FindObjectsByType<PlayMakerFsmSyncFusion>(FindObjectsSortMode.None))
            {
                // Compare the identity of the Synchronizer
                if (playMakerFsmSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(playMakerFsmSyncFusion.Object);
                }
            }

            // Find and Despawn SpacesNetworkVariableSyncFusion
            foreach (SpacesNetworkVariableSyncFusion variableSyncFusion in FindObjectsByType<SpacesNetworkVariableSyncFusion>(FindObjectsSortMode.None))
            {
                // Compare the identity of the Synchronizer
                if (variableSyncFusion.NetworkId == networkIdSync)
                {
                    runner.Despawn(variableSyncFusion.Object);
                }
            }

            // Find SpacesNetworkActiveStateSyncFusion holding the active state and remove it
            foreach (SpacesNetworkActiveStateSyncFusion activeStateSyncFusion in FindObjectsByType<SpacesNetworkActiveStateSyncFusion>(FindObjectsSortMode.None))
            {
                // A syncer is shared by up to 64 states, so only one left empty is despawned
                if (activeStateSyncFusion.ActiveStatesDictionary.Remove(pooledComponentIdSync) && activeStateSyncFusion.ActiveStatesDictionary.Count == 0)
                {
                    runner.Despawn(activeStateSyncFusion.Object);
                }
            }
        }

        /// <summary>
        /// The authority removes the syncers it spawned; remote peers remove their local copy of
        /// the object instead.
        /// </summary>
        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            base.Despawned(runner, hasState);
            // Exceptions are logged rather than thrown so a failure here does not interrupt the
            // rest of Fusion's despawn handling.
            try
            {
                if (HasStateAuthority)
                {
                    DespawnComponentSyncers(runner);
                    return;
                }

                // We need to find the SpacesNetworkSpawnable based on the spawnableId
                // It might not be currently spawned, so we cannot rely on other actors to tell us
                SpacesNetworkRuntimeSpawnController spawnController = SpacesNetworkRuntimeSpawnController.GetSpawnControllerForPrefab(spawnableIdSync);
                if (spawnController != null)
                {
                    spawnController.DespawnSpacesNetworkSpawnableRemote(SpacesNetworkIdentity.GetByID(networkIdSync));
                }
                else
                {
                    UnityEngine.Debug.LogError($"Spawnable not found in any prefab table referenced in any SpacesNetworkRuntimeSpawnController!", this);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e, this);
            }
        }
    }
}
