/*
 * Forwards tracking events raised through TalritroTrackingHelper to the platform client, only for
 * talritro users and with the local player's talritro_jwt. Each forwarded event stores its room in
 * a static field. The static SubmitLeaveRoom and SubmitLeaveStation then reuse that room to post
 * leave events, which carry no event data of their own. Start subscribes to the helper and clears
 * the room, and OnDestroy unsubscribes.
 */
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    public class TalritroTrackingProvider : MonoBehaviour
    {
        /// <summary>
        /// Static, so all instances and the static leave methods share it; it holds the room of the
        /// last forwarded event and is reset to null in Start.
        /// </summary>
        private static string room;

        void Start()
        {
            TalritroTrackingHelper.OnSubmitTracking += OnSubmitTracking;
            room = null;
        }

        public void OnDestroy()
        {
            TalritroTrackingHelper.OnSubmitTracking -= OnSubmitTracking;
        }

        /// <summary>
        /// Posts only for talritro users. The action enum name is lowercased with underscores turned
        /// to hyphens, so LEAVE_ROOM becomes "leave-room".
        /// </summary>
        private void OnSubmitTracking(TalritroTrackingHelper.TrackingData data)
        {
            if (Singleton<LocalPlayer>.Instance.IsTalritroUser)
            {
                Debug.Log("Sending talritro Tracking event to backend.");
                string action = data.action.ToString().ToLower().Replace("_", "-");
                // Recorded before posting so that later leave events report the most recent room.
                room = data.room;
                SpacesPlatformClient.instance.PostTalritroTrackingEvent(null, null,
                    data.room, action, data.task, data.points, data.max_points, data.trys, Singleton<LocalPlayer>.Instance.talritro_jwt);
            }
            else
            {
                Debug.LogError("Cannot send talritro Tracking Data: Missing JWT, user not logging in as talritro user.");
            }
        }

        public static void SubmitLeaveRoom()
        {
            if (Singleton<LocalPlayer>.Instance.IsTalritroUser)
            {
                // A leave event needs a room from an earlier tracking event; without one nothing
                // is posted.
                if (string.IsNullOrEmpty(room))
                {
                    Debug.Log("room not set, cannot send leave-room event.");
                    return;
                }
                Debug.Log("Sending talritro leave-room tracking event to backend.");
                // Leave events carry an empty task and zero points, max points and tries.
                SpacesPlatformClient.instance.PostTalritroTrackingEvent(null, null, room, "leave-room", "", 0, 0, 0, Singleton<LocalPlayer>.Instance.talritro_jwt);
            }
        }

        public static void SubmitLeaveStation()
        {
            if (Singleton<LocalPlayer>.Instance.IsTalritroUser)
            {
                if (string.IsNullOrEmpty(room))
                {
                    Debug.Log("room not set, cannot send leave-station event.");
                    return;
                }
                Debug.Log("Sending talritro leave-station tracking event to backend.");
                SpacesPlatformClient.instance.PostTalritroTrackingEvent(null, null, room, "leave-station", "", 0, 0, 0, Singleton<LocalPlayer>.Instance.talritro_jwt);
            }
        }
    }
}
