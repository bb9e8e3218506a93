/*
 * Forwards room requests raised through the static SpacesRoomHelper events to the RoomController
 * on the same GameObject. Awake resolves the controller and subscribes the three handlers, and
 * OnDestroy unsubscribes them. Each handler passes its arguments straight to the matching
 * controller call.
 */
using Melritec.Spaces.SDK;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Type for simply linking Room functionallity with SDK helper
    /// </summary>
    [RequireComponent(typeof(RoomController))]
    public class RoomControllerSDKLink : MonoBehaviour
    {
        private RoomController _roomController;

        private void Awake()
        {
            _roomController = GetComponent<RoomController>();

            // Throwing here stops Awake before the static events are subscribed, so no handler can
            // run against a missing controller.
            if (_roomController == null)
            {
                throw new System.NullReferenceException("Failed to connect to room controller");
            }

            SpacesRoomHelper.LoadCampusRequest += EnterCampus;
            SpacesRoomHelper.LoadContentRequest += LoadContent;
            SpacesRoomHelper.LoadWorkspaceRequest += LoadWorkspace;
        }
        private void OnDestroy()
        {
            // Skips unsubscribing when Awake threw before it could subscribe.
            if (_roomController == null)
            {
                return;
            }

            SpacesRoomHelper.LoadCampusRequest -= EnterCampus;
            SpacesRoomHelper.LoadContentRequest -= LoadContent;
            SpacesRoomHelper.LoadWorkspaceRequest -= LoadWorkspace;
        }

        private void EnterCampus()
        {
            _roomController.EnterCampus();
        }
        private void LoadContent(string contentID, bool multiUser)
        {
            _roomController.EnterLocation(contentID, multiUser);
        }
        private void LoadWorkspace(string workspaceID, bool multiUser)
        {
            _roomController.EnterWorkspace(workspaceID, multiUser);
        }
    }
}
