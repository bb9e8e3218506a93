// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient, the reply handed to the download handler on the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    /// <summary>
    /// The request runs on a worker thread; every piece of the reply (chunks as they arrive, then the end) is posted
    /// to the engine's synchronization context, so DownloadHandler.ReceiveData, isDone and the async operation's
    /// completion happen on the player loop, in order. While a request is open a frame waits briefly for the network,
    /// so game time (Engine.Wait, Host's wait) does not run ahead of a local server's reply.
    /// </summary>
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbDELETE = "DELETE";

        /// <summary>Longest a frame waits for the network while a request is open (real milliseconds).</summary>
        public static int FrameWaitMilliseconds = 500;

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> open = new List<UnityWebRequest>();
        static readonly SemaphoreSlim arrived = new SemaphoreSlim(0);
        static int generation, posted;

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;
        long contentLength = -1;
        bool aborted;

        static UnityWebRequest()
        {
            Engine.EarlyUpdate += WaitForNetwork;
            Engine.Resetting += () =>
            {
                // A reset cancels the open requests, and the generation check drops every callback
                // already posted for them. Those requests therefore never become done, and their
                // operations never complete.
                Interlocked.Increment(ref generation);
                foreach (var r in open.ToArray()) r.cancel?.Cancel();
                open.Clear();
                Interlocked.Exchange(ref posted, 0);
            };
        }

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds until the request is given up; 0 = no limit.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public float uploadProgress { get; private set; } = -1f;
        public float downloadProgress => isDone ? 1f : contentLength > 0 ? (float)downloadedBytes / contentLength : operation == null ? -1f : 0f;
        public ulong downloadedBytes { get; private set; }

        /// <summary>
        /// Stores any name and value, including an empty name or a null value. Unity throws an
        /// ArgumentException for an empty name, a null value and header names it does not allow.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            requestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can only be sent once");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            HttpRequestMessage message;
            try { message = BuildMessage(); }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is InvalidOperationException)
            {
                Finish(0, Result.ConnectionError, "Cannot resolve destination host");
                return operation;
            }
            open.Add(this);
            int gen = generation;
            var token = cancel.Token;
            Task.Run(() => Transfer(message, gen, token));
            return operation;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            byte[] body = uploadHandler?.data;
            if (body != null)
            {
                var content = new ByteArrayContent(body);
                string type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                message.Content = content;
            }
            foreach (var h in requestHeaders)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }

        /// <summary>Worker side: sends, then posts the reply piece by piece to the player loop.</summary>
        async Task Transfer(HttpRequestMessage message, int gen, CancellationToken token)
        {
            try
            {
                using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    var headers = response.Headers.Concat(response.Content.Headers)
                        .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
                    long length = response.Content.Headers.ContentLength ?? -1;
                    int code = (int)response.StatusCode;
                    Post(gen, () => Headers(code, headers, length));
                    using (var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    {
                        var buffer = new byte[8192];
                        int n;
                        while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                        {
                            var chunk = new byte[n];
                            Buffer.BlockCopy(buffer, 0, chunk, 0, n);
                            Post(gen, () => Receive(chunk));
                        }
                    }
                    bool ok = code >= 200 && code < 300;
                    // Any status outside 200–299 becomes ProtocolError here, including a 3xx reply
                    // that reaches this point. Unity treats only codes of 400 and above as HTTP
                    // errors.
                    Post(gen, () => Finish(code, ok ? Result.Success : Result.ProtocolError,
                        ok ? null : $"HTTP/{response.Version.Major}.{response.Version.Minor} {code} {response.ReasonPhrase}"));
                }
            }
            catch (OperationCanceledException)
            {
                Post(gen, () => Finish(responseCode, Result.ConnectionError, aborted ? "Request aborted" : "Request timeout"));
            }
            catch (Exception e) when (e is HttpRequestException || e is System.IO.IOException)
            {
                Post(gen, () => Finish(responseCode, Result.ConnectionError, "Cannot connect to destination host"));
            }
        }

        static void Post(int gen, Action action)
        {
            if (gen != generation) return;
            Interlocked.Increment(ref posted);
            Engine.SynchronizationContext.Post(_ =>
            {
                if (gen != generation) return;
                Interlocked.Decrement(ref posted);
                action();
            }, null);
            arrived.Release();
        }

        /// <summary>Early in each frame: while requests are open and nothing has arrived yet, wait a little for it.</summary>
        static void WaitForNetwork()
        {
            while (arrived.CurrentCount > 0) arrived.Wait(0);
            if (open.Count == 0 || Volatile.Read(ref posted) > 0) return;
            arrived.Wait(FrameWaitMilliseconds);
        }

        void Headers(int code, Dictionary<string, string> headers, long length)
        {
            if (isDone) return;
            responseCode = code;
            responseHeaders = headers;
            contentLength = length;
            // uploadProgress jumps from -1 straight to 1 when the headers arrive, with no values
            // in between. Unity reports the share of the body sent while the upload runs.
            uploadProgress = 1f;
            if (length >= 0) downloadHandler?.ContentLength((ulong)length);
        }

        void Receive(byte[] chunk)
        {
            if (isDone) return;
            downloadedBytes += (ulong)chunk.Length;
            if (downloadHandler != null && !downloadHandler.Receive(chunk, chunk.Length))
            {
                aborted = true;
                cancel?.Cancel();
                Finish(responseCode, Result.DataProcessingError, "Data Processing Error, see Download Handler error");
            }
        }

        void Finish(long code, Result outcome, string message)
        {
            if (isDone) return;
            responseCode = code;
            result = outcome;
            error = message;
            isDone = true;
            open.Remove(this);
            downloadHandler?.Complete();
            operation?.Complete();
        }

        public void Abort()
        {
            if (isDone || operation == null) return;
            aborted = true;
            cancel?.Cancel();
            Finish(responseCode, Result.ConnectionError, "Request aborted");
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
            cancel?.Dispose();
            cancel = null;
        }

        // ---------------- Factory methods ----------------

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);

        /// <summary>A form POST: url-encoded fields, or multipart when the form holds binary data.</summary>
        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (formData != null)
            {
                byte[] data = formData.data;
                request.uploadHandler = new UploadHandlerRaw(data.Length > 0 ? data : null) { contentType = formData.headers["Content-Type"] };
            }
            return request;
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
    }
}
