using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Use this to open or close an Animation with an Animator.
/// The Animator needs a Trigger to Open and to Close
/// </summary>
public class OpenCloseAnimationTrigger : MonoBehaviour
{

    [SerializeField] Animator mAnimator;
    bool mIsOpen;

    /// <summary>
    /// Opens and closes the animation by triggering the specific animattion triggers and setting a state bool.
    /// To open: 
    /// - mIsOpen set to true
    /// - mAnimatior triggers Trigger named "Open"
    /// To Close:
    /// - mIsOpen set to false
    /// - mAnimatior triggers Trigger named "Close"
    /// 
    /// Open, Close and Toggle reset the trigger after the next frame if different to default state of the trigger eg. 
    /// </summary>
    Coroutine resetTrigger;
    /// <summary>
    /// Ignored while a trigger reset is pending, so calls in the same frame cannot queue both
    /// triggers.
    /// </summary>
    public void Open()
    {
        if (resetTrigger != null) return;
        if (mIsOpen) return;
        mAnimator.SetTrigger("Open");
        mIsOpen = true;

        // Stored so the guards above can block further calls until the reset finishes.
        resetTrigger = StartCoroutine(ResetTrigger());
    }

    public void Close()
    {
        if (resetTrigger != null) return;
        if (!mIsOpen) return;
        mAnimator.SetTrigger("Close");
        mIsOpen = false;

        resetTrigger = StartCoroutine(ResetTrigger());
    }

    public void Toggle()
    {
        if (mIsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>
    /// Waits one frame so the Animator can consume the trigger, then clears both so a stale trigger
    /// cannot fire later.
    /// </summary>
    IEnumerator ResetTrigger()
    {
        yield return null;
        mAnimator.ResetTrigger("Open");
        mAnimator.ResetTrigger("Close");
        resetTrigger = null;
    }
}
