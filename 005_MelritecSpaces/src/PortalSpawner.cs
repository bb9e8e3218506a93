/*
 * Adds a PortalHandler to every Portal in the scene, inactive ones included, each time
 * RoomController reports a room load. The subscription is made in Start and removed in OnDestroy.
 */
using UnityEngine;

namespace Melritec.Spaces {
    public class PortalSpawner : MonoBehaviour{
        private void Start(){
            RoomController.instance.OnRoomLoaded += SpawnPortals;
        }

        private void OnDestroy(){
            if (RoomController.instance != null){
                // The null check skips unsubscribing when no RoomController instance remains.
                RoomController.instance.OnRoomLoaded -= SpawnPortals;
            }
        }
        
        private void SpawnPortals(string roomName = null) {
            Portal[] portals = FindObjectsOfType<Portal>(true);

            if (portals.Length == 0){
                Debug.Log(string.Format("found {0} portals in scene!", portals.Length));
            }

            if (portals == null) return;
            
            foreach (Portal portal in portals) {
                portal.gameObject.AddComponent<PortalHandler>();
            }
            
        }
    }
}
