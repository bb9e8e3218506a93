// Stand-in for UnityWebRequestAssetBundle and DownloadHandlerAssetBundle: no bundle format here, a downloaded bundle holds one scene named after its file.
using System;

namespace UnityEngine
{
    public partial class AssetBundle
    {
        internal string[] scenePaths;

        /// <summary>A streamed-scene bundle holding one scene of the name.</summary>
        internal static AssetBundle OfScene(string scene) => new AssetBundle { name = scene, isStreamedSceneAssetBundle = true, scenePaths = new[] { "Assets/Scenes/" + scene + ".unity" } };
    }
}

namespace UnityEngine.Networking
{
    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, 0), null);
        public static UnityWebRequest GetAssetBundle(string uri, uint crc) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
    }

    /// <summary>
    /// Keeps nothing of the body: once the download succeeded, the bundle is a streamed-scene bundle
    /// whose one scene is named after the URL's last path segment (without extension), so loading
    /// that scene makes an empty scene of the room's name.
    /// </summary>
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        readonly string uri;
        AssetBundle bundle;

        public DownloadHandlerAssetBundle(string url, uint crc) { uri = url; }

        protected override void CompleteContent()
        {
            string path = new Uri(uri).AbsolutePath.TrimEnd('/');
            string scene = System.IO.Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1)));
            bundle = AssetBundle.OfScene(scene);
        }

        /// <summary>The bundle of a successful download, else null.</summary>
        public static AssetBundle GetContent(UnityWebRequest www)
        {
            return www != null && www.result == UnityWebRequest.Result.Success ? (www.downloadHandler as DownloadHandlerAssetBundle)?.bundle : null;
        }
    }
}
