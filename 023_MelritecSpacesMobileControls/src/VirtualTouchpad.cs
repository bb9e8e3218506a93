/*
 * Tracks a touch on a UI element and exposes its current position relative to the element rather
 * than a delta, so readers find motion by comparing successive values. The pressed and released
 * events fire after the state is updated.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Melritec.Spaces.MobileControls
{
	public class VirtualTouchpad : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
	{
		public Vector2 Value => _touchRelativePos;
		public bool IsPressed { get; protected set; }

		public UnityEvent<VirtualTouchpad> pressed;
		public UnityEvent<VirtualTouchpad> released;

		private Vector2 _touchRelativeStartPos = Vector2.zero;
		private Vector2 _touchRelativePos = Vector2.zero;

		private void Awake()
		{
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			if (eventData.used)
				return;

			eventData.Use();

			_touchRelativeStartPos = ScreenPosToLocal(eventData.position);
			// Value starts at the touch point itself, so a reader that syncs its previous value in
			// the pressed handler sees zero motion on the first frame.
			_touchRelativePos = _touchRelativeStartPos;

			IsPressed = true;

			pressed?.Invoke(this);
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (!IsPressed)
				return;

			if (eventData.used)
				return;

			eventData.Use();

			_touchRelativePos = ScreenPosToLocal(eventData.position);
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!IsPressed)
				return;

			if (eventData.used)
				return;

			eventData.Use();

			_touchRelativeStartPos = Vector2.zero;
			// After release, Value reads zero.
			_touchRelativePos = Vector2.zero;
			IsPressed = false;

			released?.Invoke(this);
		}

		public Vector2 ScreenPosToLocal(Vector2 screenPos)
		{
			return screenPos - (Vector2)transform.position;
		}
	}
}
