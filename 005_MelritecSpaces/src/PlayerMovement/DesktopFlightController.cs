/*
 * Flies a CharacterController freely for desktop players. Each frame Update requests pointer lock
 * to match MouseLookEnabled and applies mouselook. Then, if movement is enabled, HandleInput
 * samples keys into shared fields and MoveCamera turns them into a move. Speed ramps in and out
 * through _acceleration, a 0..1 factor shared by MoveCamera and UpdateAcceleration.
 * desiredMoveLastFrame carries the last velocity, so motion coasts to a stop after keys are
 * released.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Melritec.Spaces.PlayerMovement.Mouselook;

namespace Melritec.Spaces.PlayerMovement
{
    public class DesktopFlightController : MonoBehaviour
    {
        [SerializeField] private CharacterController firstPerson;

        public float moveSpeed = 10f;      
        /// <summary>
        /// Ramp factor between 0 and 1 that scales the move. It keeps its value across frames, so
        /// pressing keys again in the middle of a stop resumes from the current factor rather than
        /// from 0.
        /// </summary>
        private float _acceleration;

        public SpacesMouseLook mouseLook;

        private Vector3 _moveDirection;

        private bool fastMoving;
        private Vector3 desiredMoveLastFrame;

        private bool worldUp;
        private bool worldDown;

        [Range(0, -10)]
        public float smoothStop = -0.5f;

        [Range(0, 10)]
        public float smoothStart = 0.5f;
      
        public bool MovementEnabled = true;
        public bool MouseLookEnabled = true;

        void Start()
        {
            InitMouseLook();
            mouseLook.lockCursor = false;
        }
        public void InitMouseLook()
        {
            // Passes the grandparent and this transform, the same pair LookRotation gets in
            // Update, so this object needs at least two ancestors or the call throws.
            mouseLook.Init(transform.parent.parent, transform);
        }

        private void OnDisable()
        {
            // Release the pointer-lock request made while this controller
            // was active.
            SpacesWebGLPointerLock.SetWanted(false);
        }

        void Update()
        {
            // Request pointer lock while mouselook is enabled, release it
            // otherwise.
            SpacesWebGLPointerLock.SetWanted(MouseLookEnabled);

            if (MouseLookEnabled)
            {
                // Runs before the movement check, so looking around still works while
                // MovementEnabled is false.
                mouseLook.LookRotation(transform.parent.parent, transform);
            }

            if (!MovementEnabled)
            {
                return;
            }

            HandleInput();
            MoveCamera();
        }

        void HandleInput()
        {
            // Holding Shift doubles every speed term in MoveCamera.
            fastMoving = Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? true : false;

            float horizontal = Input.GetAxisRaw("Horizontal");
            float forward = Input.GetAxisRaw("Vertical");
            float vertical = 0;

            worldUp = Input.GetKey(KeyCode.Space);
            worldDown = Input.GetKey(KeyCode.LeftControl);

            if (Input.GetKey(KeyCode.E)) { vertical = 1; }
            else if (Input.GetKey(KeyCode.Q)) { vertical = -1; }

            // Normalizing keeps diagonals from being faster: W plus D gives (0.707, 0, 0.707)
            // rather than (1, 0, 1). E wins over Q when both are held.
            _moveDirection = new Vector3(horizontal, vertical, forward).normalized;
        }

        void MoveCamera()
        {
            Vector3 desiredMove = Vector3.zero;

            if (fastMoving)
            {
                desiredMove = transform.forward * _moveDirection.z * moveSpeed * 2
                                + transform.right * _moveDirection.x * moveSpeed * 2
                                + transform.up * _moveDirection.y * moveSpeed * 2;
            }
            else
            {
                desiredMove = transform.forward * _moveDirection.z * moveSpeed
                                + transform.right * _moveDirection.x * moveSpeed
                                + transform.up * _moveDirection.y * moveSpeed;
            }

            // Space and Left Control move along the world up axis, regardless of camera pitch, and
            // add to the local E/Q movement. Space wins if both are held.
            if (worldUp)
            {
                if (fastMoving)
                {
                    desiredMove += Vector3.up * moveSpeed * 2;
                }
                else
                {
                    desiredMove += Vector3.up * moveSpeed;
                }
            }
            else if (worldDown)
            {
                if (fastMoving)
                {
                    desiredMove += Vector3.down * moveSpeed * 2;
                }
                else
                {
                    desiredMove += Vector3.down * moveSpeed;
                }
            }

            if (desiredMove.magnitude > 0.000001f)
            {
                // With smoothStart 0.5 the factor grows by 0.5 per second and reaches full speed
                // after 2 seconds. At 60 fps the first frame moves at about 0.0083 of full speed.
                UpdateAcceleration(smoothStart);
                desiredMove *= _acceleration;
                desiredMoveLastFrame = desiredMove;
            }
            else if (desiredMoveLastFrame.magnitude > 0.000001f)
            {
                UpdateAcceleration(smoothStop);

                // Scales the previous frame's already reduced move, so the slowdown compounds each
                // frame until the factor hits 0 and the stored move becomes zero.
                desiredMove = desiredMoveLastFrame * _acceleration;
                desiredMoveLastFrame = desiredMove;
            }
            else
            {
                _acceleration = 0;
            }

            // desiredMove is in units per second, so multiplying by deltaTime keeps speed
            // independent of frame rate.
            firstPerson.Move(desiredMove * Time.deltaTime);
        }

        void UpdateAcceleration(float smoothValue)
        {
            _acceleration += smoothValue * Time.deltaTime;
            _acceleration = Mathf.Clamp01(_acceleration);
        }
    }
}
