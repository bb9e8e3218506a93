/*
 * Plays one video page. Awake routes the VideoPlayer's audio into a child or added AudioSource and
 * hooks the prepare and error events. OnEnable prepares the video into a 1280x720 RenderTexture
 * shown on a RawImage, and OnDestroy releases that texture. The mute state is stored so it can be
 * reapplied once preparation finishes.
 */
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
namespace Melritec.Spaces.MediaWallCtrl {
    public class VideoController : MonoBehaviour {
        [SerializeField]
        VideoPlayer ownVC;
        [SerializeField]
        RawImage videoScreen;
        RenderTexture videoTexture;
        [SerializeField]
        GameObject loadingCircle;
        [SerializeField]
        Sprite errorSprite;

        AudioSource audioSource;
        bool isMuted = false;

        void Awake() {
            audioSource = GetComponentInChildren<AudioSource>();
            if (audioSource == null) {
                audioSource = gameObject.AddComponent<AudioSource>();
            }
            
            ownVC.audioOutputMode = VideoAudioOutputMode.AudioSource;
            ownVC.SetTargetAudioSource(0, audioSource);
            
            ownVC.prepareCompleted += OnVideoPrepared;
            // On error the spinner becomes a static error sprite: its rotation is reset, TurnImage
            // is disabled, and the player itself is disabled.
            ownVC.errorReceived += (vp, e) => {
                Debug.LogError("Failed to load " + ownVC.url);
                loadingCircle.GetComponent<Image>().sprite = errorSprite;
                loadingCircle.transform.localRotation = Quaternion.identity;
                loadingCircle.GetComponent<TurnImage>().enabled = false;
                loadingCircle.SetActive(true);
                ownVC.enabled = false;
            };
        }

        void OnVideoPrepared(VideoPlayer vp) {
            loadingCircle.SetActive(false);
            ApplyMuteState();
        }

        /// <summary>
        /// Runs each time the page is shown. An already prepared video only hides the spinner;
        /// otherwise preparation starts.
        /// </summary>
        void OnEnable() {
            if (ownVC.isPrepared) {
                loadingCircle.SetActive(false);
            } else {
                PrepareVideo();
            }
        }

        void PrepareVideo() {
            // The texture is created once and reused across re-enables, with no depth buffer.
            if (videoTexture == null) {
                videoTexture = new RenderTexture(1280, 720, 0);
            }
            ownVC.targetTexture = videoTexture;
            videoScreen.texture = videoTexture;
            ownVC.Prepare();
        }

        void OnDestroy() {
            if (videoTexture != null) {
                videoTexture.Release();
                Destroy(videoTexture);
                videoTexture = null;
            }
        }

        public void SetupVideo(string url) {
            Debug.Log("SetupVideo URL: " + url);
            ownVC.url = url;
        }


        /// <summary>
        /// Stores the state before applying it, so a video still preparing picks it up in
        /// OnVideoPrepared.
        /// </summary>
        public void MuteVideo(bool state, int index) {
            Debug.Log("Set Video Audio: " + (state ? "mute" : "unmute"));
            isMuted = state;
            ApplyMuteState();
        }
        
        void ApplyMuteState() {
            if (audioSource != null) {
                audioSource.mute = isMuted;
                Debug.Log($"Applied mute state: {isMuted}, AudioSource mute: {audioSource.mute}");
            }
        }
    }
}
