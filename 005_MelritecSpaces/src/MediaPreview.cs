/*
 * Shows a medium's thumbnail in image, looked up by its identifier. SetIdentifier starts
 * SetImageRoutine at once if the component is active; otherwise OnEnable starts it later. The
 * routine gets the URL from a static cache or from the platform client. ProcessThumbnail then
 * either downloads the URL into image or, when the URL is null, hides this object and shows
 * defaultIcon.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces.Platform;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Image))]
    public class MediaPreview : MonoBehaviour
    {
        public Image image;
        public Image defaultIcon;

        /// <summary>
        /// Holds at most one pending identifier, so a second call while inactive replaces the
        /// first.
        /// </summary>
        private string identifierToLoadOnEnable;
        /// <summary>
        /// Static, so it is shared by every MediaPreview and kept for the application's lifetime.
        /// Only non-null URLs are stored, so failed lookups are requested again next time.
        /// </summary>
        static Dictionary<string,string> thumbnailURLCache = new Dictionary<string, string>();

        public void SetIdentifier(string identifier){
            // Coroutines cannot start on an inactive component, so in that case the identifier is
            // left for OnEnable.
            if(isActiveAndEnabled){
                StartCoroutine(SetImageRoutine(identifier));
            } else {
                identifierToLoadOnEnable = identifier;
            }
        }

        public void OnEnable(){
            if(identifierToLoadOnEnable != null){
                StartCoroutine(SetImageRoutine(identifierToLoadOnEnable));
                identifierToLoadOnEnable = null;
            }
        }



        IEnumerator SetImageRoutine(string medium_identifier){
            image.enabled = false;

            // fetch thumbnail URL from Spaces Platform
            string thumbnailURL = null;

            // Check the cache first
            if (thumbnailURLCache.TryGetValue(medium_identifier, out thumbnailURL))
            {
                ProcessThumbnail(thumbnailURL);
                yield break;
            }
           
            ServerCommunicationCore.PlatformRequest req = SpacesPlatformClient.instance.GetMediaObjectThumbnailURL((msg)=>{
                thumbnailURL = msg.thumbnail_url;
                if (thumbnailURL != null)
                {
                    thumbnailURLCache[medium_identifier] = thumbnailURL; // Cache the result
                }
            }, null, medium_identifier);

            // The callback may leave thumbnailURL null, which ProcessThumbnail treats as having no
            // thumbnail.
            yield return new WaitUntil(()=>req.isDone);
            ProcessThumbnail(thumbnailURL);
        }

        private void ProcessThumbnail(string thumbnailURL){
            // If the thumbnail URL is null (if the request fails, or there is no associated content),
            // disable this gameObject and use default icon instead.
            if(thumbnailURL == null){
                gameObject.SetActive(false);
                defaultIcon.gameObject.SetActive(true);

                return;
            }

            // Otherwise download and apply the image as a thumbnail
            image.enabled = true;

            Davinci
            .get()
            .load(thumbnailURL)
            .setFadeTime(0.0f)
            .into(image)
            .start();

            defaultIcon.gameObject.SetActive(false);
        }
    }
}
