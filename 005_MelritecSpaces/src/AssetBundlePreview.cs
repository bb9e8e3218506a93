/*
 * Shows a scene bundle's thumbnail by asking the platform client for a thumbnail URL at width by
 * height, waiting for that request, then loading the URL into image, or hiding image and showing
 * defaultIcon when no URL came back. An identifier set while the component is inactive is held
 * until the next OnEnable, because a coroutine cannot start on an inactive object.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Platform;

namespace Melritec.Spaces
{
    /// <summary>
    /// Thumbnail of a room, template or workspace scene: the platform's thumbnail of its asset
    /// bundle, else the default icon (also for the local "custom" template, which has no bundle).
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class AssetBundlePreview : MonoBehaviour
    {
        public const string CustomTemplateIdentifier = "custom";

        public Image image;
        public Image defaultIcon;
        public int width = 900;
        public int height = 500;

        /// <summary>
        /// Only the latest identifier set while inactive is kept; null means none is pending.
        /// </summary>
        private string identifierToLoadOnEnable;

        public void SetIdentifier(string assetBundleIdentifier)
        {
            if (isActiveAndEnabled)
            {
                StartCoroutine(SetImageRoutine(assetBundleIdentifier));
            }
            else
            {
                identifierToLoadOnEnable = assetBundleIdentifier;
            }
        }

        private void OnEnable()
        {
            if (identifierToLoadOnEnable != null)
            {
                StartCoroutine(SetImageRoutine(identifierToLoadOnEnable));
                identifierToLoadOnEnable = null;
            }
        }

        private IEnumerator SetImageRoutine(string assetBundleIdentifier)
        {
            string thumbnailURL = null;
            // An empty identifier, the custom template or a missing platform client skips the
            // request, so thumbnailURL stays null and the default icon shows.
            if (!string.IsNullOrEmpty(assetBundleIdentifier) && assetBundleIdentifier != CustomTemplateIdentifier && SpacesPlatformClient.instance != null)
            {
                ServerCommunicationCore.PlatformRequest req = SpacesPlatformClient.instance.GetAssetBundleThumbnailURL(
                    msg => { thumbnailURL = msg.thumbnail_url; }, null, assetBundleIdentifier, width, height);
                // Only the success callback sets thumbnailURL; a failed request leaves it null.
                yield return new WaitUntil(() => req.isDone);
            }

            bool hasThumbnail = !string.IsNullOrEmpty(thumbnailURL);
            image.enabled = hasThumbnail;
            if (defaultIcon != null)
                defaultIcon.gameObject.SetActive(!hasThumbnail);
            if (hasThumbnail)
                Davinci.get().load(thumbnailURL).setFadeTime(0.0f).into(image).start();
        }
    }
}
