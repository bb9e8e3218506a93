using System;

namespace Melritec.Spaces
{
    /// <summary>
    /// One media wall slot: an uploaded image ID plus an optional website link for that image.
    /// </summary>
    [Serializable]
    public class MediaItem
    {
        public string imageID;
        public string url;

        public MediaItem(string imageID = "", string url = "")
        {
            this.imageID = imageID;
            this.url = url;
        }

        /// <summary>
        /// Validates and corrects the URL to ensure it starts with proper protocol
        /// </summary>
        /// <returns>Validated URL</returns>
        public string GetValidatedUrl()
        {
            // Null or empty is returned unchanged, so an image without a link stays empty.
            if (string.IsNullOrEmpty(url)) return url;

            // Remove any newlines and trim
            string cleanUrl = url.Replace("\n", "").Replace("\r", "").Trim();

            // Check if URL already starts with https:// or http://
            if (cleanUrl.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) || 
                cleanUrl.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
            {
                return cleanUrl;
            }
            // Add https:// prefix to ensure proper URL format
            return "https://" + cleanUrl;
        }
    }
}
