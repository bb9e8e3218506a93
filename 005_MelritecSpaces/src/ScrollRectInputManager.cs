using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// Input fields inside a scroll view take the wheel and drag events for themselves, so the
    /// view would not scroll while the pointer is over one. This hands those events on to the
    /// ScrollRect; RefreshInputFields picks up fields added since the last call.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class ScrollRectInputManager : MonoBehaviour
    {
        private ScrollRect scrollRect;

        private void Start()
        {
            RefreshInputFields();
        }

        public void RefreshInputFields()
        {
            if (scrollRect == null)
            {
                scrollRect = GetComponent<ScrollRect>();
            }
            Transform root = scrollRect.content != null ? scrollRect.content : transform;
            foreach (TMP_InputField inputField in root.GetComponentsInChildren<TMP_InputField>(true))
            {
                if (!inputField.TryGetComponent(out ScrollEventForwarder forwarder))
                {
                    forwarder = inputField.gameObject.AddComponent<ScrollEventForwarder>();
                }
                forwarder.scrollRect = scrollRect;
            }
        }
    }

    /// <summary>
    /// Sits on an input field and passes its scroll and drag events on to the ScrollRect.
    /// </summary>
    public class ScrollEventForwarder : MonoBehaviour, IScrollHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public ScrollRect scrollRect;

        public void OnScroll(PointerEventData eventData)
        {
            if (scrollRect != null) scrollRect.OnScroll(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (scrollRect != null) scrollRect.OnBeginDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (scrollRect != null) scrollRect.OnDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (scrollRect != null) scrollRect.OnEndDrag(eventData);
        }
    }
}
