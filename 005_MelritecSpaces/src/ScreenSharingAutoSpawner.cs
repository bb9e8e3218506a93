/*
 * Spawns one networked screen-sharing prefab for every SpacesFixedScreenSharingScreen found,
 * inactive ones included, each time RoomController reports a new room. Each spawned object
 * receives its screen's data through SetScreenData.
 */
using UnityEngine;
using Fusion;

namespace Melritec.Spaces
{
    public class ScreenSharingAutoSpawner : MonoBehaviour
    {
        [SerializeField]
        private GameObject screenSharingAutoSpawnPrefab;

        private void Start()
        {
            // Subscribes once in Start, so a RoomController must already exist in the scene at
            // that point.
            FindObjectOfType<Melritec.Spaces.RoomController>().OnNewRoomLoaded += SpawnScreenSharingScreens;   
        }

        private void SpawnScreenSharingScreens()
        {
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            SpacesFixedScreenSharingScreen[] screenSharingScreens = FindObjectsByType<SpacesFixedScreenSharingScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            Debug.Log("Spawning Screensharing Screens");
            if (screenSharingScreens != null && screenSharingScreens.Length > 0)
            {
                foreach (var screen in screenSharingScreens)
                {
                    // The prefab is placed at the screen and turned 180 degrees about the screen's
                    // up axis, so it faces the opposite way.
                    NetworkObject spawnedObj = runner.Spawn(screenSharingAutoSpawnPrefab, screen.transform.position, screen.transform.rotation * Quaternion.Euler(0f, 180f, 0f));
                    spawnedObj.GetComponent<ScreenSharingAutoSpawnSetupController>().SetScreenData(screen);
                }
            }

        }
    }
}
