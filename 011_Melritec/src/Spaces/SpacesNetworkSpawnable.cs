using System;
using Melritec.Spaces;
using UnityEngine;
using UnityEngine.Serialization;

namespace Spaces
    {
    /// <summary>
    /// Unity cannot serialize Guid, so the id is mirrored into a string field and rebuilt after
    /// load.
    /// </summary>
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    ///<summary>
    ///Saving this component in a gameobject allows it to be spawned and tracked by the SpacesNetworkRuntimeSpawnController.
    ///To spawn it, add that component to a scene, and refer to this script in the prefab table assigned to that controller.
    ///Each script needs its own unique guid so it can be mapped to a prefab in the table. 
    ///</summary>
    public class SpacesNetworkSpawnable : MonoBehaviour, ISerializationCallbackReceiver
    {
        //The Id that is unique for each spawnable type.
        [NonSerialized]
        public Guid spawnableId;

        //Note that we need the string version of the Guid for Unity Serialization
        public string spawnableIdString;

        /// <summary>
        /// This will despawn the spawned instance (locally and on the network)
        /// </summary>
        public void Despawn()
        {
            // Finds the controller by this type's id; if none holds it, the call silently does
            // nothing.
            SpacesNetworkRuntimeSpawnController spawnController = SpacesNetworkRuntimeSpawnController.GetSpawnControllerForPrefab(spawnableId);

            if (spawnController == null)
            {
                return;
            }

            spawnController.DespawnSpacesNetworkSpawnable(GetComponent<SpacesNetworkIdentity>());
        }

        //Serializes as a string
        public void OnBeforeSerialize()
        {
            if (spawnableId == Guid.Empty)
                spawnableId = Guid.NewGuid();
            spawnableIdString = spawnableId.ToString();
        }

        //Deserializes as a guid
        public void OnAfterDeserialize()
        {
            if (!string.IsNullOrEmpty(spawnableIdString))
                spawnableId = new Guid(spawnableIdString);
            else
            {
                // An empty string produces a fresh random id that is kept in the string so it
                // survives the next save; until saved, each load of an unsaved asset can produce a
                // different id.
                spawnableId = Guid.NewGuid();
                spawnableIdString = spawnableId.ToString();
            }
        }
    }
}
