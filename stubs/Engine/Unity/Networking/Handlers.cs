// Stand-in for UnityEngine.Networking's download/upload handlers and WWWForm (url-encoded or multipart bodies).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>Receives the reply body; the request calls ReceiveData for each chunk as it arrives, then CompleteContent.</summary>
    public partial class DownloadHandler : IDisposable
    {
        public bool isDone { get; private set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => null;
        /// <summary>
        /// Always decodes the bytes as UTF-8. Unity instead takes the encoding from the charset in
        /// the reply's Content-Type header, falling back to UTF-8.
        /// </summary>
        protected virtual string GetText()
        {
            var bytes = GetData();
            return bytes != null && bytes.Length > 0 ? Encoding.UTF8.GetString(bytes) : "";
        }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        public virtual void Dispose() { }

        internal bool Receive(byte[] data, int length) => ReceiveData(data, length);
        internal void ContentLength(ulong length) => ReceiveContentLengthHeader(length);
        internal void Complete() { if (isDone) return; isDone = true; CompleteContent(); }
    }

    /// <summary>Keeps the whole body in memory.</summary>
    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        protected override bool ReceiveData(byte[] data, int dataLength) { buffer.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() => buffer.ToArray();
    }

    /// <summary>Base for handlers that process the body themselves as it streams in.</summary>
    public partial class DownloadHandlerScript : DownloadHandler
    {
        public DownloadHandlerScript() { }
        /// <summary>
        /// The preallocated buffer is ignored, so ReceiveData gets a new array for each chunk.
        /// Unity passes this same buffer for every chunk, so a chunk kept from one call would be
        /// overwritten by the next there, but not here.
        /// </summary>
        public DownloadHandlerScript(byte[] preallocatedBuffer) { }
    }

    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}

namespace UnityEngine
{
    /// <summary>Form fields and files; url-encoded, or multipart/form-data once it holds binary data.</summary>
    public partial class WWWForm
    {
        sealed class Part { public string name, fileName, mime; public byte[] content; }
        readonly List<Part> parts = new List<Part>();
        readonly string boundary = "standin" + Guid.NewGuid().ToString("N");
        bool multipart;

        public void AddField(string fieldName, string value) => parts.Add(new Part { name = fieldName, content = Encoding.UTF8.GetBytes(value ?? "") });
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            multipart = true;
            parts.Add(new Part { name = fieldName, content = contents ?? new byte[0], fileName = fileName ?? "file.dat", mime = mimeType ?? "application/octet-stream" });
        }

        public Dictionary<string, string> headers => new Dictionary<string, string>
        {
            ["Content-Type"] = multipart ? "multipart/form-data; boundary=\"" + boundary + "\"" : "application/x-www-form-urlencoded"
        };

        public byte[] data
        {
            get
            {
                var body = new MemoryStream();
                void Write(string s) { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
                if (!multipart)
                {
                    for (int i = 0; i < parts.Count; i++)
                        Write((i > 0 ? "&" : "") + Networking.UnityWebRequest.EscapeURL(parts[i].name) + "=" + Networking.UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(parts[i].content)));
                    return body.ToArray();
                }
                foreach (var p in parts)
                {
                    Write("--" + boundary + "\r\n");
                    if (p.fileName == null) Write("Content-Type: text/plain; charset=\"utf-8\"\r\nContent-disposition: form-data; name=\"" + p.name + "\"\r\n\r\n");
                    else Write("Content-Type: " + p.mime + "\r\nContent-disposition: form-data; name=\"" + p.name + "\"; filename=\"" + p.fileName + "\"\r\n\r\n");
                    body.Write(p.content, 0, p.content.Length);
                    Write("\r\n");
                }
                Write("--" + boundary + "--\r\n");
                return body.ToArray();
            }
        }
    }
}
