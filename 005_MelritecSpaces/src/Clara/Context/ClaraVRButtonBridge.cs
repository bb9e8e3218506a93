/*
 * Forwards a button's clicks and hover changes to CLARA's focus tracker and event stream. Awake
 * caches the sibling components once, and OnEnable and OnDisable add and remove the matching
 * listeners, so a disabled component reports nothing. When the button is a VRUIButton, its pointer
 * events supply hover and the trigger and mouse callbacks return early, so hover is not reported
 * twice. Otherwise a hand collider in the trigger, or the mouse over the collider, reports hover.
 */
using Melritec.Spaces.ClaraContext;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    // Attach to same GameObject as ClaraContextProvider on any VRButton.
    // Bridges VRButton.OnClick to CLARA's ClaraEventStream.
    public class ClaraVRButtonBridge : MonoBehaviour
    {
        private ClaraContextProvider contextProvider;
        private VRButton vrButton;
        private VRUIButton vrUIButton;

        private void Awake()
        {
            contextProvider = GetComponent<ClaraContextProvider>();
            vrButton = GetComponent<VRButton>();
            // Null when there is no VRButton or it is not a VRUIButton; that null is what switches
            // hover reporting to the trigger and mouse callbacks.
            vrUIButton = vrButton as VRUIButton;
        }

        private void OnEnable()
        {
            if (vrButton != null)
            {
                vrButton.OnClick.AddListener(HandleClick);
            }

            if (vrUIButton != null)
            {
                vrUIButton.onPointerEnter.AddListener(HandlePointerEnter);
                vrUIButton.onPointerExit.AddListener(HandlePointerExit);
            }
        }

        private void OnDisable()
        {
            if (vrButton != null)
            {
                vrButton.OnClick.RemoveListener(HandleClick);
            }

            if (vrUIButton != null)
            {
                vrUIButton.onPointerEnter.RemoveListener(HandlePointerEnter);
                vrUIButton.onPointerExit.RemoveListener(HandlePointerExit);
            }
        }

        private void HandleClick()
        {
            // Without a context provider a click reports nothing, not even focus.
            if (contextProvider == null)
            {
                return;
            }

            // A click also reports hover enter, so the tracker hears of this object even when no
            // hover event came first.
            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);
            ClaraEventStream.Instance?.LogButtonClicked(contextProvider);
        }

        private void HandlePointerEnter()
        {
            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);
        }

        private void HandlePointerExit()
        {
            ClaraFocusTracker.Instance?.NotifyHoverExit(gameObject);
        }

        private void OnTriggerEnter(Collider other)
        {
            // VRUIButton hover is handled by OnPointerEnter/Exit above.
            if (vrUIButton != null)
            {
                return;
            }

            // Any collider whose own object or any ancestor carries the hand tag counts.
            if (!IsHand(other.transform))
            {
                return;
            }

            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);
        }

        private void OnTriggerExit(Collider other)
        {
            if (vrUIButton != null)
            {
                return;
            }

            if (!IsHand(other.transform))
            {
                return;
            }

            ClaraFocusTracker.Instance?.NotifyHoverExit(gameObject);
        }

        private void OnMouseEnter()
        {
            if (vrUIButton != null)
            {
                return;
            }

            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);
        }

        private void OnMouseExit()
        {
            if (vrUIButton != null)
            {
                return;
            }

            ClaraFocusTracker.Instance?.NotifyHoverExit(gameObject);
        }

        private static bool IsHand(Transform obj)
        {
            if (obj.CompareTag(TagData.handTag))
            {
                return true;
            }

            // The recursion stops at the root, returning false if no object up the chain has the
            // tag; a finger collider under a hand-tagged parent returns true one level up.
            return obj.parent != null && IsHand(obj.parent);
        }
    }
}
