/*
 * Turns pointer events on a UI element into a joystick vector. Pointer down records the start
 * point and offset, drag measures the offset from the start, and pointer up zeroes both. Each step
 * repositions the frame and stick images. Value maps the length of the offset through the dead
 * zone to a 0–1 range along its direction.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Melritec.Spaces.MobileControls
{
	public class VirtualThumbstick : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDragHandler
	{
		/// <summary>
		/// Example with radius 125 and dead zone 0.2: the divisor is 100, so an offset of 20 gives
		/// 0, 50 gives 0.3, and 120 or more saturates at 1.
		/// </summary>
		public Vector2 Value => Mathf.Clamp01(_touchRelativePos.magnitude / (_radius - _deadZone * _radius) - _deadZone) * _touchRelativePos.normalized;
		public bool IsPressed { get; protected set; }

		[SerializeField]
		private Image _stick = null;
		private RectTransform _stickTransform = null;

		[SerializeField]
		private Image _frame = null;
		private RectTransform _frameTransform = null;

		[SerializeField]
		[Tooltip("Distance from center to maximum position in pixels.")]
		private float _radius = 125f;

		[Range(0, 1)]
		[SerializeField]
		[Tooltip("Stick deadzone (0-1)")]
		private float _deadZone = .2f;

		[Tooltip("Stick origin will snap to initial location of the touch event.")]
		public bool snapToTouchPos = true;

		public UnityEvent<VirtualThumbstick> pressed;
		public UnityEvent<VirtualThumbstick> released;

		private Vector2 _touchRelativeStartPos = Vector2.zero;
		private Vector2 _touchRelativePos = Vector2.zero;

		void Awake()
		{
			_stickTransform = _stick.transform as RectTransform;
			_frameTransform = _frame.transform as RectTransform;
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			// Events already used by another handler are ignored; marking this one used keeps
			// other handlers from acting on the same touch.
			if (eventData.used)
				return;

			eventData.Use();

			if (snapToTouchPos)
			{
				// The frame moves to the touch point, so the stick starts centred at zero offset;
				// otherwise the offset is measured from the element's own position.
				_touchRelativeStartPos = ScreenPosToLocal(eventData.position);
				_touchRelativePos = Vector2.zero;
			}
			else
			{
				_touchRelativeStartPos = Vector2.zero;
				_touchRelativePos = ScreenPosToLocal(eventData.position);
			}

			IsPressed = true;

			UpdateVisuals();

			pressed?.Invoke(this);
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (!IsPressed)
				return;

			if (eventData.used)
				return;

			eventData.Use();

			_touchRelativePos = ScreenPosToLocal(eventData.position) - _touchRelativeStartPos;

			UpdateVisuals();
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!IsPressed)
				return;

			if (eventData.used)
				return;

			eventData.Use();

			_touchRelativeStartPos = Vector2.zero;
			_touchRelativePos = Vector2.zero;
			IsPressed = false;
			UpdateVisuals();

			released?.Invoke(this);
		}

		public Vector2 ScreenPosToLocal(Vector2 screenPos)
		{
			return screenPos - (Vector2)transform.position;
		}

		private void UpdateVisuals()
		{
			_frameTransform.anchoredPosition = _touchRelativeStartPos;
			// Only the drawn stick is limited to the radius; Value does its own clamping.
			if (_touchRelativePos.magnitude > _radius)
				_stickTransform.anchoredPosition = _touchRelativeStartPos + _touchRelativePos.normalized * _radius;
			else
				_stickTransform.anchoredPosition = _touchRelativeStartPos + _touchRelativePos;
		}
	}
}
