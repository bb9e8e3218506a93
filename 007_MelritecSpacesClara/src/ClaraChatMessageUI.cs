using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Individual message UI element for chat bubbles.
    /// Displays the message content, handles styling based on sender,
    /// and positions itself within a horizontal layout group.
    /// </summary>
    public class ClaraChatMessageUI : MonoBehaviour, IScrollHandler
    {
        [Header("UI References")]
        [SerializeField] private TMP_InputField messageInput;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private LayoutElement layoutElement;
        [SerializeField] private LayoutElement inputFieldLayoutElement;
        [SerializeField] private TMP_Text senderNameText;
        [SerializeField] private GameObject senderNameBackground;

        [Header("Styling")]
        [SerializeField] private Color userMessageColor = new Color(0.2f, 0.6f, 0.9f, 1f);
        [SerializeField] private Color claraMessageColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        [SerializeField] private Color speechClipMessageColor = new Color(0.95f, 0.85f, 0.6f, 1f);
        [SerializeField] private Color userTextColor = Color.white;
        [SerializeField] private Color claraTextColor = Color.black;
        [SerializeField] private Color speechClipTextColor = new Color(0.3f, 0.2f, 0.1f, 1f);

        [Header("Layout")]
        [SerializeField] private float maxWidthPercentage = 0.75f;

        [Header("Debug")]
        [SerializeField] private ClaraChatMessage.Sender debugPreviewStyle = ClaraChatMessage.Sender.Clara;

        private RectTransform rectTransform;
        private ScrollRect parentScrollRect;
        private bool heightUpdatePending;

        private HorizontalLayoutGroup layoutGroup;

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();
            parentScrollRect = GetComponentInParent<ScrollRect>();
            layoutGroup = GetComponent<HorizontalLayoutGroup>();
            ConfigureInputFieldForDisplay();
        }

        private void OnEnable()
        {
            // A deferred height update cut short by deactivation is resumed here.
            if (heightUpdatePending)
                StartCoroutine(DeferredHeightUpdate());
        }

        /// <summary>
        /// Forward scroll events to the parent ScrollRect so that scrolling
        /// works even when hovering over the message content.
        /// </summary>
        public void OnScroll(PointerEventData eventData)
        {
            if (parentScrollRect != null)
                parentScrollRect.OnScroll(eventData);
        }

        /// <summary>
        /// Turns the input field into a read-only display so the bubble text can still be selected
        /// and copied, and rich-text links still render, while typing is impossible.
        /// </summary>
        private void ConfigureInputFieldForDisplay()
        {
            if (messageInput == null) 
                return;

            // Disable input capabilities
            messageInput.readOnly = true;
            messageInput.richText = true;  // Enable rich text for hyperlink support
            // A zero caret width hides the blinking cursor that would otherwise appear when the
            // read-only field gains focus.
            messageInput.caretWidth = 0;
            messageInput.selectionColor = new Color(0.2f, 0.5f, 0.9f, 0.4f);  // Selected text highlight color
        }

        /// <summary>
        /// Runs in the editor whenever a serialized value changes, so the bubble previews the
        /// chosen sender colors without entering play mode.
        /// </summary>
        private void OnValidate()
        {
            // Update preview in editor when debugPreviewStyle changes
            ApplyDebugPreviewStyle();
        }

        /// <summary>
        /// Apply styling based on debugPreviewStyle for editor preview.
        /// </summary>
        private void ApplyDebugPreviewStyle()
        {
            Color bgColor;
            Color txtColor;

            switch (debugPreviewStyle)
            {
                case ClaraChatMessage.Sender.User:
                    bgColor = userMessageColor;
                    txtColor = userTextColor;
                    break;
                case ClaraChatMessage.Sender.ClaraSpeechClip:
                    bgColor = speechClipMessageColor;
                    txtColor = speechClipTextColor;
                    break;
                // Any sender other than User or ClaraSpeechClip falls back to the Clara colors,
                // which also matches the default value of the field.
                default:
                    bgColor = claraMessageColor;
                    txtColor = claraTextColor;
                    break;
            }

            if (backgroundImage != null)
            {
                backgroundImage.color = bgColor;
            }

            if (messageInput != null && messageInput.textComponent != null)
            {
                messageInput.textComponent.color = txtColor;
            }
        }

        /// <summary>
        /// Initialize the message UI with content and styling.
        /// </summary>
        /// <param name="message">The message data to display</param>
        /// <param name="containerWidth">Width of the message container for sizing</param>
        public void Initialize(ClaraChatMessage message, float containerWidth)
        {
            // Without the input field there is nowhere to put the text, so the bubble is left
            // unstyled and unsized.
            if (messageInput == null)
            {
                Debug.LogError("[ClaraChatMessageUI] Message input reference is not assigned!");
                return;
            }

            // Set the content
            messageInput.text = message.Content;

            // Force the text field to update and display
            messageInput.ForceLabelUpdate();

            // Set sender name visibility and content (only show for user messages with sender names)
            bool shouldShowSenderName = !string.IsNullOrEmpty(message.SenderName) && message.IsFromUser;

            if (senderNameBackground != null)
            {
                senderNameBackground.SetActive(shouldShowSenderName);
            }

            if (senderNameText != null)
            {
                senderNameText.gameObject.SetActive(shouldShowSenderName);
            }

            if (shouldShowSenderName && senderNameText != null)
            {
                senderNameText.text = message.SenderName;
            }
            
            // Set padding based on sender name visibility (10px top when showing, 0px when not)
            if (layoutGroup == null)
            {
                layoutGroup = GetComponent<HorizontalLayoutGroup>();
            }
            if (layoutGroup != null)
            {
                // The 10 pixel top padding makes room for the sender name label; without it the
                // label would overlap the bubble text.
                layoutGroup.padding.top = shouldShowSenderName ? 10 : 0;
            }
            
            // Style based on sender (overrides preview editor values)
            ApplyStyling(message);
            
            // Position based on sender
            ApplyLayout(message.IsFromUser, containerWidth);

            // Size text field to content
            UpdateInputFieldHeight();
        }
        
        /// <summary>
        /// Apply styling to this element based on message sender and special conditions.
        /// </summary>
        private void ApplyStyling(ClaraChatMessage message)
        {
            Color bgColor;
            Color txtColor;

            // User takes priority over speech clip, so a message flagged as both is drawn with the
            // user colors.
            if (message.IsFromUser)
            {
                bgColor = userMessageColor;
                txtColor = userTextColor;
            }
            else if (message.IsSpeechClip)
            {
                // Speech clip messages (public AI messages) use distinct styling
                bgColor = speechClipMessageColor;
                txtColor = speechClipTextColor;
            }
            else
            {
                bgColor = claraMessageColor;
                txtColor = claraTextColor;
            }

            if (backgroundImage != null)
            {
                backgroundImage.color = bgColor;
            }

            if (messageInput != null && messageInput.textComponent != null)
            {
                messageInput.textComponent.color = txtColor;
            }
        }
        
        /// <summary>
        /// Position the message element based on sender within the scroll view.
        /// User messages appear on the right, Clara messages on the left.
        /// Always updates the LayoutElement's preferredWidth to match the current container width.
        /// </summary>
        /// <param name="isFromUser">Whether this is a user message</param>
        /// <param name="containerWidth">Width of the message container for sizing calculation</param>
        private void ApplyLayout(bool isFromUser, float containerWidth)
        {
            // Always update preferred width to account for container width changes
            if (layoutElement != null)
            {
                // The width is recomputed on every call, so a bubble can be re-laid out after the
                // container resizes; for example, a 400 pixel container with 0.75 gives a 300
                // pixel preferred width.
                layoutElement.preferredWidth = containerWidth * maxWidthPercentage;
            }
            
            // Position based on sender
            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }
            
            if (rectTransform != null)
            {
                // User messages align to the right, Clara messages to the left
                // The anchor and pivot both need to be set correctly for alignment
                float xAnchor = isFromUser ? 1f : 0f;
                float xPivot = isFromUser ? 1f : 0f;
                
                rectTransform.anchorMin = new Vector2(xAnchor, 0.5f);
                rectTransform.anchorMax = new Vector2(xAnchor, 0.5f);
                rectTransform.pivot = new Vector2(xPivot, 0.5f);
            }
        }
        
        /// <summary>
        /// Update the text content of the message input field.
        /// </summary>
        /// <param name="text">The new text content</param>
        public void SetText(string text)
        {
            if (messageInput != null)
            {
                // A bubble hidden because its text was blank is shown again once real text
                // arrives; whitespace-only text leaves it hidden.
                if (!string.IsNullOrWhiteSpace(text) && !gameObject.activeSelf)
                    gameObject.SetActive(true);
                messageInput.text = text;
                UpdateInputFieldHeight();
            }
        }

        /// <summary>
        /// Remove trailing whitespace from the message content.
        /// </summary>
        public void TrimTrailingWhitespace()
        {
            if (messageInput == null)
            {
                return;
            }

            string currentText = messageInput.text;
            if (string.IsNullOrEmpty(currentText))
            {
                return;
            }

            string trimmedText = currentText.TrimEnd();
            if (trimmedText.Length == currentText.Length)
            {
                return;
            }

            messageInput.text = trimmedText;
            // The height is deferred here, so several edits in one frame cause a single
            // re-measure.
            ScheduleHeightUpdate();
        }

        /// <summary>
        /// Append text to the existing message content.
        /// </summary>
        /// <param name="text">The text to append</param>
        public void AppendText(string text)
        {
            if (messageInput != null)
            {
                // Leading whitespace is dropped only from the first chunk of an empty bubble, so a
                // streamed reply does not start with blank space while spaces between later chunks
                // are kept.
                if (string.IsNullOrEmpty(messageInput.text))
                    text = text.TrimStart();
                if (!string.IsNullOrEmpty(text))
                {
                    // The bubble is activated before the text is appended, so the deferred height
                    // update can start its coroutine; StartCoroutine fails on an inactive object.
                    if (!gameObject.activeSelf)
                        gameObject.SetActive(true);
                    messageInput.text += text;
                    ScheduleHeightUpdate();
                }
            }
        }

        /// <summary>
        /// Collapses repeated requests into one measurement at the end of the frame, after
        /// TextMeshPro has laid out all of the text appended so far.
        /// </summary>
        private void ScheduleHeightUpdate()
        {
            if (heightUpdatePending)
            {
                return;
            }

            heightUpdatePending = true;

            // Coroutines cannot run on an inactive object, so in that case the height is measured
            // right away and the pending flag is cleared.
            if (!gameObject.activeInHierarchy)
            {
                UpdateInputFieldHeight();
                heightUpdatePending = false;
                return;
            }

            StartCoroutine(DeferredHeightUpdate());
        }

        private System.Collections.IEnumerator DeferredHeightUpdate()
        {
            yield return new WaitForEndOfFrame();
            UpdateInputFieldHeight();
            heightUpdatePending = false;
        }

        private void UpdateInputFieldHeight()
        {
            if (messageInput == null || messageInput.textComponent == null)
            {
                return;
            }

            // Blank or whitespace-only content hides the whole bubble instead of leaving an empty
            // colored box, and the preferred height is left as it was.
            if (string.IsNullOrWhiteSpace(messageInput.text))
            {
                gameObject.SetActive(false);
                return;
            }

            TMP_Text textComponent = messageInput.textComponent;

            // Force the text to update its geometry
            textComponent.ForceMeshUpdate(false, false);
            
            // Get the actual preferred height of the text
            float textHeight = textComponent.preferredHeight;

            // Set the height to match the text content
            if (inputFieldLayoutElement != null)
            {
                inputFieldLayoutElement.preferredHeight = textHeight;
            }
        }
    }
}
