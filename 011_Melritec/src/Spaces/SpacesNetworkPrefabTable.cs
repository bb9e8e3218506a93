using Spaces;
using UnityEngine;
namespace Spaces
{
    /// <summary>
    /// This is an asset that contains a list of prefabs that can be spawned by the SpacesNetworkRuntimeSpawnController
    /// Create instances of this asset to have different sets of instantiable objects. This object references SpacesNetworkSpawnables
    /// which the spawn controller uses to spawn the prefabs. 
    /// </summary>
    [CreateAssetMenu(fileName = "SpacesNetworkPrefabTable", menuName = "Spaces/SpacesNetworkPrefabTable", order = 0)]
    public class SpacesNetworkPrefabTable : ScriptableObject
    {
        /// <summary>
        /// Lookups return the first entry with a matching id, so duplicate ids make later entries
        /// unreachable.
        /// </summary>
        public SpacesNetworkSpawnable[] spacesNetworkSpawnables;

        /// <summary>
        /// Has no body, so uniqueness of ids is never checked here.
        /// </summary>
        public void EnsureSpawnableIdsAreUnique()
        {
    
        }
    }
}
