/*
 * Switches between MotionMode components, deactivating the current one before activating the new
 * one, and applies the default mode in Start if one is set.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.MobileControls
{
	public class MotionController : MonoBehaviour
	{
		private MotionMode _currentMode = null;
		[SerializeField]
		[Tooltip("Motion mode will be activated on start. Does nothing if not set.")]
		private MotionMode _defaultMode = null;

		public event Action<MotionController, MotionMode> motionModeChanged;

		private void Start()
		{
			if (_defaultMode != null)
				SetMotionMode(_defaultMode);
		}

		public void SetMotionMode(MotionMode mode)
		{
			MotionMode previousMode = _currentMode;

			if (_currentMode != null)
				_currentMode.IsActive = false;

			_currentMode = mode;

			if (_currentMode != null)
				_currentMode.IsActive = true;

			// The event carries the previous mode, which is null on the first call; passing null
			// only deactivates the current mode.
			motionModeChanged?.Invoke(this, previousMode);
		}
	}
}
