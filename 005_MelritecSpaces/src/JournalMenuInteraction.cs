/*
 * Runs a journal options menu. Its button icon rotates between 0 and -45 degrees as the options
 * panel opens or closes, and hovering configured buttons slides a localized hint in and out. A
 * static list of every live instance lets opening one menu close the others, and selecting the
 * input field closes this one. Hint display is a small state machine over showingHint,
 * hintCoroutine, nextHintMessage and showNextAfterHide: a new message while one is visible first
 * slides the old one out, then HintAnimation slides the queued one in. OnDisable resets all of
 * this state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Melritec.Spaces;

namespace Melritec.Spaces
{
    public class JournalMenuInteraction : MonoBehaviour
    {
        [SerializeField] private GameObject openButtonIcon;
        [SerializeField] private GameObject optionsPanel;
        [SerializeField] private TMP_InputField inputField;

        /// <summary>
        /// Seconds for the icon rotation; at zero or less the loop is skipped and the icon snaps to
        /// its end angle.
        /// </summary>
        public float animationDuration;

        /// <summary>
        /// Anchored y positions of the hint when shown and hidden, which HintAnimation interpolates
        /// between; hintHidePos has no initializer, so it is 0 unless serialized.
        /// </summary>
        [SerializeField] private float hintShowPos = 20f;
        [SerializeField] private float hintHidePos;
        [SerializeField] private float hintAnimationDuration = 0.3f;
        [SerializeField] private GameObject hintGameObject;
        [SerializeField] private TextMeshProUGUI hintText;

        /// <summary>
        /// Hover targets wired once in Start; entering a button shows its localized hint and
        /// leaving it hides the hint.
        /// </summary>
        [SerializeField] private List<ButtonHint> buttonHints = new List<ButtonHint>();

        // Static list to track all instances of this class
        private static List<JournalMenuInteraction> allMenus = new List<JournalMenuInteraction>();

        [System.Serializable]
        public class ButtonHint
        {
            public GameObject button;
            public LocalizedString hintMessage;
        }

        private bool isOpen = false;
        /// <summary>
        /// Non-null while the icon rotation runs; ToggleMenu, and so Close, ignore calls until it
        /// clears.
        /// </summary>
        private Coroutine toggleCoroutine;
        /// <summary>
        /// Handle of the running HintAnimation, or null; a non-null handle with showingHint false
        /// means a hide is in progress.
        /// </summary>
        private Coroutine hintCoroutine;

        // Track the current and next hint message
        private string currentHintMessage;
        private string nextHintMessage;
        /// <summary>
        /// Set at the start of each HintAnimation, so it tracks where the hint is heading, not
        /// where it has arrived.
        /// </summary>
        private bool showingHint = false;
        /// <summary>
        /// Asks the finishing hide animation to slide nextHintMessage in instead of deactivating
        /// the hint.
        /// </summary>
        private bool showNextAfterHide = false;

        /// <summary>
        /// Closes all instances of JournalMenuInteraction except the given one
        /// </summary>
        private static void CloseAllMenusExcept(JournalMenuInteraction exceptMenu)
        {
            // Close on another menu only takes ToggleMenu's closing branch, which leaves allMenus
            // unchanged during this loop.
            foreach (var menu in allMenus)
            {
                if (menu != exceptMenu && menu.isOpen)
                {
                    menu.Close();
                }
            }
        }
        
        /// <summary>
        /// Closes all instances of JournalMenuInteraction
        /// </summary>
        public static void CloseAllMenus()
        {
            // Null matches no instance, so every open menu is closed.
            CloseAllMenusExcept(null);
        }

        private void Awake()
        {
            // Add this instance to the list when it's created
            if (!allMenus.Contains(this))
            {
                allMenus.Add(this);
            }
        }

        private void OnEnable()
        {
            // Make sure hint is hidden when component is enabled
            if (hintGameObject != null)
            {
                // Each enable starts with the hint hidden at its hidden position.
                hintGameObject.SetActive(false);
                SetHintPosition(hintHidePos);
            }
        }

        private void Start()
        {
            if (inputField != null)
            {
                // Focusing the text input closes this menu's options.
                inputField.onSelect.AddListener((_) => { Close(); });
            }

            // The panel starts hidden, matching isOpen being false.
            optionsPanel.SetActive(false);
            SetupButtonHints();
        }

        private void SetupButtonHints()
        {
            foreach (var buttonHint in buttonHints)
            {
                if (buttonHint.button != null && buttonHint.hintMessage != null)
                {
                    // An EventTrigger is reused or added, and all its existing entries are
                    // replaced by the two hover entries below.
                    EventTrigger eventTrigger = buttonHint.button.GetComponent<EventTrigger>();
                    if (eventTrigger == null)
                    {
                        eventTrigger = buttonHint.button.AddComponent<EventTrigger>();
                    }

                    // Clear existing triggers
                    eventTrigger.triggers.Clear();

                    // Store the index for this specific button for use in the delegate
                    int buttonIndex = buttonHints.IndexOf(buttonHint);

                    // Add PointerEnter event
                    EventTrigger.Entry pointerEnterEntry = new EventTrigger.Entry();
                    pointerEnterEntry.eventID = EventTriggerType.PointerEnter;
                    // buttonIndex is a fresh local on each iteration, so each listener shows its
                    // own button's hint.
                    pointerEnterEntry.callback.AddListener((_) => { ShowHintByIndex(buttonIndex); });
                    eventTrigger.triggers.Add(pointerEnterEntry);

                    // Add PointerExit event
                    EventTrigger.Entry pointerExitEntry = new EventTrigger.Entry();
                    pointerExitEntry.eventID = EventTriggerType.PointerExit;
                    pointerExitEntry.callback.AddListener((_) => { HideHint(); });
                    eventTrigger.triggers.Add(pointerExitEntry);
                }
            }
        }

        private void ShowHintByIndex(int index)
        {
            if (index < 0 || index >= buttonHints.Count || buttonHints[index] == null || buttonHints[index].hintMessage == null)
                return;

            try
            {
                var asyncOp = buttonHints[index].hintMessage.GetLocalizedStringAsync();

                // A finished lookup shows its text at once; otherwise the text is shown from the
                // Completed callback.
                if (asyncOp.IsDone && !asyncOp.Status.HasFlag(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Failed))
                {
                    ShowHint(asyncOp.Result);
                }
                else
                {
                    // Example: hovering an unloaded string first shows the placeholder; when the
                    // lookup succeeds, ShowHint slides the placeholder out and the real text in.
                    asyncOp.Completed += (op) =>
                    {
                        if (op.Status.HasFlag(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded))
                        {
                            ShowHint(op.Result);
                        }
                    };

                    // Show placeholder text until localized string is loaded
                    ShowHint("Loading...");
                }
            }
            catch (System.Exception e)
            {
                // Exceptions thrown while starting the lookup are logged and replaced by a fixed
                // error text.
                Debug.LogWarning($"Localization error: {e.Message}");
                ShowHint("Error loading text");
            }
        }

        /// <summary>
        /// Three cases: a hide in progress just queues the message; a visible hint is slid out
        /// first, with the message queued; otherwise the text is set and slid in.
        /// </summary>
        public void ShowHint(string message)
        {
            // If already showing this message, do nothing
            if (message == currentHintMessage && showingHint)
                return;

            // Set the message that should be shown next
            nextHintMessage = message;

            // If we're currently animating away, queue up this message to show after that finishes
            if (hintCoroutine != null && !showingHint)
            {
                // The running hide animation picks up nextHintMessage when it ends.
                showNextAfterHide = true;
                return;
            }

            // If a message is currently showing, hide it first
            if (showingHint)
            {
                if (hintCoroutine != null)
                    StopCoroutine(hintCoroutine);

                showNextAfterHide = true;
                hintCoroutine = StartCoroutine(HintAnimation(false));
            }
            else
            {
                // Start showing the new message
                currentHintMessage = nextHintMessage;
                nextHintMessage = null;

                if (hintText != null)
                {
                    hintText.text = currentHintMessage;
                }

                if (hintCoroutine != null)
                    StopCoroutine(hintCoroutine);

                hintCoroutine = StartCoroutine(HintAnimation(true));
            }
        }

        /// <summary>
        /// Drops any queued message; if nothing is showing or a hide is already running, the
        /// current animation continues untouched.
        /// </summary>
        public void HideHint()
        {
            // Clear any queued next message
            nextHintMessage = null;
            showNextAfterHide = false;

            // Only animate hiding if currently showing
            if (showingHint)
            {
                if (hintCoroutine != null)
                    StopCoroutine(hintCoroutine);

                hintCoroutine = StartCoroutine(HintAnimation(false));
            }
        }

        private IEnumerator HintAnimation(bool show)
        {
            // Example: with hintHidePos 0, hintShowPos 20 and a duration of 0.3, a show is at y 10
            // after 0.15 seconds.
            float startPos = show ? hintHidePos : hintShowPos;
            float endPos = show ? hintShowPos : hintHidePos;

            // Update the showing state
            showingHint = show;

            // Make sure the hint object is active
            if (hintGameObject != null)
            {
                hintGameObject.SetActive(true);
                SetHintPosition(startPos);
            }

            float timer = 0f;
            // Mathf.Lerp clamps t to 0..1, so the last frame cannot overshoot, and endPos is set
            // exactly after the loop.
            while (timer < hintAnimationDuration)
            {
                timer += Time.deltaTime;
                float t = timer / hintAnimationDuration;
                float newPos = Mathf.Lerp(startPos, endPos, t);
                SetHintPosition(newPos);
                yield return null;
            }

            SetHintPosition(endPos);

            // If we're hiding and there's a next message to show, show it
            if (!show && hintGameObject != null)
            {
                // A queued message turns the end of a hide into a new show without deactivating
                // the hint.
                if (showNextAfterHide && nextHintMessage != null)
                {
                    // Show the next message
                    currentHintMessage = nextHintMessage;
                    nextHintMessage = null;
                    showNextAfterHide = false;

                    if (hintText != null)
                    {
                        hintText.text = currentHintMessage;
                    }

                    // The new handle is stored before yield break, so hintCoroutine is not cleared
                    // for the new animation.
                    hintCoroutine = StartCoroutine(HintAnimation(true));
                    yield break; // Exit this coroutine, new one started
                }
                else
                {
                    hintGameObject.SetActive(false);
                }
            }

            // Only a finished show, or a hide with no follow-up, reaches here, leaving no
            // animation pending.
            hintCoroutine = null;
        }

        private void SetHintPosition(float position)
        {
            if (hintGameObject != null)
            {
                // Only the y of the anchored position changes; x stays as laid out.
                RectTransform rectTransform = hintGameObject.GetComponent<RectTransform>();
                if (rectTransform != null)
                {
                    Vector2 anchoredPos = rectTransform.anchoredPosition;
                    anchoredPos.y = position;
                    rectTransform.anchoredPosition = anchoredPos;
                }
            }
        }

        /// <summary>
        /// Resets menu and hint state; clearing the coroutine handles keeps stale values from
        /// blocking ToggleMenu and ShowHint after re-enabling.
        /// </summary>
        private void OnDisable()
        {
            optionsPanel.SetActive(false);
            isOpen = false;
            openButtonIcon.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);

            if (toggleCoroutine != null)
            {
                StopCoroutine(toggleCoroutine);
                toggleCoroutine = null;
            }

            if (hintCoroutine != null)
            {
                StopCoroutine(hintCoroutine);
                hintCoroutine = null;
            }

            if (hintGameObject != null)
            {
                hintGameObject.SetActive(false);
            }

            showingHint = false;
            currentHintMessage = null;
            nextHintMessage = null;
            showNextAfterHide = false;
        }

        private void OnDestroy()
        {
            // Remove this instance from the list when it's destroyed
            if (allMenus.Contains(this))
            {
                allMenus.Remove(this);
            }

            if (inputField != null)
            {
                inputField.onSelect.RemoveListener((_) => { Close(); });
            }
        }

        /// <summary>
        /// Closes only: it does nothing when already closed, so it never opens the menu.
        /// </summary>
        public void Close()
        {
            if (!isOpen)
                return;

            ToggleMenu();
        }

        /// <summary>
        /// Toggle the open/close state of this menu
        /// </summary>
        public void ToggleMenu()
        {
            // Calls during the rotation are dropped rather than queued.
            if (toggleCoroutine != null)
                return;

            if (isOpen)
            {
                // Panel visibility and isOpen change at once; only the icon rotation is animated.
                optionsPanel.SetActive(false);
                isOpen = false;
                toggleCoroutine = StartCoroutine(ToggleAnimation(-45f, 0f));
            }
            else
            {
                // Close all other menus first
                CloseAllMenusExcept(this);
                
                // Open this menu
                optionsPanel.SetActive(true);
                isOpen = true;
                // Opening also asks JournalController to close its media browser.
                JournalController.Instance.CloseMediaBrowser();
                toggleCoroutine = StartCoroutine(ToggleAnimation(0f, -45f));
            }
        }

        private IEnumerator ToggleAnimation(float startRotation, float endRotation)
        {
            float timer = 0f;
            // Eases t from 0 to 1 with a slow start and end.
            AnimationCurve curve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

            while (timer < animationDuration)
            {
                timer += Time.deltaTime;
                float t = timer / animationDuration;
                // Example: opening from 0 to -45 at t 0.5 gives a curve value of 0.5 and an angle
                // of -22.5 degrees.
                float currentRotation = curve.Evaluate(t) * (endRotation - startRotation) + startRotation;

                openButtonIcon.transform.localRotation = Quaternion.Euler(0f, 0f, currentRotation);

                yield return null;
            }

            openButtonIcon.transform.localRotation = Quaternion.Euler(0f, 0f, endRotation);
            // Clearing the handle lets ToggleMenu accept the next call.
            toggleCoroutine = null;
        }
    }
}
