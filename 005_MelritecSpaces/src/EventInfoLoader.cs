/*
 * Fills the scene's EventInfo after each scene load. Start subscribes LoadEventInfo to
 * RoomController's OnSceneLoaded. Each load then finds the EventInfo, including an inactive one,
 * sets a fixed event name, and builds the exercise array from the local event user's event
 * locations.
 */
using System.Collections.Generic;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces{
    public class EventInfoLoader : MonoBehaviour{
        private void Start(){
            RoomController.instance.OnSceneLoaded += LoadEventInfo;
        }

        private void LoadEventInfo(){
            EventInfo eventInfo = FindObjectOfType<EventInfo>(true);

            if (eventInfo == null){
                Debug.Log("EventInfo not found in scene.");
                return;
            }
            
            eventInfo.eventName = "My Test Event in Spaces";
            var exercisesList = new List<EventInfo.ExerciseData>();

            // Non-event users and users with null locations get an empty array rather than null,
            // so exercises is replaced whenever an EventInfo is found.
            if (LocalPlayer.IsEventUser){
                if (Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_locations != null){
                    foreach (SpacesPlatformClient.Content content in Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_locations){
                        exercisesList.Add(new EventInfo.ExerciseData(){
                            exerciseName = content.locationName,
                            exerciseContentIdentifer = content.identifier,
                        });
                    }
                }
                
            }
            
            eventInfo.exercises = exercisesList.ToArray();
        }
    }
}
