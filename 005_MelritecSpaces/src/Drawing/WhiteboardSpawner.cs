/*
 * Replaces whiteboard placeholders in a freshly loaded room with networked whiteboards spawned
 * through Fusion's NetworkRunner. Start hooks SpawnWhiteboards to RoomController.OnNewRoomLoaded.
 * Each Whiteboard placeholder found is hidden, and a small or large prefab is spawned at its
 * position and rotation as a scene object, with its local scale copied. SpawnManually spawns the
 * small prefab from the context menu.
 */
using Fusion;
using UnityEngine;

namespace Melritec.Spaces.Drawing
{
    public class WhiteboardSpawner : MonoBehaviour
    {
        [SerializeField]
        private GameObject WhiteboardPrefab;

        [SerializeField]
        private GameObject WhiteboardLargePrefab;

        /// <summary>
        /// Needs a RoomController in the scene when Start runs; the handler is never removed here,
        /// so each new room load runs the spawn pass again.
        /// </summary>
        void Start()
        {
            //can't hurt to be sure they are spawned before the player join, as early as Start should be fine
            FindObjectOfType<RoomController>().OnNewRoomLoaded += SpawnWhiteboards;

        }


        private void SpawnWhiteboards()
        {
            {
                //search for placeholders
                var possibleLocations = FindObjectsOfType<Whiteboard>();

                if (possibleLocations == null || possibleLocations.Length == 0)
                {
                    //no placeholders found, abort mission
                    return;
                }

                foreach (var location in possibleLocations)
                {
                    var runner = FindObjectOfType<NetworkRunner>();
                    // Any size other than Small uses the large prefab.
                    GameObject prefab = location.size == Whiteboard.Size.Small ? WhiteboardPrefab : WhiteboardLargePrefab;

                    // A missing prefab ends the whole pass, so later placeholders are neither
                    // spawned nor hidden.
                    if (prefab == null)
                    {
                        Debug.LogError("No prefab for whiteboard found, abort.");
                        return;
                    }

                    location.GetComponent<MeshRenderer>().enabled = false;

                    //new position
                    var pos = location.transform.position;
                    var rot = location.transform.rotation;

                    var boardSpawn = runner.Spawn(prefab, pos, rot, isSceneObject: true);

                    // A failed spawn also ends the pass; boards spawned for earlier placeholders
                    // remain.
                    if (boardSpawn == null)
                    {
                        Debug.LogError("Could not spawn whiteboard, abort.");
                        return;
                    }

                    // The placeholder's local scale is copied to the spawned board, so the board
                    // keeps the size the placeholder had in the room.
                    boardSpawn.transform.localScale = location.transform.localScale;

                }
            }

        }
 
        [ContextMenu("SpawnManually")]
        public void SpawnManually()
        {
            var runner = FindObjectOfType<NetworkRunner>();
            if(runner != null)
                runner.Spawn(WhiteboardPrefab);
            else
            {
                Debug.LogWarning("WhiteboardSpawner: no NetworkRunner found, cannot spawn whiteboard.");
            }
        }

    }

}
