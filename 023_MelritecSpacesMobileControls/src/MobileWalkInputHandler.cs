/*
 * Feeds movement and look input into the player controller each frame. Movement comes from the
 * thumbstick while it is held, and from the keyboard axes otherwise. Look input comes from
 * touchpad drag deltas, or from mouse motion while the right button is held.
 */
using UnityEngine;

namespace Melritec.Spaces.MobileControls
{
	public class MobileWalkInputHandler : MonoBehaviour 
	{
		[SerializeField]
		private VirtualThumbstick _walkVirtualStick = null;
		[SerializeField]
		private VirtualTouchpad _viewPad = null;
		[SerializeField]
		private Spaces2DPlayerController _playerController = null;

		public Vector2 viewSensitivityTouch = new Vector2(0.25f, 0.25f); 
		public Vector2 viewSensitivityMouse = new Vector2(2f, 2f); 

		private Vector2 _previousViewValue = Vector2.zero;
		private void OnEnable()
		{
			_viewPad.pressed.AddListener(OnViewPadDown);
		}

		private void Update()
		{
			Vector2 keyboardInput = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));
			_playerController.moveInput = _walkVirtualStick.IsPressed ? _walkVirtualStick.Value : keyboardInput;

			if (_viewPad.IsPressed)
			{
				// The touchpad reports an absolute position, so the difference between frames is
				// the drag amount; Y is negated for camera pitch.
				Vector2 viewDelta = _viewPad.Value - _previousViewValue;
				_playerController.Rotation += viewDelta.x * viewSensitivityTouch.x;
				_playerController.CameraRotation += new Vector2(0, -viewDelta.y * viewSensitivityTouch.y);
				_previousViewValue = _viewPad.Value;
			}
			else if (Input.GetMouseButton(1))
			{
				_playerController.Rotation += Input.GetAxis("Mouse X") * viewSensitivityMouse.x;
				_playerController.CameraRotation += new Vector2(0, -Input.GetAxis("Mouse Y") * viewSensitivityMouse.y);
			}
		}

		private void OnDisable()
		{
			// Exiting motion will keep moveInput vector as is.
			_playerController.moveInput = Vector2.zero;
			_playerController.CrouchInput = false;
			_playerController.SprintInput = false;
			_viewPad.pressed.RemoveListener(OnViewPadDown);
		}

		private void OnViewPadDown(VirtualTouchpad arg0)
		{
			// Setting this to the new touch position makes the first delta zero rather than a jump
			// from where the last drag ended.
			_previousViewValue = _viewPad.Value;
		}
	}
}
