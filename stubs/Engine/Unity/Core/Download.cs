// Stand-in helper (no Unity type): fetches the bytes of a URL (http/https) or a local file, for the loaders of images, models and avatars.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    internal static class Download
    {
        static readonly HttpClient http = new HttpClient();

        /// <summary>The bytes at the URL or path; an exception (HttpRequestException, IOException…) when it cannot be had.</summary>
        internal static async Task<byte[]> Bytes(string url)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("No URL");
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using var answer = await http.GetAsync(uri);
                if (!answer.IsSuccessStatusCode) throw new HttpRequestException("HTTP/1.1 " + (int)answer.StatusCode + " " + answer.ReasonPhrase);
                return await answer.Content.ReadAsByteArrayAsync();
            }
            return await File.ReadAllBytesAsync(uri != null && uri.IsFile ? uri.LocalPath : url);
        }
    }
}
