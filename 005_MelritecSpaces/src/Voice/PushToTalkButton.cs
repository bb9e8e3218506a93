/*
 * A hold-to-talk button: a left-pointer press while push-to-talk is enabled starts talking through
 * PushToTalkController, and releasing stops it. The image colour follows MicEnabled through the
 * MicEnabledChanged event. _isTalking records that this button started the talk, so a release or a
 * disable stops only talk it began.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Melritec.Spaces.Voice
{
	public class PushToTalkButton : Selectable, IPointerDownHandler, IPointerUpHandler
	{
		[SerializeField] private Image _buttonImage;
		[SerializeField] private Color _defaultColor;
		[SerializeField] private Color _activeColor;

		private bool _isTalking;
		
		protected override void OnEnable()
		{
			base.OnEnable();

			PushToTalkController.MicEnabledChanged += OnMicEnabledChanged;
			
			OnMicEnabledChanged();
		}

		protected override void OnDisable()
		{
			base.OnDisable();

			PushToTalkController.MicEnabledChanged -= OnMicEnabledChanged;

			// A disabled button gets no pointer-up, so talk started here is ended on disable;
			// StopTalking is skipped if push-to-talk was switched off meanwhile.
			if (_isTalking)
			{
				_isTalking = false;
				if (PushToTalkController.PushToTalkEnabled)
					PushToTalkController.StopTalking();
			}
		}

		private void OnMicEnabledChanged()
		{
			_buttonImage.color = PushToTalkController.MicEnabled ? _activeColor : _defaultColor;
		}

		void IPointerDownHandler.OnPointerDown(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;

			// Presses on an inactive or non-interactable button, or while push-to-talk is off, are
			// ignored and leave _isTalking false.
			if (!IsActive() || !IsInteractable() || !PushToTalkController.PushToTalkEnabled)
				return;
			
			PushToTalkController.StartTalking();
			_isTalking = true;
		}

		void IPointerUpHandler.OnPointerUp(PointerEventData eventData)
		{
			if (eventData.button != PointerEventData.InputButton.Left)
				return;

			// Ignores a release whose press this button did not act on.
			if (!_isTalking)
				return;
			_isTalking = false;

			if (!PushToTalkController.PushToTalkEnabled)
				return;
			
			PushToTalkController.StopTalking();
		}
	}
}
