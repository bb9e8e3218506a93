/*
 * Loads a picture from a URL into a UI Image when the component is enabled and the Image has no
 * sprite yet. SetURL only stores the address, so it must be called before enabling for the
 * download to use it. The coroutine polls the request, then either builds a sprite from the
 * texture or turns the loading circle into a still error icon.
 */
using System.Collections;
using System.Collections.Generic;
using Spaces.SyncVars;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Melritec.Spaces.MediaWallCtrl
{
    public class ImageController : MonoBehaviour
    {
        [SerializeField] private string url = "";

        [SerializeField] private Image ownImage;
        [SerializeField] private GameObject loadingCircle;
        [SerializeField] private Sprite errorSprite;

        private void OnEnable()
        {
            // A sprite that is already set, for example from an earlier successful download, skips
            // the fetch on re-enable; with an empty URL there is nothing to wait for, so the
            // spinner is hidden.
            if(ownImage.sprite == null && !string.IsNullOrEmpty(url))
                StartCoroutine(DownloadImageRoutine());
            else
                loadingCircle.SetActive(false);
        }

        public void SetURL(string url)
        {
            this.url = url;
        }

        IEnumerator DownloadImageRoutine()
        {
            Debug.Log("Loading image file: " + url);
            UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(url);
            uwr.SendWebRequest();
            while (!uwr.isDone)
            {
                // downloadProgress runs from 0 to 1, so 0.42 is logged as "42".
                Debug.Log("Downloading image..." + (uwr.downloadProgress * 100).ToString("F0"));
                yield return new WaitForSeconds(0.1f);
            }

            // On failure the spinner object becomes the error display: its sprite is swapped, its
            // rotation reset and TurnImage disabled so it stops spinning, and the target Image is
            // hidden.
            if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                uwr.result == UnityWebRequest.Result.ProtocolError ||
                uwr.result == UnityWebRequest.Result.DataProcessingError)
            {
                Debug.LogError("Error downloading imave: " + uwr.error + "\nURL: "+url);
                loadingCircle.GetComponent<Image>().sprite = errorSprite;
                loadingCircle.transform.localRotation = Quaternion.identity;
                loadingCircle.GetComponent<TurnImage>().enabled = false;
                loadingCircle.SetActive(true);
                ownImage.enabled = false;
                // Leaving here keeps the error icon visible instead of reaching the final
                // SetActive(false).
                yield break;
            }
            else if (uwr.result == UnityWebRequest.Result.Success)
            {
                Texture2D texture = DownloadHandlerTexture.GetContent(uwr);

                Sprite s = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                ownImage.sprite = s;
            }


            loadingCircle.SetActive(false);
        }

    }
}
