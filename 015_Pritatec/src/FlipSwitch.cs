/*
 * Models a two-state switch that turns a Transform by plus or minus flipAngle about one chosen
 * local axis. It can be flipped by an index finger pushing through its trigger collider, or by a
 * mouse click. OnTriggerEnter records the finger and its local start point, Update turns local
 * vertical travel into flips, and OnTriggerExit ends the tracking. FlipUp and FlipDown share the
 * same steps: set the pose and state, fire the event, then play the sound. Awake sets the starting
 * pose from isUp and needs switchAxis assigned.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    public class FlipSwitch : Interactable
    {
        public enum FlipAxis { X, Y, Z };

        [Tooltip("The Transform to rotate to flip the switch on/off")]
        public Transform switchAxis;
        public UnityEvent onFlipDown;
        public UnityEvent onFlipUp;
        public AudioClip flipSound;
        public FlipAxis flipAxis;
        public float flipAngle = 30.0f;
        [Tooltip("Finger travel distance required to flip (world scale)")]
        public float flipDistance = 0.02f;
        public float pitchUp = 1.0f;
        public float pitchDown = 0.6f;
        [SerializeField]
        private bool isUp = true;
        public bool IsUp { get { return isUp; } set { isUp = value; } }
        private const float ANGLE_UP = 30;
        private const float ANGLE_DOWN = -30;

        private Transform finger;
        private Vector3 touchPos;


        /// <summary>
        /// Reads return Unity's 0 to 360 range, so after setting -30 the getter reports 330. Writes
        /// zero the two other axes.
        /// </summary>
        public float Angle
        {
            get
            {
                switch (flipAxis)
                {
                    case FlipAxis.X:
                        return switchAxis.localRotation.eulerAngles.x;
                    case FlipAxis.Y:
                        return switchAxis.localRotation.eulerAngles.y;
                    case FlipAxis.Z:
                        return switchAxis.localRotation.eulerAngles.z;
                    default:
                        return switchAxis.localRotation.eulerAngles.x;
                }
            }
            set
            {
                switch (flipAxis)
                {
                    case FlipAxis.X:
                        switchAxis.localRotation = Quaternion.Euler(value, 0.0f, 0.0f);
                        break;
                    case FlipAxis.Y:
                        switchAxis.localRotation = Quaternion.Euler(0.0f, value, 0.0f);
                        break;
                    case FlipAxis.Z:
                        switchAxis.localRotation = Quaternion.Euler(0.0f, 0.0f, value);
                        break;
                    default:
                        switchAxis.localRotation = Quaternion.Euler(value, 0.0f, 0.0f);
                        break;
                }
            }
        }



        private void Awake()
        {
            base.Awake();
            // The up state is the negative angle, matching FlipUp.
            if (isUp) Angle = -flipAngle;
            else Angle = flipAngle;
            // Looked up once; PlayAudio stays silent when no AudioSource was found.
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                Debug.LogWarning("No AudioSource on switch, won't play flip sounds!");
            }
        }

        public void OnTriggerEnter(Collider other)
        {
            if (other.gameObject.CompareTag("IndexFinger") && other.gameObject.GetComponentInParent<SYLERIX_XR_Controller>() != null)
            {
                // Only an index finger under a SYLERIX_XR_Controller starts a touch; the position is
                // stored in local space so moving the whole switch does not count as travel.
                finger = other.transform;
                touchPos = transform.InverseTransformPoint(finger.position);
            }
        }

        public void OnTriggerExit(Collider other)
        {
            // Only the tracked finger ends tracking; other colliders leaving are ignored.
            if (other.transform == finger) finger = null;
        }

        private void Update()
        {
            // Finger-touch flipping
            if (IsInteractable && finger != null)
            {
                // Only travel along the switch's local Y counts, measured from the stored anchor.
                float touchMoveY = transform.InverseTransformPoint(finger.position).y - touchPos.y;
                Vector3 touchVector = new Vector3(0, touchMoveY, 0);
                // Converting back to world space applies the switch's scale, so flipDistance is in
                // world units. With 0.02, the squared length must exceed 0.0004.
                bool didMove = transform.TransformVector(touchVector).sqrMagnitude > flipDistance * flipDistance;
                // A down switch flips up on downward local travel, and an up switch flips down on
                // upward travel. Because isUp changes, continued motion the same way then falls
                // into the re-anchor branch instead of flipping back.
                if (!isUp && touchMoveY < 0 && didMove)
                {
                    FlipUp();
                    SYLERIX_Controller sylerixController = finger.GetComponentInParent<SYLERIX_Controller>();
                    if (sylerixController != null) sylerixController.TriggerHapticPulse(2500, 0);
                }
                else if (isUp && touchMoveY > 0 && didMove)
                {
                    FlipDown();
                    SYLERIX_Controller sylerixController = finger.GetComponentInParent<SYLERIX_Controller>();
                    if (sylerixController != null) sylerixController.TriggerHapticPulse(2500, 0);
                }
                else if ((isUp && touchMoveY < 0) || (!isUp && touchMoveY > 0))
                {
                    // Moving the non-flipping way resets the anchor. For example, with the switch
                    // up, sliding down 0.01 and then up 0.015 does not flip, because travel is
                    // counted from the lowest point.
                    touchPos = transform.InverseTransformPoint(finger.position);
                }
            }
        }

        private void OnMouseDown()
        {
            if (IsInteractable)
            {
                // A click toggles the switch whichever way it points.
                if (isUp) FlipDown();
                else FlipUp();
            }
        }

        public void FlipUp()
        {
            Angle = -flipAngle;
            isUp = true;
            // Listeners run after the state is updated, so they see the new IsUp.
            if (onFlipUp != null) onFlipUp.Invoke();
            PlayAudio(pitchUp);
        }

        public void FlipDown()
        {
            Angle = flipAngle;
            isUp = false;
            if (onFlipDown != null) onFlipDown.Invoke();
            PlayAudio(pitchDown);
        }

        public void PlayAudio(float pitchLevel)
        {
            if (audioSource != null)
            {
                // Clip and pitch are set on every call because both flip directions share one
                // source at different pitches.
                audioSource.clip = flipSound;
                audioSource.pitch = pitchLevel;
                if (audioSource.isPlaying) audioSource.Stop();
                audioSource.Play();
            }
        }
    }
}
