// Stand-in helper (no Unity type): fetches the bytes of a URL (http/https) or a local file, for the loaders of images, models and avatars.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    internal static class Download
    {
        static readonly HttpClient http = new HttpClient();
        // Fetches on the network; while one is open a frame waits up to half a second for it, as for UnityWebRequest.
        static readonly List<Task> open = new List<Task>();

        static Download()
        {
            Engine.EarlyUpdate += () =>
            {
                open.RemoveAll(t => t.IsCompleted);
                if (open.Count > 0) Task.WaitAny(open.ToArray(), 500);
            };
            Engine.Resetting += open.Clear;
        }

        /// <summary>The bytes at the URL or path; an exception (HttpRequestException, IOException…) when it cannot be had.</summary>
        internal static async Task<byte[]> Bytes(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("No URL");
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var fetch = Task.Run(async () =>
                {
                    using var answer = await http.GetAsync(uri).ConfigureAwait(false);
                    if (!answer.IsSuccessStatusCode) throw new HttpRequestException("HTTP/1.1 " + (int)answer.StatusCode + " " + answer.ReasonPhrase);
                    return await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                });
                open.Add(fetch);
                return await fetch;
            }
            return await File.ReadAllBytesAsync(uri != null && uri.IsFile ? uri.LocalPath : url);
        }
    }
}
