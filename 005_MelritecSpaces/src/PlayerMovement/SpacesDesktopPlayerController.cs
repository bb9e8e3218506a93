using System;
using Melritec.Spaces.MobileControls;
using Melritec.Spaces.PlayerMovement.Mouselook;
using UnityEngine;

namespace Melritec.Spaces.PlayerMovement
{
    /// <summary>
    /// Walking first-person player of the desktop rig: the mouse turns the body and tilts the
    /// camera, the axes walk, Shift runs, Ctrl held crouches, Space jumps from the ground, and
    /// gravity pulls the CharacterController down. Its state is read as the rig's 2D player
    /// controller (the avatar's animation, the spawner's reset).
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class SpacesDesktopPlayerController : MonoBehaviour, ISpaces2DPlayerController
    {
        [SerializeField] private Transform cameraTransform;
        public SpacesMouseLook mouseLook;

        public float walkSpeed = 2f;
        public float runSpeed = 4f;
        public float crouchSpeed = 1f;
        public float jumpSpeed = 4f;
        public float gravity = 9.81f;

        public bool MovementEnabled = true;
        public bool MouseLookEnabled = true;

        /// <summary>True while the crouch key is held.</summary>
        public bool m_IsCrouching;

        private CharacterController characterController;
        private float verticalSpeed;
        private bool isSprinting;
        private bool isOnGround;
        private Vector2 motionInput;

        public event Action<ISpaces2DPlayerController> IsOnGroundChanged;
        public event Action<ISpaces2DPlayerController> CrouchChanged;
        public event Action<ISpaces2DPlayerController> SprintChanged;
        public event Action<ISpaces2DPlayerController> Jumped;

        public bool IsMoving => motionInput != Vector2.zero || new Vector2(Velocity.x, Velocity.z) != Vector2.zero;
        public bool IsOnGround => isOnGround;
        public bool IsCrouching => m_IsCrouching;
        public bool IsSprinting => isSprinting;
        public Vector3 Velocity => characterController.velocity;
        public Vector2 MotionInput => motionInput;

        private void Awake()
        {
            characterController = GetComponent<CharacterController>();
        }

        private void Start()
        {
            InitMouseLook();
        }

        /// <summary>Takes the current body and camera rotation as the start of the mouse look.</summary>
        public void InitMouseLook()
        {
            mouseLook.Init(transform, cameraTransform);
        }

        private void Update()
        {
            if (MouseLookEnabled)
            {
                mouseLook.LookRotation(transform, cameraTransform);
            }

            if (!MovementEnabled)
            {
                return;
            }

            bool crouching = Input.GetKey(KeyCode.LeftControl);
            if (crouching != m_IsCrouching)
            {
                m_IsCrouching = crouching;
                CrouchChanged?.Invoke(this);
            }
            bool running = !m_IsCrouching && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            if (running != isSprinting)
            {
                isSprinting = running;
                SprintChanged?.Invoke(this);
            }
            float speed = m_IsCrouching ? crouchSpeed : running ? runSpeed : walkSpeed;

            motionInput = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));
            Vector3 input = Vector3.ClampMagnitude(new Vector3(motionInput.x, 0f, motionInput.y), 1f);
            Vector3 move = transform.TransformDirection(input) * speed;

            if (characterController.isGrounded)
            {
                verticalSpeed = Input.GetKeyDown(KeyCode.Space) && !m_IsCrouching ? jumpSpeed : 0f;
                if (verticalSpeed > 0f)
                {
                    Jumped?.Invoke(this);
                }
            }
            else
            {
                verticalSpeed -= gravity * Time.deltaTime;
            }
            move.y = verticalSpeed;

            characterController.Move(move * Time.deltaTime);

            if (characterController.isGrounded != isOnGround)
            {
                isOnGround = characterController.isGrounded;
                IsOnGroundChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Drops the motion input and the fall, e.g. after the player was placed elsewhere.
        /// </summary>
        public void ResetMotion()
        {
            motionInput = Vector2.zero;
            verticalSpeed = 0f;
        }
    }
}
