using Melritec.Spaces.PlayerMovement.Mouselook;
using UnityEngine;

namespace Melritec.Spaces.PlayerMovement
{
    /// <summary>
    /// Walking first-person player of the desktop rig: the mouse turns the body and tilts the
    /// camera, the axes walk, Shift runs, Ctrl held crouches, Space jumps from the ground, and
    /// gravity pulls the CharacterController down.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class SpacesDesktopPlayerController : MonoBehaviour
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

            m_IsCrouching = Input.GetKey(KeyCode.LeftControl);
            bool running = !m_IsCrouching && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            float speed = m_IsCrouching ? crouchSpeed : running ? runSpeed : walkSpeed;

            Vector3 input = Vector3.ClampMagnitude(new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical")), 1f);
            Vector3 move = transform.TransformDirection(input) * speed;

            if (characterController.isGrounded)
            {
                verticalSpeed = Input.GetKeyDown(KeyCode.Space) && !m_IsCrouching ? jumpSpeed : 0f;
            }
            else
            {
                verticalSpeed -= gravity * Time.deltaTime;
            }
            move.y = verticalSpeed;

            characterController.Move(move * Time.deltaTime);
        }
    }
}
