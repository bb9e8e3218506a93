using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro; // Assuming you're using TextMeshPro
using System.Collections.Generic;

/// <summary>
/// A custom UI button class that extends Unity's Button with additional functionality.
/// It handles mouse and pointer events, manages more complex states and colors, and plays audio feedback.
/// </summary>
[RequireComponent(typeof(Button))]
public class CustomUIButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    // Store a reference to the texts in the children, as getting it each frame can be costly
    private TextMeshProUGUI[] txt;
    /// <summary>
    /// Image components in the children only; the button's own Image is removed in Setup, so
    /// ApplyColor never tints the root graphic.
    /// </summary>
    private List<Image> imgs;
    private Button btn;

    [Header("Different button colors")]
    public Color normalColor;
    public Color disabledColor;
    public Color pressedColor;
    public Color highlightedColor;

    [Header("Sound feedback")]
    [SerializeField]
    private AudioSource audioSource; // The audio source component attached to this button

    public AudioClip hoverSound; // Sound that plays when the button is hovered over
    public AudioClip clickSound; // Sound that plays when the button is clicked

    /// <summary>
    /// Set by the pointer handlers and cleared in LateUpdate, so several events in one frame
    /// produce a single status change.
    /// </summary>
    private bool needsStatusUpdate;
    private bool isPointerOver;
    private bool initialized;
    /// <summary>
    /// The status last applied. Sounds play only when the status changes, so repeated events for
    /// the same state stay silent.
    /// </summary>
    private ButtonStatus lastButtonStatus;
    private bool isHighlightDesired;
    private bool isPressedDesired;

    /// <summary>
    /// Enumeration of possible button states.
    /// </summary>
    public enum ButtonStatus
    {
        Normal,
        Disabled,
        Highlighted,
        Pressed,
    }

    /// <summary>
    /// The initialization method that sets up necessary references and components.
    /// </summary>
    private void Setup()
    {
        // Fetch references to text and image components of the button
        txt = GetComponentsInChildren<TextMeshProUGUI>();
        imgs = new List<Image>(GetComponentsInChildren<Image>());
        // Removes the Image on this GameObject so only child graphics get tinted. If there is no
        // root Image, the Remove is a no-op.
        imgs.Remove(GetComponent<Image>());

        // Get Unity button component
        btn = gameObject.GetComponent<Button>();
        // An AudioSource assigned in the Inspector takes priority. Only when none is assigned is
        // one looked up on this GameObject. It may still be null, which PlayAudioIfAvailable
        // tolerates.
        if (audioSource == null)
        {
            // Get audio source component
            audioSource = GetComponent<AudioSource>();
        }

        // Set initialized flag to true
        initialized = true;
    }

    /// <summary>
    /// Every re-enable resets to Normal and applies its colour. Normal plays no sound, so enabling
    /// a menu is silent and stale hover or press flags from before the disable are discarded.
    /// </summary>
    private void OnEnable()
    {
        // Ensure button is initialized
        if (!initialized)
        {
            // Setup runs once, on the first enable, because OnEnable fires before Start and a
            // button may be enabled several times.
            Setup();
        }

        // Set the button status to normal
        lastButtonStatus = ButtonStatus.Normal;

        // Set the default states
        isHighlightDesired = false;
        isPressedDesired = false;

        // Apply button effects
        ApplyButtonEffects();
    }

    /// <summary>
    /// The LateUpdate method is called every frame, if the MonoBehaviour is enabled.
    /// This ensures UI elements are updated once per frame regardless of multiple events.
    /// </summary>
    void LateUpdate()
    {
        // While the pointer stays over the button the status is re-evaluated every frame. This
        // picks up an interactable change made elsewhere, for example switching to Disabled while
        // hovered.
        if (needsStatusUpdate || isPointerOver)
        {
            ButtonStatus desiredButtonStatus = DetermineDesiredButtonStatus();
            UpdateButtonStatusIfNeeded(desiredButtonStatus);
            needsStatusUpdate = false;
        }
    }

    /// <summary>
    /// Determines the desired status of the button based on its current states.
    /// </summary>
    /// <returns>The desired status of the button.</returns>
    private ButtonStatus DetermineDesiredButtonStatus()
    {
        // Disabled overrides every pointer state, so a non-interactable button always shows
        // disabledColor.
        if (!btn.interactable)
        {
            return ButtonStatus.Disabled;
        }

        // Highlight is checked before press. The handlers never set both flags at once, so the
        // order only matters if that rule changes.
        if (isHighlightDesired)
        {
            return ButtonStatus.Highlighted;
        }

        if (isPressedDesired)
        {
            return ButtonStatus.Pressed;
        }

        return ButtonStatus.Normal;
    }

    /// <summary>
    /// Updates the button status if the new status is different from the last one.
    /// </summary>
    /// <param name="desiredButtonStatus">The desired status of the button.</param>
    private void UpdateButtonStatusIfNeeded(ButtonStatus desiredButtonStatus)
    {
        // Skipping an unchanged status prevents the hover and click sounds from replaying every
        // frame while the pointer rests on the button.
        if (desiredButtonStatus == lastButtonStatus)
        {
            return; // No update needed if the status hasn't changed
        }

        lastButtonStatus = desiredButtonStatus;
        ApplyButtonEffects();
    }

    /// <summary>
    /// Applies the visual and audio effects for the current button status.
    /// </summary>
    private void ApplyButtonEffects()
    {
        switch (lastButtonStatus)
        {
            case ButtonStatus.Normal:
                ApplyColor(normalColor);
                break;
            case ButtonStatus.Disabled:
                ApplyColor(disabledColor);
                break;
            // Sound is played before recolouring. Both happen only on the transition into this
            // state.
            case ButtonStatus.Pressed:
                PlayAudioIfAvailable(clickSound);
                ApplyColor(pressedColor);
                break;
            case ButtonStatus.Highlighted:
                PlayAudioIfAvailable(hoverSound);
                ApplyColor(highlightedColor);
                break;
        }

    }

    /// <summary>
    /// Plays the assigned audio clip if the audio source and clip are not null.
    /// </summary>
    /// <param name="audioClip">The audio clip to be played.</param>
    private void PlayAudioIfAvailable(AudioClip audioClip)
    {
        if (audioSource != null && audioClip != null)
        {
            audioSource.PlayOneShot(audioClip);
        }
    }

    /// <summary>
    /// Applies the specified color to the texts and images of the button.
    /// </summary>
    /// <param name="color">The color to be applied.</param>
    private void ApplyColor(Color color)
    {
        foreach (var t in txt)
        {
            t.color = color;
        }
        foreach (var i in imgs)
        {
            i.color = color;
        }
    }

    #region Event Handlers
    /// <summary>
    /// Called when the pointer enters the UI element.
    /// </summary>
    /// <param name="eventData">Data related to the pointer event.</param>
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Events on a non-interactable button are ignored entirely, so the flags keep whatever
        // they held before it was disabled.
        if (!btn.IsInteractable())
        {
            return; // Exit if button is not interactable
        }

        isHighlightDesired = true; // Set the highlight state
        isPointerOver = true; // Set the pointer over state
        isPressedDesired = false; // Reset the pressed state
        needsStatusUpdate = true; // Set a flag to update status
    }

    /// <summary>
    /// Called when the pointer is pressed down on the UI element.
    /// </summary>
    /// <param name="eventData">Data related to the pointer event.</param>
    public void OnPointerDown(PointerEventData eventData)
    {
        if (!btn.IsInteractable())
        {
            return; // Exit if button is not interactable
        }

        // Press replaces highlight, so Pressed wins until pointer up restores Highlighted.
        isPressedDesired = true; // Set the pressed state
        isHighlightDesired = false; // Reset the highlight state
        needsStatusUpdate = true; // Set a flag to update status
    }

    /// <summary>
    /// Called when the pointer is released off the UI element.
    /// </summary>
    /// <param name="eventData">Data related to the pointer event.</param>
    public void OnPointerUp(PointerEventData eventData)
    {
        if (!btn.IsInteractable())
        {
            return; // Exit if button is not interactable
        }

        isPressedDesired = false; // Reset the pressed state
        // After release the button returns to Highlighted, which replays the hover sound because
        // the status changes from Pressed.
        isHighlightDesired = true; // Set the highlight state
        needsStatusUpdate = true; // Set a flag to update status
    }

    /// <summary>
    /// Called when the pointer exits the UI element.
    /// </summary>
    /// <param name="eventData">Data related to the pointer event.</param>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (!btn.IsInteractable())
        {
            return; // Exit if button is not interactable
        }

        isHighlightDesired = false; // Reset the highlight state
        isPressedDesired = false; // Reset the pressed state
        // Clearing isPointerOver stops the per-frame re-evaluation in LateUpdate once this frame's
        // update has run.
        isPointerOver = false; // Reset the pointer over state
        needsStatusUpdate = true; // Set a flag to update status
    }
    #endregion
}
