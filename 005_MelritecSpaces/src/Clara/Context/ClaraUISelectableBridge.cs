using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Bridges UGUI Selectable components to ClaraContextProvider,
    /// enabling Clara to log user interactions with standard Unity UI.
    /// Add this to any GameObject with a Selectable (Button, Slider, Toggle, etc.).
    /// </summary>
    public class ClaraUISelectableBridge : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerClickHandler
    {
        /// <summary>
        /// Clicks are reported only when the same GameObject also has a ClaraContextProvider; hover
        /// is reported without one.
        /// </summary>
        private ClaraContextProvider contextProvider;
        private Selectable selectable;

        private void Awake()
        {
            contextProvider = GetComponent<ClaraContextProvider>();
            selectable = GetComponent<Selectable>();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hover-enter is skipped on a disabled control, but hover-exit is always sent so the
            // focus tracker can end any earlier hover.
            if (selectable != null && !selectable.interactable) return;
            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            ClaraFocusTracker.Instance?.NotifyHoverExit(gameObject);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Only left clicks on an interactable control with a provider are reported.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (contextProvider == null) return;
            if (selectable != null && !selectable.interactable) return;

            // Emit a hover-enter before logging the click.
            ClaraFocusTracker.Instance?.NotifyHoverEnter(gameObject);

            ClaraEventStream.Instance?.LogButtonClicked(contextProvider);
        }
    }
}
