/*
 * Subscribes to RoomController's new-room event. For each new room, it hides the mesh of every
 * MediaWall in the scene and spawns one controller prefab per wall through the scene's
 * NetworkRunner. Each controller receives its wall's SpacesNetworkIdentity netId, which it later
 * uses to find that wall as its data holder.
 */
using Fusion;
using Melritec.Spaces.MediaWallCtrl;
using UnityEngine;
using Melritec.Spaces.SDK;
namespace Melritec.Spaces.MediaWallCtrl
{
    public class MediaWallSpawner : MonoBehaviour
    {
        [SerializeField]
        GameObject mediaWallPrefab = null;
        private void Start()
        {
            FindObjectOfType<RoomController>().OnNewRoomLoaded += SpawnMediaWalls;
        }

        private void SpawnMediaWalls()
        {
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            MediaWall[] mediaWallObjects = FindObjectsOfType<MediaWall>();
            if (mediaWallObjects != null && mediaWallObjects.Length > 0)
            {
                foreach (MediaWall mediaWall in mediaWallObjects)
                {
                    mediaWall.gameObject.GetComponent<MeshRenderer>().enabled = false;
                    NetworkObject spawnedNetworkObj = runner.Spawn(mediaWallPrefab);
                    MediaWallController mediaWallController = spawnedNetworkObj.GetComponent<MediaWallController>();
                    mediaWallController.SetDataHolderID(mediaWall.GetComponent<SpacesNetworkIdentity>().netId);


                }
            }
        }
    }
}
