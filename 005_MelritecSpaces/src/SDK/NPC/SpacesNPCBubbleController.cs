/*
 * Shows an NPC's networked chat as speech bubbles on a world-space canvas that floats above an
 * anchor and turns toward the main camera. Create builds the canvas and container, and Bind hooks
 * the network object's events. User messages and non-streamed replies go straight to AddBubble,
 * while stream tokens fill one streaming bubble that is finalized when the response completes or
 * faded on error. A bubble leaves the tracked list when it is trimmed as the oldest or its
 * real-time lifetime ends, and then fades out and is destroyed. Every LateUpdate restacks the
 * tracked bubbles with the newest at the bottom and eases each toward its target height.
 */
using System.Collections;
using System.Collections.Generic;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.SDK.NPC.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// World-space message controller for NPCs. Listens to an
    /// <see cref="SpacesNPCNetworkObject"/>'s network events and spawns
    /// <see cref="ClaraWorldMessageBubble"/> prefabs above the NPC's head.
    /// </summary>
    public class SpacesNPCBubbleController : MonoBehaviour
    {
        #region Private Classes

        /// <summary>
        /// Per-bubble bookkeeping. The coroutine handles are kept so StartFadeOut can stop a
        /// pending lifetime or an earlier fade before starting a new one.
        /// </summary>
        private class ActiveBubble
        {
            public ClaraWorldMessageBubble Bubble;
            public RectTransform RectTransform;
            public CanvasGroup CanvasGroup;
            public Coroutine FadeCoroutine;
            public Coroutine LifetimeCoroutine;
            /// <summary>
            /// Height in container units that RecalculateBubblePositions assigns and LateUpdate
            /// eases anchoredPosition.y toward.
            /// </summary>
            public float TargetY;
            public System.DateTime CreatedAt;
        }

        #endregion

        #region Constants

        private const float CanvasScale = 0.0025f; // 800 canvas units ≈ 2 m world
        /// <summary>
        /// Canvas units, so the bubble column is 360 × 0.0025 = 0.9 units wide in the canvas
        /// object's parent space.
        /// </summary>
        private const float ContainerWidth = 360f;
        /// <summary>
        /// Local offset under the anchor, so the anchor's scale also applies to it.
        /// </summary>
        private const float DefaultWorldVerticalOffset = 0.55f;
        /// <summary>
        /// TrimToMaxVisible trims while the count is at least this value, so the list holds one
        /// entry before an add and two after it.
        /// </summary>
        private const int MaxVisibleBubbles = 2;
        /// <summary>
        /// Seconds of real time, because BubbleLifetimeCoroutine uses WaitForSecondsRealtime.
        /// </summary>
        private const float MessageLifetime = 60f;
        private const float FadeOutDuration = 0.5f;
        private const float BubbleSpacing = 10f;
        /// <summary>
        /// Per-second lerp factor. At 60 fps each frame closes about 8 / 60 ≈ 13% of the remaining
        /// gap.
        /// </summary>
        private const float RepositionSpeed = 8f;
        /// <summary>
        /// Passed to each bubble through SetMaxDisplayCharacters before Initialize.
        /// </summary>
        private const int NpcMaxDisplayCharacters = 800;

        #endregion

        #region Fields

        /// <summary>
        /// Ordered oldest first. Trimming removes index 0, and stacking walks from the end so the
        /// newest bubble sits lowest.
        /// </summary>
        private readonly List<ActiveBubble> activeBubbles = new List<ActiveBubble>();

        private Transform anchorTarget;
        private float verticalOffset;
        private SpacesNPCNetworkObject networkObject;
        private ClaraWorldMessageBubble bubblePrefab;

        private Canvas canvas;
        private RectTransform messageContainer;

        /// <summary>
        /// The bubble that is receiving stream tokens. It is also in activeBubbles, but it has no
        /// lifetime coroutine until FinalizeStreamingBubble starts one.
        /// </summary>
        private ActiveBubble streamingBubble;
        /// <summary>
        /// Lets Bind and Subscribe skip re-adding handlers, which would otherwise run each handler
        /// twice per event.
        /// </summary>
        private bool isSubscribed;

        #endregion

        #region Public Methods

        /// <summary>
        /// Factory: builds a world-space Canvas parented to the given anchor and wires it
        /// to the given prefab.
        /// </summary>
        public static SpacesNPCBubbleController Create(Transform anchor, ClaraWorldMessageBubble bubblePrefab, float verticalOffset = DefaultWorldVerticalOffset)
        {
            // Returns null instead of throwing, so callers must check the result.
            if (anchor == null)
            {
                Debug.LogWarning("[SpacesNPCBubbleController] Create called with null anchor");
                return null;
            }
            if (bubblePrefab == null)
            {
                Debug.LogWarning("[SpacesNPCBubbleController] Create called with null bubblePrefab — assign one on SpacesNPCManager");
                return null;
            }

            // The canvas is a child of the anchor and follows it through the hierarchy. LateUpdate
            // repositions it only if it gets reparented.
            var go = new GameObject("NPCBubbleCanvas");
            go.transform.SetParent(anchor, false);
            go.transform.localPosition = Vector3.up * verticalOffset;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * CanvasScale;

            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            canvas.sortingOrder = 90;

            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();

            // Fields are set directly after AddComponent. The controller is usable only when it is
            // built through this factory.
            var controller = go.AddComponent<SpacesNPCBubbleController>();
            controller.canvas = canvas;
            controller.anchorTarget = anchor;
            controller.verticalOffset = verticalOffset;
            controller.bubblePrefab = bubblePrefab;
            // The container must exist before any bubble can spawn, because AddBubble and
            // StartStreamingBubble return early while messageContainer is null.
            controller.BuildContainer();

            return controller;
        }

        /// <summary>
        /// Rebinds the controller to a (possibly new) network object. Unsubscribes from the old one.
        /// </summary>
        public void Bind(SpacesNPCNetworkObject networkObj)
        {
            if (networkObj == null)
            {
                return;
            }

            // Rebinding to the object that is already subscribed is a no-op, which keeps handlers
            // from being added twice.
            if (networkObject == networkObj && isSubscribed)
            {
                return;
            }

            // Runs before networkObject is reassigned, because Unsubscribe removes the handlers
            // from whichever object the field holds.
            Unsubscribe();
            networkObject = networkObj;
            Subscribe();
        }

        /// <summary>
        /// Shows a bubble with the given text as an NPC message.
        /// </summary>
        public void ShowManualBubble(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Goes through the same path as a non-streamed reply and gets the normal lifetime.
            AddBubble(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, text));
        }

        /// <summary>
        /// Create the bubble container with exact sizing.
        /// </summary>
        private void BuildContainer()
        {
            var containerGO = new GameObject("MessageContainer", typeof(RectTransform));
            containerGO.transform.SetParent(transform, false);
            messageContainer = containerGO.GetComponent<RectTransform>();
            // Bottom-center anchor and pivot put the container's bottom edge at the canvas origin,
            // so bubbles stacked by positive TargetY grow upward above the head.
            messageContainer.anchorMin = new Vector2(0.5f, 0f);
            messageContainer.anchorMax = new Vector2(0.5f, 0f);
            messageContainer.pivot = new Vector2(0.5f, 0f);
            messageContainer.sizeDelta = new Vector2(ContainerWidth, 0);
            messageContainer.anchoredPosition = Vector2.zero;
            messageContainer.localRotation = Quaternion.identity;
            messageContainer.localScale = Vector3.one;
        }

        #endregion

        #region Event Subscription

        private void Subscribe()
        {
            if (networkObject == null || isSubscribed)
            {
                return;
            }

            networkObject.OnUserMessageReceived += HandleUserMessageReceived;
            networkObject.OnStreamTokenReceived += HandleStreamToken;
            networkObject.OnResponseCompleted += HandleResponseComplete;
            networkObject.OnNPCErrorReceived += HandleError;
            isSubscribed = true;
        }

        private void Unsubscribe()
        {
            if (networkObject == null || !isSubscribed)
            {
                return;
            }

            networkObject.OnUserMessageReceived -= HandleUserMessageReceived;
            networkObject.OnStreamTokenReceived -= HandleStreamToken;
            networkObject.OnResponseCompleted -= HandleResponseComplete;
            networkObject.OnNPCErrorReceived -= HandleError;
            isSubscribed = false;
        }

        /// <summary>
        /// Removes the handlers so the network object no longer calls into this destroyed
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            Unsubscribe();
        }

        #endregion

        #region Event Handlers

        private void HandleUserMessageReceived(string senderName, int senderPlayerId, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            // An empty sender name is shown as "Player".
            var msg = new ClaraChatMessage(ClaraChatMessage.Sender.User, message)
            {
                SenderName = string.IsNullOrEmpty(senderName) ? "Player" : senderName
            };
            AddBubble(msg);
        }

        private void HandleStreamToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            // The first token of a response creates the bubble lazily, and later tokens append to
            // it.
            if (streamingBubble == null)
            {
                StartStreamingBubble();
            }

            // StartStreamingBubble can return without creating a bubble (no prefab, no container
            // or an inactive object); the token is then dropped.
            if (streamingBubble != null && streamingBubble.Bubble != null)
            {
                streamingBubble.Bubble.AppendText(token);
            }
        }

        private void HandleResponseComplete(string fullResponse)
        {
            // When a stream is open, the completed text replaces the appended tokens, but only if
            // it is non-empty; otherwise the streamed text stays.
            if (streamingBubble != null)
            {
                FinalizeStreamingBubble(fullResponse);
                return;
            }

            // A completion that arrives without any tokens becomes an ordinary bubble. An empty
            // completion shows nothing.
            if (!string.IsNullOrEmpty(fullResponse))
            {
                var msg = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, fullResponse);
                AddBubble(msg);
            }
        }

        private void HandleError(string error)
        {
            if (streamingBubble != null)
            {
                // The partial reply fades from its current alpha and leaves the stack. Clearing
                // the field makes the next token open a fresh bubble.
                StartFadeOut(streamingBubble);
                activeBubbles.Remove(streamingBubble);
                streamingBubble = null;
            }
        }

        #endregion

        #region Bubble Management

        private void StartStreamingBubble()
        {
            if (bubblePrefab == null || messageContainer == null)
            {
                return;
            }
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // Trimming happens before the add, so the count stays within MaxVisibleBubbles
            // afterward.
            TrimToMaxVisible();

            // Starts empty, and HandleStreamToken fills it through AppendText.
            var message = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, "");
            var bubble = Instantiate(bubblePrefab, messageContainer);
            bubble.SetMaxDisplayCharacters(NpcMaxDisplayCharacters);
            bubble.Initialize(message);

            streamingBubble = new ActiveBubble
            {
                Bubble = bubble,
                RectTransform = bubble.GetComponent<RectTransform>(),
                CanvasGroup = bubble.GetComponent<CanvasGroup>(),
                TargetY = 0f,
                CreatedAt = System.DateTime.Now
            };
            // No lifetime coroutine starts here. The bubble stays until it is finalized, faded by
            // an error, or trimmed as the oldest.
            activeBubbles.Add(streamingBubble);

            RecalculateBubblePositions();
        }

        private void FinalizeStreamingBubble(string content)
        {
            if (streamingBubble == null)
            {
                return;
            }

            if (streamingBubble.Bubble != null && !string.IsNullOrEmpty(content))
            {
                streamingBubble.Bubble.SetText(content);
            }

            // The 60-second lifetime counts from completion, not from the first token.
            streamingBubble.LifetimeCoroutine = StartCoroutine(BubbleLifetimeCoroutine(streamingBubble, MessageLifetime));
            // Clearing the field makes the next token start a new streaming bubble instead of
            // appending to this one.
            streamingBubble = null;
        }

        private void AddBubble(ClaraChatMessage message)
        {
            if (bubblePrefab == null || messageContainer == null)
            {
                return;
            }
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            TrimToMaxVisible();

            var bubble = Instantiate(bubblePrefab, messageContainer);
            bubble.SetMaxDisplayCharacters(NpcMaxDisplayCharacters);
            bubble.Initialize(message);

            var activeBubble = new ActiveBubble
            {
                Bubble = bubble,
                RectTransform = bubble.GetComponent<RectTransform>(),
                CanvasGroup = bubble.GetComponent<CanvasGroup>(),
                TargetY = 0f,
                CreatedAt = System.DateTime.Now
            };

            activeBubble.LifetimeCoroutine = StartCoroutine(BubbleLifetimeCoroutine(activeBubble, MessageLifetime));
            activeBubbles.Add(activeBubble);

            RecalculateBubblePositions();
        }

        private void TrimToMaxVisible()
        {
            // Example: two bubbles are shown and a third arrives. The count is 2 ≥ 2, so the
            // oldest is removed and faded; the count drops to 1 and the add brings it back to 2.
            while (activeBubbles.Count >= MaxVisibleBubbles)
            {
                var oldest = activeBubbles[0];
                activeBubbles.RemoveAt(0);
                StartFadeOut(oldest);
            }
        }

        private IEnumerator BubbleLifetimeCoroutine(ActiveBubble bubble, float lifetime)
        {
            yield return new WaitForSecondsRealtime(lifetime);
            // Removing the entry before the fade takes it out of the layout, so the remaining
            // bubbles close the gap while this one fades where it stands.
            activeBubbles.Remove(bubble);
            StartFadeOut(bubble);
        }

        private void StartFadeOut(ActiveBubble bubble)
        {
            // Stopping the lifetime coroutine keeps a trimmed or errored bubble from being faded a
            // second time when its timer expires.
            if (bubble.LifetimeCoroutine != null)
            {
                StopCoroutine(bubble.LifetimeCoroutine);
                bubble.LifetimeCoroutine = null;
            }

            // A running fade is replaced, and the new one starts from the alpha that fade had
            // reached.
            if (bubble.FadeCoroutine != null)
            {
                StopCoroutine(bubble.FadeCoroutine);
            }

            bubble.FadeCoroutine = StartCoroutine(FadeOutCoroutine(bubble));
        }

        private IEnumerator FadeOutCoroutine(ActiveBubble bubble)
        {
            // Without a CanvasGroup there is nothing to fade, so the bubble is destroyed
            // immediately.
            if (bubble.CanvasGroup == null)
            {
                if (bubble.Bubble != null)
                {
                    Destroy(bubble.Bubble.gameObject);
                }

                yield break;
            }

            float elapsed = 0f;
            float startAlpha = bubble.CanvasGroup.alpha;

            while (elapsed < FadeOutDuration)
            {
                // Unscaled time keeps the fade running when Time.timeScale is 0. Example: 0.25 s
                // into the fade, t = 0.5 and alpha is half the starting value.
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / FadeOutDuration);
                bubble.CanvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, t);
                yield return null;
            }

            // Checked because the bubble object may already have been destroyed, for example along
            // with its parent.
            if (bubble.Bubble != null)
            {
                Destroy(bubble.Bubble.gameObject);
            }
        }

        private void LateUpdate()
        {
            if (anchorTarget == null)
            {
                return;
            }

            // If we are no longer parented to the anchor, follow its position.
            if (transform.parent != anchorTarget)
            {
                // The offset is now applied in world units, so the anchor's rotation and scale no
                // longer affect it.
                Vector3 worldPos = anchorTarget.position + (Vector3.up * verticalOffset);
                transform.position = worldPos;
            }

            var cam = Camera.main;
            if (cam != null)
            {
                // The rotation points the canvas's forward axis from the camera through the
                // canvas, which is the direction in which world-space UI reads the right way
                // round.
                Vector3 toCamera = transform.position - cam.transform.position;
                // Skips the case where the camera sits on the canvas, since LookRotation needs a
                // non-zero direction.
                if (toCamera.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(toCamera);
                }
            }

            // Recalculated every frame because bubble heights change as streamed text grows.
            RecalculateBubblePositions();

            // Smooth repositioning
            foreach (var bubble in activeBubbles)
            {
                if (bubble.RectTransform == null)
                {
                    continue;
                }

                var pos = bubble.RectTransform.anchoredPosition;
                // Exponential easing toward the target. Example: from y = 100 toward 0 at 60 fps,
                // the next y is about 86.7.
                float newY = Mathf.Lerp(pos.y, bubble.TargetY, Time.unscaledDeltaTime * RepositionSpeed);
                // Snaps to the target within 0.5 units so the lerp doesn't creep toward it
                // forever.
                if (Mathf.Abs(newY - bubble.TargetY) < 0.5f)
                {
                    newY = bubble.TargetY;
                }
                pos.y = newY;
                bubble.RectTransform.anchoredPosition = pos;
            }
        }

        private void RecalculateBubblePositions()
        {
            float currentY = 0f;
            // Walks from newest to oldest. Example: the newest bubble is 80 high and gets TargetY
            // 0, so the one above it gets 80 + 10 = 90.
            for (int i = activeBubbles.Count - 1; i >= 0; i--)
            {
                activeBubbles[i].TargetY = currentY;
                float height = 0f;
                if (activeBubbles[i].RectTransform != null)
                {
                    height = activeBubbles[i].RectTransform.rect.height;
                }
                currentY += height + BubbleSpacing;
            }
        }

        #endregion
    }
}
