/*
 * Activates media walls near the main camera and deactivates distant ones. Awake subscribes to the
 * RoomController's room-loaded event. One frame after each load, every MediaWallController object,
 * including inactive ones, is collected. A loop then runs every distanceUpdateInterval seconds and
 * sets each wall active only while it is within cullDistance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    public class MediaWallCuller : MonoBehaviour
    {
        public float cullDistance = 50f;
        public float distanceUpdateInterval = 0.5f;
        private List<GameObject> allMediaWalls = new List<GameObject>();
        private Camera mainCamera;
        private RoomController roomController;

        void Awake(){
            mainCamera = Camera.main;
            roomController = GameObject.FindObjectOfType<RoomController>();
            roomController.OnRoomLoaded += OnRoomLoaded;
        }

        void OnDestroy(){
            roomController.OnRoomLoaded -= OnRoomLoaded;
        }

        void OnRoomLoaded(string roomName){
            StartCoroutine(GetAllMediaWalls());
        }

        System.Collections.IEnumerator GetAllMediaWalls(){
            yield return null;
            foreach(Melritec.Spaces.MediaWallCtrl.MediaWallController c in GameObject.FindObjectsOfType<Melritec.Spaces.MediaWallCtrl.MediaWallController>(true))
            {
                allMediaWalls.Add(c.gameObject);
            }

            StartCoroutine(CheckDistances());
        }

        System.Collections.IEnumerator CheckDistances(){
            while(true){
                // When no main camera is found, the loop retries the lookup once per second and
                // leaves the walls unchanged.
                if(mainCamera == null){
                    mainCamera = Camera.main;
                    yield return new WaitForSeconds(1.0f);
                    continue;
                }


                foreach(GameObject go in allMediaWalls){
                    // Walls destroyed since they were collected compare equal to null and are
                    // skipped.
                    if(go == null) continue;
                    if(CheckDistance(go.transform.position)){
                        go.SetActive(true);
                    } else {
                        go.SetActive(false);
                    }
                }

                yield return new WaitForSeconds(distanceUpdateInterval);
            }
        }

        bool CheckDistance(Vector3 position){
            // Compares squared lengths to avoid a square root: with cullDistance 50, an offset of
            // (30, 40, 0) gives 900 + 1600 = 2500 ≤ 2500, so the wall stays active.
            return (position - mainCamera.transform.position).sqrMagnitude <= cullDistance * cullDistance;
        }
    }
}
