/*
 * Shows a short text message in world space above an NPC's microphone button and fades it out
 * after a hold time. CreateForAnchor builds a world-space canvas under the button's root and a
 * popup child, and Build adds the background and text, borrowing a TMP font already present in
 * that hierarchy. Show sets the text, activates the canvas and popup, positions the canvas, and
 * runs a fade-in, hold and fade-out coroutine, replacing any sequence already running. While the
 * popup is visible, LateUpdate keeps the canvas above the anchor and turned toward the main
 * camera.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// In-world popup that shows short messages above an NPC's microphone
    /// button. Built lazily from code (no scene reference needed): one instance
    /// per NPC, parented to the root of the microphone button's hierarchy.
    ///
    /// Used by <see cref="Networking.SpacesNPCNetworkBridge"/> to display
    /// NPC error messages received over the network.
    /// </summary>
    public class SpacesNPCMessagePopup : MonoBehaviour
    {
        /// <summary>
        /// The defaults give about 0.2 s in, 6 s hold and 0.5 s out, so a message stays on screen
        /// for roughly 6.7 s.
        /// </summary>
        private const float DefaultFadeInSeconds = 0.2f;
        private const float DefaultFadeOutSeconds = 0.5f;
        private const float DefaultHoldSeconds = 6f;

        /// <summary>
        /// The canvas sits 0.25 world units above the mic button; at scale 0.0025 the 320 by 96
        /// popup spans 0.8 by 0.24 units in the root's local space.
        /// </summary>
        private const float WorldVerticalOffset = 0.25f;
        private const float CanvasScale = 0.0025f;

        private RectTransform micAnchor;
        private CanvasGroup canvasGroup;
        private TMP_Text messageText;
        private RectTransform rectTransform;
        /// <summary>
        /// Holds the running fade coroutine, or null; Show and HideImmediate stop it so only one
        /// sequence runs at a time.
        /// </summary>
        private Coroutine activeRoutine;

        public static SpacesNPCMessagePopup CreateForAnchor(RectTransform micButton)
        {
            if (micButton == null)
            {
                Debug.LogWarning("[SpacesNPCMessagePopup] CreateForAnchor called with null anchor");
                return null;
            }

            // The canvas is parented to the root of the button's hierarchy, not to the button
            // itself; UpdateWorldPose sets its world position later.
            Transform npcRoot = micButton.root;

            GameObject canvasGo = new GameObject("NPCMessagePopupCanvas");
            canvasGo.transform.SetParent(npcRoot, false);
            canvasGo.transform.localPosition = Vector3.zero;
            canvasGo.transform.localRotation = Quaternion.identity;
            canvasGo.transform.localScale = Vector3.one * CanvasScale;

            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 100;
            canvasGo.AddComponent<CanvasScaler>();
            canvasGo.AddComponent<GraphicRaycaster>();

            // The popup object carries a CanvasGroup so that one alpha fades the background and
            // text together.
            GameObject popupGo = new GameObject("NPCMessagePopup", typeof(RectTransform), typeof(CanvasGroup));
            popupGo.transform.SetParent(canvasGo.transform, false);

            SpacesNPCMessagePopup popup = popupGo.AddComponent<SpacesNPCMessagePopup>();
            popup.micAnchor = micButton;
            // micAnchor must be set before Build, because both the donor font lookup and the first
            // pose read it.
            popup.Build();

            return popup;
        }

        private void Build()
        {
            rectTransform = GetComponent<RectTransform>();
            canvasGroup = GetComponent<CanvasGroup>();
            // The popup starts invisible and never blocks raycasts or input.
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = new Vector2(320, 96);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.localPosition = Vector3.zero;
            rectTransform.localRotation = Quaternion.identity;
            rectTransform.localScale = Vector3.one;

            GameObject bgGo = new GameObject("Background", typeof(RectTransform), typeof(Image));
            bgGo.transform.SetParent(transform, false);
            RectTransform bgRect = bgGo.GetComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            bgRect.offsetMin = Vector2.zero;
            bgRect.offsetMax = Vector2.zero;
            Image bgImage = bgGo.GetComponent<Image>();
            bgImage.color = new Color(0.10f, 0.10f, 0.12f, 0.92f);
            bgImage.raycastTarget = false;

            GameObject textGo = new GameObject("Text", typeof(RectTransform));
            textGo.transform.SetParent(transform, false);
            messageText = textGo.AddComponent<TextMeshProUGUI>();
            RectTransform textRect = messageText.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = new Vector2(12, 8);
            textRect.offsetMax = new Vector2(-12, -8);
            messageText.alignment = TextAlignmentOptions.Center;
            messageText.enableWordWrapping = true;
            // Long text wraps and auto-sizes between 6 and 12 points, then ends in an ellipsis if
            // it still does not fit.
            messageText.overflowMode = TextOverflowModes.Ellipsis;
            messageText.enableAutoSizing = true;
            messageText.fontSizeMin = 6;
            messageText.fontSizeMax = 12;
            messageText.fontSize = 12;
            messageText.color = new Color(1f, 0.92f, 0.75f, 1f);
            messageText.raycastTarget = false;

            // If no font is found in the NPC's hierarchy, the text keeps the TMP default.
            TMP_FontAsset donorFont = FindDonorFont(micAnchor);
            if (donorFont != null)
            {
                messageText.font = donorFont;
            }

            UpdateWorldPose();
        }

        private static TMP_FontAsset FindDonorFont(Transform near)
        {
            if (near == null) return null;
            Transform root = near;
            while (root.parent != null) root = root.parent;
            // The true argument includes inactive objects in the search, and the first TMP_Text
            // found supplies the font.
            TMP_Text existing = root.GetComponentInChildren<TMP_Text>(true);
            return existing != null ? existing.font : null;
        }

        public void Show(string message, float holdSeconds = DefaultHoldSeconds)
        {
            if (messageText == null)
            {
                return;
            }

            float prevAlpha = canvasGroup != null ? canvasGroup.alpha : 0f;
            Debug.Log($"[SpacesNPCMessagePopup] Show: \"{message}\" (prevAlpha={prevAlpha}, active={isActiveAndEnabled})");

            messageText.text = message ?? string.Empty;
            // ForceMeshUpdate rebuilds the text mesh now, so the new text is laid out before the
            // popup appears.
            messageText.ForceMeshUpdate();

            // Both the canvas and the popup are activated, because the coroutine below can only
            // start on an active, enabled component.
            if (transform.parent != null && !transform.parent.gameObject.activeSelf)
            {
                transform.parent.gameObject.SetActive(true);
            }

            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            UpdateWorldPose();

            if (activeRoutine != null)
            {
                StopCoroutine(activeRoutine);
                activeRoutine = null;
            }

            // If the component is still not active and enabled, for example under an inactive
            // ancestor, the message is set to full alpha with no fade sequence.
            if (!isActiveAndEnabled)
            {
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = 1f;
                }
                return;
            }

            activeRoutine = StartCoroutine(FadeSequence(holdSeconds));
        }

        public void HideImmediate()
        {
            if (activeRoutine != null)
            {
                StopCoroutine(activeRoutine);
                activeRoutine = null;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }
        }

        private void LateUpdate()
        {
            // While hidden, the pose work is skipped each frame.
            if (canvasGroup == null || canvasGroup.alpha <= 0f)
            {
                return;
            }

            UpdateWorldPose();
        }

        private void UpdateWorldPose()
        {
            if (micAnchor == null)
            {
                return;
            }

            Transform parentTransform = transform.parent;
            if (parentTransform == null)
            {
                return;
            }

            // The canvas is moved, not the popup itself.
            Vector3 targetPos = micAnchor.position + Vector3.up * WorldVerticalOffset;
            parentTransform.position = targetPos;

            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 direction = parentTransform.position - cam.transform.position;
                // Rotation is skipped when the camera sits at the canvas position, where the
                // direction would be near zero.
                if (direction.sqrMagnitude > 0.0001f)
                {
                    // LookRotation along the camera-to-canvas direction points the canvas's
                    // forward away from the camera, so its readable front faces the viewer.
                    parentTransform.rotation = Quaternion.LookRotation(direction);
                }
            }
        }

        private IEnumerator FadeSequence(float holdSeconds)
        {
            // Fading in starts from the current alpha, so a Show during a fade-out continues from,
            // say, 0.4 instead of dropping to 0.
            yield return Fade(canvasGroup.alpha, 1f, DefaultFadeInSeconds);

            // A hold of zero or less goes straight to the fade-out.
            if (holdSeconds > 0)
            {
                yield return new WaitForSeconds(holdSeconds);
            }

            yield return Fade(canvasGroup.alpha, 0f, DefaultFadeOutSeconds);

            // Cleared at the end so that Show and HideImmediate see no running sequence.
            activeRoutine = null;
        }

        private IEnumerator Fade(float from, float to, float duration)
        {
            if (duration <= 0f)
            {
                canvasGroup.alpha = to;
                yield break;
            }

            // Example: a 0.2 s fade from 0 to 1 at 0.05 s frames sets alpha to 0.25, 0.5, 0.75 and
            // 1; the final assignment sets the exact target whatever the last step was.
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                canvasGroup.alpha = Mathf.Lerp(from, to, Mathf.Clamp01(t / duration));
                yield return null;
            }
            canvasGroup.alpha = to;
        }
    }
}
