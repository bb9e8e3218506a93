using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Melritec.Spaces.Clara.Avatar
{
    public class ClaraWorldMessageBubble : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private TMP_Text senderNameText;
        [SerializeField] private GameObject senderNameBackground;
        [SerializeField] private TMP_InputField messageInput;
        [SerializeField] private UnityEngine.UI.Image backgroundImage;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private LayoutElement inputFieldLayoutElement;

        [Header("User Bubble Colors")]
        [SerializeField] private Color userBackgroundColor = new Color(0.2f, 0.4f, 0.8f, 0.9f);
        [SerializeField] private Color userTextColor = Color.white;
        [SerializeField] private Color userNameColor = new Color(0.8f, 0.9f, 1f, 1f);

        [Header("Clara Bubble Colors")]
        [SerializeField] private Color claraBackgroundColor = new Color(0.9f, 0.9f, 0.9f, 0.9f);
        [SerializeField] private Color claraTextColor = Color.black;

        [Header("Speech Clip Bubble Colors")]
        [SerializeField] private Color speechClipBackgroundColor = new Color(0.95f, 0.85f, 0.6f, 0.9f);
        [SerializeField] private Color speechClipTextColor = new Color(0.3f, 0.2f, 0.1f, 1f);

        [Header("Settings")]
        [SerializeField] private int maxDisplayCharacters = 200;

        [Header("Debug")]
        [SerializeField] private ClaraChatMessage.Sender debugPreviewStyle = ClaraChatMessage.Sender.Clara;

        private LayoutElement rootLayoutElement;
        private ContentSizeFitter contentSizeFitter;
        private float cachedBubbleHeight;

        /// <summary>Timestamp recorded when Initialize is called — used to sort bubbles.</summary>
        public DateTime CreatedAt { get; private set; }

        /// <summary>
        /// The preferred height of this bubble. Available immediately after Initialize
        /// without waiting for a layout rebuild.
        /// </summary>
        public float BubbleHeight => cachedBubbleHeight;

        /// <summary>
        /// Applies the default character truncation limit to this bubble's Display field.
        /// Passing 0 or a negative value leaves the current setting unchanged.
        /// </summary>
        public void SetMaxDisplayCharacters(int value)
        {
            // Zero or a negative value would truncate everything, so such values are ignored. The
            // new limit applies only to later text changes; text already shown is not
            // re-truncated.
            if (value > 0) maxDisplayCharacters = value;
        }

        void Awake()
        {
            if (messageInput == null)
            {
                messageInput = GetComponentInChildren<TMP_InputField>();
            }

            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
            }

            // A CanvasGroup is added when none is present, so Initialize can always force the
            // alpha to 1.
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Get or add LayoutElement to control bubble height
            rootLayoutElement = GetComponent<LayoutElement>();
            if (rootLayoutElement == null)
            {
                rootLayoutElement = gameObject.AddComponent<LayoutElement>();
            }

            // Get or add ContentSizeFitter to make the bubble size itself based on content
            contentSizeFitter = GetComponent<ContentSizeFitter>();
            if (contentSizeFitter == null)
            {
                contentSizeFitter = gameObject.AddComponent<ContentSizeFitter>();
            }
            // The bubble sizes its height from its preferred size, which comes from the
            // LayoutElement set in UpdateInputFieldHeight. Width is left as it is.
            contentSizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ConfigureInputFieldForDisplay();
        }

        /// <summary>
        /// Configures the input field as a read-only, rich-text display with a hidden caret.
        /// </summary>
        private void ConfigureInputFieldForDisplay()
        {
            // ConfigureInputFieldForDisplay runs once from Awake. Setting messageInput later
            // leaves the field editable with a visible caret.
            if (messageInput == null) return;

            // The field stays a TMP_InputField so its text can be selected and copied. It is
            // read-only, and its caret is hidden by making it zero width.
            messageInput.readOnly = true;
            messageInput.richText = true;
            messageInput.caretWidth = 0;
            messageInput.selectionColor = new Color(0.2f, 0.5f, 0.9f, 0.4f);
        }

        /// <summary>
        /// This runs in the editor whenever inspector values change, so the colours update live.
        /// Initialize overrides them at runtime.
        /// </summary>
        void OnValidate()
        {
            ApplyDebugPreviewStyle();
        }

        /// <summary>
        /// Editor-only preview — applies the selected debugPreviewStyle's bubble and text colors
        /// without requiring a full Initialize call. Initialize overwrites these values
        /// based on the message's sender.
        /// </summary>
        private void ApplyDebugPreviewStyle()
        {
            Color bgColor, textColor;
            switch (debugPreviewStyle)
            {
                case ClaraChatMessage.Sender.User:
                    bgColor = userBackgroundColor;
                    textColor = userTextColor;
                    break;
                case ClaraChatMessage.Sender.ClaraSpeechClip:
                    bgColor = speechClipBackgroundColor;
                    textColor = speechClipTextColor;
                    break;
                // Any sender value other than User or SpeechClip is previewed with the Clara
                // colours.
                default:
                    bgColor = claraBackgroundColor;
                    textColor = claraTextColor;
                    break;
            }

            if (backgroundImage != null) backgroundImage.color = bgColor;
            if (messageInput != null && messageInput.textComponent != null)
                messageInput.textComponent.color = textColor;

            bool isUser = debugPreviewStyle == ClaraChatMessage.Sender.User;
            if (senderNameBackground != null)
                senderNameBackground.SetActive(isUser);
            else if (senderNameText != null)
                senderNameText.gameObject.SetActive(isUser);
            if (isUser && senderNameText != null)
            {
                // Preview only. Real bubbles take their label from message.SenderName.
                senderNameText.text = ClaraStrings.Get("Clara.Chat.You");
                senderNameText.color = userNameColor;
            }
        }

        public void Initialize(ClaraChatMessage message)
        {
            // This is the local wall-clock time when Initialize runs, not the time the message was
            // sent. Calling Initialize again resets the sort position.
            CreatedAt = DateTime.Now;
            // Determine bubble color based on sender
            Color bgColor, textColor;

            // User is checked before SpeechClip, so a message flagged as both is styled as a user
            // message.
            if (message.IsFromUser)
            {
                // User messages: blue bubble, white text
                bgColor = userBackgroundColor;
                textColor = userTextColor;
            }
            else if (message.IsSpeechClip)
            {
                // SpeechClip messages: gold bubble, brown text
                bgColor = speechClipBackgroundColor;
                textColor = speechClipTextColor;
            }
            else
            {
                // Clara messages: gray bubble, black text
                bgColor = claraBackgroundColor;
                textColor = claraTextColor;
            }

            // Show/hide sender name background when the message has a sender name
            bool hasSender = !string.IsNullOrEmpty(message.SenderName);
            // When a background object is assigned, it alone is toggled. The text is then assumed
            // to be its child, and the text object itself is toggled only when there is no
            // background.
            if (senderNameBackground != null)
            {
                senderNameBackground.SetActive(hasSender);
            }
            else if (senderNameText != null)
            {
                senderNameText.gameObject.SetActive(hasSender);
            }

            if (hasSender && senderNameText != null)
            {
                senderNameText.text = message.SenderName;
                senderNameText.color = userNameColor;
            }

            string displayContent = message.Content;
            // A null Content throws here. At the limit of 200, a 250-character message shows 200
            // characters plus "...".
            if (displayContent.Length > maxDisplayCharacters)
            {
                displayContent = displayContent.Substring(0, maxDisplayCharacters) + "...";
            }

            if (messageInput != null)
            {
                // Ensure we have reference to input field's layout element
                if (inputFieldLayoutElement == null)
                {
                    // This is looked up only once. If the input field has no LayoutElement, only
                    // the root height is set.
                    inputFieldLayoutElement = messageInput.GetComponent<LayoutElement>();
                }

                messageInput.text = displayContent;
                messageInput.ForceLabelUpdate();

                // Set text color to match bubble type
                if (messageInput.textComponent != null)
                {
                    messageInput.textComponent.color = textColor;
                }

                // Calculate and set text height directly
                UpdateInputFieldHeight();

                // Force immediate layout rebuild
                LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());

                // Guard: only start layout coroutine when active; an inactive object
                // cannot start a coroutine.
                if (gameObject.activeInHierarchy)
                {
                    StartCoroutine(DeferredLayoutUpdate());
                }
            }

            // Type-based color: user blue/white, Clara grey/black
            if (backgroundImage != null)
            {
                backgroundImage.color = bgColor;
            }

            // Ensure visible
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }
        }

        /// <summary>
        /// Waits one frame for the TMP layout system to settle, then recalculates
        /// the text input height and rebuilds the layout tree so preferred sizes
        /// are immediately accurate.
        /// </summary>
        private IEnumerator DeferredLayoutUpdate()
        {
            // The layout is rebuilt twice. The immediate rebuild gives a usable height at once.
            // This second pass, one frame later, corrects it once TextMeshPro has final widths.
            yield return null;

            if (messageInput == null) yield break;

            messageInput.ForceLabelUpdate();
            UpdateInputFieldHeight();

            // Rebuild layout on this bubble first
            RectTransform rt = GetComponent<RectTransform>();
            if (rt != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rt);

                // Also force rebuild the parent so it picks up the updated preferred height
                RectTransform parent = rt.parent as RectTransform;
                if (parent != null)
                {
                    // The parent is rebuilt too, so the list containing the bubble picks up the
                    // new preferred height without waiting for its own dirty pass.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(parent);
                }
            }
        }

        /// <summary>
        /// Sets the preferred height of the input field based on text content and line count.
        /// </summary>
        private void UpdateInputFieldHeight()
        {
            if (messageInput == null || messageInput.textComponent == null) return;

            TMP_Text textComponent = messageInput.textComponent;

            // Force text mesh update so GetPreferredValues reflects the current content
            textComponent.ForceMeshUpdate(false, false);

            // Calculate preferred height based on text content
            float width = textComponent.rectTransform.rect.width;
            // Right after instantiation the text component's rect can still be zero-width, so the
            // input field's own rect is used instead.
            if (width <= 0)
            {
                RectTransform inputRT = messageInput.GetComponent<RectTransform>();
                if (inputRT != null)
                    width = inputRT.rect.width;
            }

            // The height is measured at the current width with unbounded height (0), so wrapping
            // follows the text area's width. If neither rect has any width yet, the text is
            // measured unwrapped and the height may come out too small until the deferred pass
            // runs.
            float preferredHeight = textComponent.GetPreferredValues(messageInput.text, width, 0).y;

            // Add a small padding buffer (1px) to prevent content clipping
            preferredHeight = Mathf.Ceil(preferredHeight) + 1f;

            // Set the preferred height on the LayoutElement
            if (inputFieldLayoutElement != null)
            {
                inputFieldLayoutElement.preferredHeight = preferredHeight;
            }

            // Get the height of the sender name background (if visible)
            float senderHeight = 0f;
            // The sender height is only added when the background object is active. Initialize
            // therefore sets that visibility before the height is computed, and the order matters.
            if (senderNameBackground != null && senderNameBackground.activeSelf)
            {
                RectTransform senderRT = senderNameBackground.transform as RectTransform;
                if (senderRT != null)
                {
                    senderHeight = LayoutUtility.GetPreferredHeight(senderRT);
                }
            }

            // Set the self-reported desired height so layout containers can read it without waiting to rebuild
            float totalHeight = preferredHeight + senderHeight;
            if (rootLayoutElement != null)
            {
                rootLayoutElement.preferredHeight = totalHeight;
            }

            // Cache the height for callers.
            cachedBubbleHeight = totalHeight;
        }

        public void SetText(string text)
        {
            if (messageInput == null) return;

            string displayText = text;
            // The same limit is used as in Initialize. A null text throws.
            if (displayText.Length > maxDisplayCharacters)
            {
                displayText = displayText.Substring(0, maxDisplayCharacters) + "...";
            }

            messageInput.text = displayText;
            messageInput.ForceLabelUpdate();

            UpdateInputFieldHeight();

            // Force layout rebuild on this bubble and parents
            LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());

            // Guard: see Initialize — coroutine only starts when active.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(DeferredLayoutUpdate());
            }
        }

        /// <summary>
        /// Removes trailing whitespace from the displayed text, collapsing any empty
        /// rows left by trailing line breaks.
        /// </summary>
        public void TrimTrailingWhitespace()
        {
            if (messageInput == null) return;

            string current = messageInput.text;
            if (string.IsNullOrEmpty(current)) return;

            string trimmed = current.TrimEnd();
            // Nothing changes if there was no trailing whitespace, which avoids a needless rebuild
            // and coroutine.
            if (trimmed.Length == current.Length) return;

            messageInput.text = trimmed;
            messageInput.ForceLabelUpdate();
            UpdateInputFieldHeight();
            LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
            if (gameObject.activeInHierarchy)
                StartCoroutine(DeferredLayoutUpdate());
        }

        /// <summary>
        /// Appends text to the end of the displayed content — used when a speech
        /// continuation lands in the same Display field rather than a new one.
        /// </summary>
        public void AppendText(string text)
        {
            if (messageInput == null) return;

            // Appending to the already-shortened text can cut again, so a bubble that was
            // truncated and then appended to may hold an earlier "..." in the middle. The limit
            // counts only the kept characters; the added "..." sits beyond it.
            string newText = messageInput.text + text;
            if (newText.Length > maxDisplayCharacters)
            {
                newText = newText.Substring(0, maxDisplayCharacters) + "...";
            }

            messageInput.text = newText;
            messageInput.ForceLabelUpdate();
            UpdateInputFieldHeight();
            LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
            if (gameObject.activeInHierarchy)
                StartCoroutine(DeferredLayoutUpdate());
        }
    }
}
