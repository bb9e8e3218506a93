using System;
using System.Collections;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using UnityEngine;
using UnityEngine.Networking;

namespace Melritec.Spaces
{
    /// <summary>
    /// Downloads the asset bundle of a room scene for RoomController. Rooms, templates and
    /// workspaces of the platform come from the platform; the classic mode takes the bundle from
    /// the customization's roomAssetBundleBaseURL. While loading, isDone is false; afterwards
    /// loadedAssetBundle holds the bundle, or null when the download failed.
    /// </summary>
    public class AssetBundleLoader : MonoBehaviour
    {
        /// <summary>Stored as its number (Content.loadMode, PlayerPrefs), so the order must stay.</summary>
        public enum LoadMode { none, BuiltIn, OnlinePlatform, Workspace }

        public bool isDone { get; private set; } = true;
        public AssetBundle loadedAssetBundle { get; private set; }

        public void LoadAssetBundle(string identifier, Action<string> progressMessage, LoadMode mode)
        {
            isDone = false;
            loadedAssetBundle = null;
            StartCoroutine(LoadRoutine(BundleURL(identifier, mode), progressMessage));
        }

        private static string BundleURL(string identifier, LoadMode mode)
        {
            if (mode == LoadMode.OnlinePlatform || mode == LoadMode.Workspace)
                return SpacesPlatformClient.instance.GetAssetBundleURL(identifier);

            return Singleton<CustomizationLoader>.Instance.customizationSetting.roomAssetBundleBaseURL + identifier;
        }

        private IEnumerator LoadRoutine(string url, Action<string> progressMessage)
        {
            Debug.Log("AssetBundleLoader: loading " + url);
            using (UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(url))
            {
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    progressMessage?.Invoke(string.Format("Downloading... {0:0}%", Mathf.Max(0, request.downloadProgress) * 100));
                    yield return null;
                }

                if (request.result == UnityWebRequest.Result.Success)
                {
                    loadedAssetBundle = DownloadHandlerAssetBundle.GetContent(request);
                }
                else
                {
                    Debug.LogError("AssetBundleLoader: " + request.error + "\nRequest URL was: " + url);
                }
            }
            isDone = true;
        }
    }
}
