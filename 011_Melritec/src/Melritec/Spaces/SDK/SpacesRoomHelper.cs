/*
 * Lets content request loading the campus, a workspace or content by raising static events that a
 * listener subscribes to. Each method logs the request and logs an error when no listener is
 * attached. It then still raises the event, which does nothing when there are no subscribers.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.SDK
{
    public class SpacesRoomHelper : MonoBehaviour
    {
        public static event Action LoadCampusRequest;
        /// <summary>
        /// Static, so no component instance is needed; subscribers stay attached until they
        /// unsubscribe.
        /// </summary>
        public static void LoadCampus()
        {
            Debug.Log("Request loading Spaces campus");

            if (LoadCampusRequest == null)
            {
                Debug.LogError(
                    "Cannot load campus while not connected to Spaces app. Open content with the Spaces player.");
            }

            LoadCampusRequest?.Invoke();
        }

        public static event Action<string, bool> LoadWorkspaceRequest;
        /// <summary>
        /// multiUser defaults to true; the log shows it as Multi-User or Single-User, and both
        /// arguments reach the listener unchanged.
        /// </summary>
        public static void LoadWorkspace(string workspaceID, bool multiUser = true)
        {
            Debug.Log(
                $"Request loading Spaces workspace:\r\nID: {workspaceID}\r\n{(multiUser ? "Multi-User" : "Single-User")}");

            if (LoadWorkspaceRequest == null)
            {
                Debug.LogError(
                    "Cannot load workspaces while not connected to Spaces app. Open content with the Spaces player.");
            }

            LoadWorkspaceRequest?.Invoke(workspaceID, multiUser);
        }

        public static event Action<string, bool> LoadContentRequest;
        public static void LoadContent(string contentID, bool multiUser = true)
        {
            Debug.Log(
                $"Request loading Spaces content:\r\nID: {contentID}\r\n{(multiUser ? "Multi-User" : "Single-User")}");

            if (LoadContentRequest == null)
            {
                Debug.LogError(
                    "Cannot load Spaces content while not connected to Spaces app. Open content with the Spaces player.");
            }

            LoadContentRequest?.Invoke(contentID, multiUser);
        }
    }
}
