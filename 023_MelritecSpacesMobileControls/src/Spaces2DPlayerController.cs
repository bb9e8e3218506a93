using System;
using UnityEngine;

namespace Melritec.Spaces.MobileControls
{
	/// <summary>
	/// First-person walking for the desktop and mobile rigs on the CharacterController beside it.
	/// moveInput walks relative to the yaw Rotation (x = strafe, y = forward), CameraRotation.y
	/// pitches the SpacesPlayerCamera below within its limits, sprint and crouch change the speed,
	/// and Jump leaves the ground. As a motion mode, activating it turns the walking on and deactivating it
	/// stops the walking and clears the motion.
	/// </summary>
	[RequireComponent(typeof(CharacterController))]
	public class Spaces2DPlayerController : MotionMode<Spaces2DPlayerController>, ISpaces2DPlayerController
	{
		[SerializeField]
		private float _walkSpeed = 2f;
		[SerializeField]
		private float _sprintSpeed = 4f;
		[SerializeField]
		private float _crouchSpeed = 1f;
		[SerializeField]
		private float _jumpHeight = 1f;

		[HideInInspector]
		public Vector2 moveInput;

		private CharacterController _characterController = null;
		private SpacesPlayerCamera _playerCamera = null;
		private Vector2 _cameraRotation = Vector2.zero;
		private float _verticalSpeed = 0f;
		private bool _sprintInput = false;
		private bool _crouchInput = false;
		private bool _isOnGround = false;

		public event Action<ISpaces2DPlayerController> IsOnGroundChanged;
		public event Action<ISpaces2DPlayerController> CrouchChanged;
		public event Action<ISpaces2DPlayerController> SprintChanged;
		public event Action<ISpaces2DPlayerController> Jumped;

		public bool IsMoving => moveInput != Vector2.zero || new Vector2(Velocity.x, Velocity.z) != Vector2.zero;
		public bool IsOnGround => _isOnGround;
		public bool IsCrouching => _crouchInput;
		public bool IsSprinting => _sprintInput && !_crouchInput;
		public Vector3 Velocity => _characterController.velocity;
		public Vector2 MotionInput => moveInput;

		/// <summary>
		/// The events are raised after the value is stored, so handlers read the new state.
		/// </summary>
		public bool SprintInput
		{
			get => _sprintInput;
			set
			{
				if (value == _sprintInput)
					return;

				_sprintInput = value;
				SprintChanged?.Invoke(this);
			}
		}

		/// <summary>
		/// Crouching overrides sprinting, so a change may also change the sprint state.
		/// </summary>
		public bool CrouchInput
		{
			get => _crouchInput;
			set
			{
				if (value == _crouchInput)
					return;

				bool wasSprinting = IsSprinting;
				_crouchInput = value;
				CrouchChanged?.Invoke(this);

				if (wasSprinting != IsSprinting)
					SprintChanged?.Invoke(this);
			}
		}

		/// <summary>
		/// Yaw of the player in degrees.
		/// </summary>
		public float Rotation
		{
			get => transform.eulerAngles.y;
			set => transform.rotation = Quaternion.Euler(0, value, 0);
		}

		/// <summary>
		/// x turns and y pitches the camera in degrees, relative to the player; y is clamped to the
		/// camera's vertical limits.
		/// </summary>
		public Vector2 CameraRotation
		{
			get => _cameraRotation;
			set
			{
				_cameraRotation = value;

				if (_playerCamera == null)
					return;

				if (_playerCamera.clampVerticalAngle)
					_cameraRotation.y = Mathf.Clamp(value.y, _playerCamera.minVerticalAngle, _playerCamera.maxVerticalAngle);

				_playerCamera.transform.localRotation = Quaternion.Euler(_cameraRotation.y, _cameraRotation.x, 0);
			}
		}

		private void Awake()
		{
			_characterController = GetComponent<CharacterController>();
			_playerCamera = GetComponentInChildren<SpacesPlayerCamera>();
		}

		private void Update()
		{
			float speed = IsCrouching ? _crouchSpeed : IsSprinting ? _sprintSpeed : _walkSpeed;
			Vector3 move = Vector3.ClampMagnitude(transform.TransformDirection(new Vector3(moveInput.x, 0, moveInput.y)), 1f) * speed;

			_verticalSpeed += Physics.gravity.y * Time.deltaTime;
			_characterController.Move((move + Vector3.up * _verticalSpeed) * Time.deltaTime);

			// Landing ends the fall, so gravity builds up again from zero.
			if (_characterController.isGrounded && _verticalSpeed < 0)
				_verticalSpeed = 0f;

			if (_characterController.isGrounded != _isOnGround)
			{
				_isOnGround = _characterController.isGrounded;
				IsOnGroundChanged?.Invoke(this);
			}
		}

		/// <summary>
		/// Only from the ground: starts the vertical speed that reaches the jump height.
		/// </summary>
		public void Jump()
		{
			if (!_isOnGround)
				return;

			_verticalSpeed = Mathf.Sqrt(2f * _jumpHeight * -Physics.gravity.y);
			Jumped?.Invoke(this);
		}

		protected override void OnActivate()
		{
			enabled = true;
			base.OnActivate();
		}

		protected override void OnDeactivate()
		{
			enabled = false;
			ResetMotion();
			base.OnDeactivate();
		}

		/// <summary>
		/// Drops the pending move input and the fall, e.g. after the player was placed elsewhere.
		/// </summary>
		public void ResetMotion()
		{
			moveInput = Vector2.zero;
			_verticalSpeed = 0f;
		}
	}
}
