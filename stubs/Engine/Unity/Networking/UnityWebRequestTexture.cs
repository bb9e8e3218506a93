// Stand-in for UnityEngine.Networking's texture download: a GET whose handler decodes the body (PNG) into a Texture2D.
using System.IO;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }

    /// <summary>Keeps the body and decodes it once it is complete; texture is null when the body is no decodable image.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        Texture2D decoded;

        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { }

        public Texture2D texture => decoded;

        protected override bool ReceiveData(byte[] data, int dataLength) { buffer.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() => buffer.ToArray();

        protected override void CompleteContent()
        {
            var t = new Texture2D(2, 2);
            decoded = t.LoadImage(buffer.ToArray()) ? t : null;
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }
}
