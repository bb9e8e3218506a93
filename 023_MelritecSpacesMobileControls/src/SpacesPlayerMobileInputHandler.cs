/*
 * Copies the thumbstick value into the controller's moveInput every frame, so a released stick
 * writes zero.
 */
using UnityEngine;

namespace Melritec.Spaces.MobileControls
{
	public class SpacesPlayerMobileInputHandler : MonoBehaviour 
	{
		[SerializeField]
		private Spaces2DPlayerController _playerController = null;
		[SerializeField]
		private VirtualThumbstick _moveStick = null;

		private void Update()
		{
			_playerController.moveInput = _moveStick.Value;
		}
	}
}
