/*
 * Binds on-screen buttons to the parent player controller. The walk-mode button toggles sprint,
 * the icon swaps when the controller reports a sprint change, and the jump button calls Jump.
 * Listeners are added in OnEnable and removed in OnDisable, so each enable cycle registers them
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.MobileControls
{
	public class MobileControlsUI : MonoBehaviour 
	{
		[SerializeField]
		private Button _walkModeButton = null;
		[SerializeField]
		private Image _walkModeIcon = null;
		[SerializeField]
		private Sprite _walkSprite = null;
		[SerializeField]
		private Sprite _runSprite = null;
		[SerializeField]
		private Button _jumpButton = null;
		
		private Spaces2DPlayerController _controller = null;

		private void Awake()
		{
			// Found once in Awake, which runs before OnEnable on the same object, so the
			// subscriptions there can use it.
			_controller = GetComponentInParent<Spaces2DPlayerController>();
		}

		private void OnEnable()
		{
			_walkModeButton.onClick.AddListener(OnWalkModeClicked);
			_controller.SprintChanged += OnWalkModeChanged;
			_jumpButton.onClick.AddListener(OnJumpClicked);
		}

		private void OnDisable()
		{
			_walkModeButton.onClick.RemoveListener(OnWalkModeClicked);
			_controller.SprintChanged -= OnWalkModeChanged;
			_jumpButton.onClick.RemoveListener(OnJumpClicked);
		}

		private void OnWalkModeClicked()
		{
			// Turning sprint on also clears crouch.
			_controller.SprintInput = !_controller.SprintInput;

			if (_controller.SprintInput)
				_controller.CrouchInput = false;
		}

		private void OnWalkModeChanged(ISpaces2DPlayerController controller)
		{
			if (_controller.SprintInput)
				_walkModeIcon.sprite = _runSprite;
			else
				_walkModeIcon.sprite = _walkSprite;
		}

		private void OnJumpClicked()
		{
			_controller.Jump();
		}
	}
}
