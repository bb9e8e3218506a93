/*
 * Runs a visible and audible countdown, captures the main camera into a JPEG and hands it to the
 * media upload routine. TriggerScreenshotSequence stores whether the VR rig is active in vrActive,
 * which ScreenshotSequence and BlinkSequence both read to pick the flat or the VR visuals. The
 * sequence runs a slow blink phase, a fast blink phase and a capture delay, then one offscreen
 * render, the shutter sound, a flash and the upload. With the default settings the capture comes 3
 * × 2 × 0.5 + 3 × 2 × 0.2 + 0.5 = 4.7 seconds after the start.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Melritec.Spaces;
using System.IO;
using Melritec.Spaces.PlayerRig;

namespace Melritec.Spaces
{
    public class ScreenshotController : MonoBehaviour
    {

        /// <summary>
        /// The first instance to wake keeps this reference, and Awake destroys the GameObject of
        /// any later one.
        /// </summary>
        public static ScreenshotController instance;
        #region Variables

        private AudioSource _audioSource;
        /// <summary>
        /// Fetched from the UI settings singleton on first use and then cached; while it is still
        /// null, each read tries the fetch again.
        /// </summary>
        private AudioSource audioSource { get {
                if (_audioSource == null) {
                    _audioSource = Spaces_UI_Settings.instance.audioSource_canvasSpace;
                }
                return _audioSource;
            } 
        }

        [Header("References")]
        public Image redDot;               // Standard red dot UI element
        public Image redDotVR;             // VR variant of red dot UI element
        public Image flash;                // UI element to force white screen

        public GameObject visuals;        // Container for all screenshot visuals
        public GameObject visualsVR;      // Container for VR visuals

        [Header("Slower Blink Settings")]
        [Tooltip("Number of times the dot blinks slowly.")]
        public int slowBlinkCount = 3;
        [Tooltip("Interval (seconds) between toggles in the slow blink phase.")]
        public float slowBlinkInterval = 0.5f;

        [Header("Faster Blink Settings")]
        [Tooltip("Number of times the dot blinks quickly.")]
        public int fastBlinkCount = 3;
        [Tooltip("Interval (seconds) between toggles in the fast blink phase.")]
        public float fastBlinkInterval = 0.2f;

        public float flashDuration = 0.1f;

        [Header("Screenshot Settings")]
        [Tooltip("Delay after the final blink (in seconds) before capturing the screenshot.")]
        public float captureDelay = 0.5f;

        [Tooltip("Audio clip for the slower blink sequence.")]
        public AudioClip slowBeepSound;

        [Tooltip("Audio clip for the faster blink sequence.")]
        public AudioClip fastBeepSound;

        [Tooltip("Camera shutter audio clip.")]
        public AudioClip shutterSound;

        #endregion

        #region Properties
        private string temporaryFilePath;
        #endregion

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Debug.LogWarning("Multiple ScreenshotControllers detected. Destroying the extra one.");
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Only TriggerScreenshotSequence sets this, so starting ScreenshotSequence directly reuses
        /// the last triggered value, which is false before any trigger.
        /// </summary>
        private bool vrActive;
        public void TriggerScreenshotSequence()
        {
            vrActive = PlayerRig.SpacesRigManager.Instance != null &&
                        PlayerRig.SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR;
            StartCoroutine(ScreenshotSequence());
        }

        public IEnumerator ScreenshotSequence(System.Action<string> mediaObjectIdCallback = null, bool waitForLoadMessage = true)
        {
            visuals.SetActive(!vrActive);
            visualsVR.SetActive(vrActive);

            yield return StartCoroutine(BlinkSequence(slowBlinkCount, slowBlinkInterval, slowBeepSound));
            yield return StartCoroutine(BlinkSequence(fastBlinkCount, fastBlinkInterval, fastBeepSound));

            yield return new WaitForSeconds(captureDelay);

            Camera cam = Camera.main;
            // Without a main camera the coroutine stops here, before the visuals are hidden and
            // before anything is captured or uploaded.
            if (cam == null)
                yield break;

            // The visuals are switched off before rendering so the countdown elements are not part
            // of the capture.
            visualsVR.SetActive(false);
            visuals.SetActive(false);

            // Each axis is capped separately: 2560×1440 gives 1920×1080, 1280×720 keeps its size,
            // and 2560×1600 gives 1920×1080 with a different aspect ratio.
            int width = Mathf.Min(Screen.width, 1920);
            int height = Mathf.Min(Screen.height, 1080);
            RenderTexture rt = new RenderTexture(width, height, 24);
            cam.targetTexture = rt;

            Texture2D screenShot = new Texture2D(width, height, TextureFormat.RGB24, false);
            float prevFov = cam.fieldOfView;
            if (UnityEngine.XR.XRSettings.isDeviceActive) { cam.fieldOfView = 60;  }
            cam.Render();
            // ReadPixels copies from whichever RenderTexture is active, so rt must be made active
            // first; Apply then uploads the copied pixels to the texture.
            RenderTexture.active = rt;
            screenShot.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            screenShot.Apply();
            cam.fieldOfView = prevFov;

            // The camera target and the active texture are cleared before Destroy, so the camera
            // renders to the screen again and nothing still points at the destroyed texture.
            cam.targetTexture = null;
            RenderTexture.active = null;
            Destroy(rt);

            // Play shutter sound
            if (audioSource != null && shutterSound != null)
            {
                audioSource.PlayOneShot(shutterSound, 0.7f);
            }

            yield return StartCoroutine(Flash(flashDuration));

            // Local time to the minute, as year-month-day_hour-minute, so two captures within the
            // same minute get the same file name.
            string dateString = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
            byte[] jpgBytes = screenShot.EncodeToJPG(85);


            yield return MediaController.Instance.UploadFileRoutine(jpgBytes, ".jpg", dateString + ".jpg", mediaObjectIdCallback, waitForLoadMessage);
        }


        /// <summary>
        /// Each blink shows the dot for blinkInterval and hides it for blinkInterval, so a phase
        /// lasts 2 × blinkCount × blinkInterval; only the dot matching vrActive is shown, and the
        /// beep plays each time it appears.
        /// </summary>
        private IEnumerator BlinkSequence(int blinkCount, float blinkInterval, AudioClip beep)
        {
            for (int i = 0; i < blinkCount; i++)
            {
                redDot.enabled = !vrActive;
                redDotVR.enabled = vrActive;

                if (audioSource != null && beep != null)
                {
                    audioSource.PlayOneShot(beep, 0.8f);
                }

                yield return new WaitForSeconds(blinkInterval);

                redDot.enabled = false;
                redDotVR.enabled = false;

                yield return new WaitForSeconds(blinkInterval);
            }
        }

        /// <summary>
        /// In XR the flash comes from OVRScreenFade on the main camera, with its fade time and
        /// color swapped for the duration and restored afterwards; without that component no flash
        /// is shown. Otherwise alpha falls from 1 by elapsed frame time, so 0.1 seconds at
        /// 0.02-second frames steps about 0.8, 0.6, 0.4, 0.2, 0.
        /// </summary>
        private IEnumerator Flash(float duration)
        {
            float prevTime;
            if (UnityEngine.XR.XRSettings.isDeviceActive)
            {
                OVRScreenFade fader = Camera.main.GetComponent<OVRScreenFade>();
                if (fader == null)
                    yield break;

                prevTime = fader.fadeTime;
                Color prevColor = fader.fadeColor;
                fader.fadeTime = duration;
                fader.fadeColor = Color.white;
                fader.FadeIn();
                yield return new WaitForSeconds(duration);
                fader.fadeTime = prevTime;
                fader.fadeColor = prevColor;
            }
            else
            {
                flash.color = new Color(1, 1, 1, 1);
                flash.enabled = true;

                prevTime = 0;
                while (prevTime < duration)
                {
                    prevTime += Time.deltaTime;
                    flash.color = new Color(1, 1, 1, 1 - (prevTime / duration));
                    yield return null;
                }

                flash.enabled = false;
            }
        }

        /// <summary>
        /// Returns a temporary screenshot as a Texture2D
        /// </summary>
        public Texture2D LoadTemporaryScreenshot()
        {
            // Returns null with a warning when no path is set or the file is missing; otherwise
            // LoadImage decodes the bytes and replaces the 2×2 placeholder size with the image's
            // own size.
            if (string.IsNullOrEmpty(temporaryFilePath) || !File.Exists(temporaryFilePath))
            {
                Debug.LogWarning("No screenshot found at: " + temporaryFilePath);
                return null;
            }

            byte[] fileData = File.ReadAllBytes(temporaryFilePath);
            Texture2D loadedTexture = new Texture2D(2, 2);
            loadedTexture.LoadImage(fileData);
            return loadedTexture;
        }
    }
}
