/*
 * Adapts a hand-held XR device, found through UnityEngine.XR by handedness, to the controller
 * interface. Update reads each button once per frame and keeps the previous value, so the Down and
 * Up properties report edges between frames. The thumbstick is turned into one-frame directional
 * and released flags that the GetJoystick methods return, while analog trigger, grip and axis
 * values are read from the device on demand. Velocity comes from the attached Rigidbody, and
 * haptic pulses are sent from a coroutine after an optional delay.
 */
namespace Pritatec
{
    using System.Collections;
    using UnityEngine;
    using UnityEngine.XR;

    [RequireComponent(typeof(Rigidbody))]
    [RequireComponent(typeof(AudioSource))]
    public class SYLERIX_XR_Controller : SYLERIX_Controller
    {
        private Rigidbody rb;
        [Tooltip("Indicates whether this controller is the right hand.")]
        public bool isRightHand;
        /// <summary>
        /// Stays invalid until GetDevice finds exactly one matching device; GetDevice retries every
        /// frame while it is invalid.
        /// </summary>
        private UnityEngine.XR.InputDevice device;

        public override bool isRight
        {
            get
            {
                return isRightHand;
            }
        }

        public override bool isRift
        {
            get
            {
                return true;
            }
        }

        //Inputs
        private bool prevJoystickForward = false;
        /// <summary>
        /// Each joystick flag is true only on the first frame its condition holds; its prev flag
        /// records that the condition held last frame.
        /// </summary>
        private bool joystickForward = false;
        private bool prevJoystickLeft = false;
        private bool joystickLeft = false;
        private bool prevJoystickRight = false;
        private bool joystickRight = false;
        private bool prevJoystickBack = false;
        private bool joystickBack = false;
        private bool prevJoystickReleased = false;
        private bool joystickReleased = false;

        /// <summary>
        /// Current button states read in Update, each paired with the value from the previous
        /// Update.
        /// </summary>
        private bool primaryButton = false; //A, X
        private bool prevPrimaryButton;
        private bool secondaryButton = false; //B, Y
        private bool prevSecondaryButton;
        private bool gripButton = false;
        private bool prevGripButton;
        private bool triggerButton = false;
        private bool prevTriggerButton;
        private bool touchpad = false;
        private bool prevTouchpad;
        private bool menuButton = false;
        private bool prevMenuButton;

        /// <summary>
        /// Down and Up compare the two most recent Update reads, so they stay true for a whole
        /// frame no matter how often they are read.
        /// </summary>
        public override bool TriggerDown
        {
            get
            {
                return (!prevTriggerButton && triggerButton);
            }
        }

        public override bool TriggerUp
        {
            get
            {
                return (prevTriggerButton && !triggerButton);
            }
        }

        public override bool TriggerPressed
        {
            get
            {
                return triggerButton;
            }
        }

        /// <summary>
        /// Analog trigger value read from the device at call time rather than cached in Update.
        /// </summary>
        public override float TriggerValue
        {
            get
            {
                float trigger;

                device.TryGetFeatureValue(CommonUsages.trigger, out trigger);

                return trigger;
            }
        }

        public override bool GripDown
        {
            get
            {
                return (!prevGripButton && gripButton);
            }
        }

        public override bool GripUp
        {
            get
            {
                return (prevGripButton && !gripButton);
            }
        }

        public override bool GripPressed
        {
            get
            {
                return gripButton;
            }
        }

        public override float GripValue
        {
            get
            {
                float grip;

                device.TryGetFeatureValue(CommonUsages.grip, out grip);

                return grip;
            }
        }

        public override bool TouchpadDown
        {
            get
            {
                return (!prevTouchpad && touchpad);
            }
        }

        public override bool TouchpadUp
        {
            get
            {
                return (prevTouchpad && !touchpad);
            }
        }

        public override bool TouchpadPressed
        {
            get
            {
                return touchpad;
            }
        }

        public override bool PrimaryButtonDown
        {
            get
            {
                return (!prevPrimaryButton && primaryButton);
            }
        }

        public override bool PrimaryButtonUp
        {
            get
            {
                return (prevPrimaryButton && !primaryButton);
            }
        }

        public override bool PrimaryButtonPressed
        {
            get
            {
                return primaryButton;
            }
        }

        public override bool SecondaryButtonDown
        {
            get
            {
                return (!prevSecondaryButton && secondaryButton);
            }
        }

        public override bool SecondaryButtonUp
        {
            get
            {
                return (prevSecondaryButton && !secondaryButton);
            }
        }

        public override bool SecondaryButtonPressed
        {
            get
            {
                return secondaryButton;
            }
        }

        public override bool MenuButtonDown
        {
            get
            {
                return (!prevMenuButton && menuButton);
            }
        }

        public override bool MenuButtonUp
        {
            get
            {
                return (prevMenuButton && !menuButton);
            }
        }

        public override bool MenuButtonPressed
        {
            get
            {
                return menuButton;
            }
        }

        /// <summary>
        /// The Rigidbody is fetched lazily on first read; RequireComponent ensures one exists.
        /// </summary>
        public override Vector3 Velocity
        {
            get
            {
                if (rb == null)
                {
                    rb = GetComponent<Rigidbody>();
                }
                return rb.velocity;
            }
        }

        public override Vector3 AngularVelocity
        {
            get
            {
                if (rb == null)
                {
                    rb = GetComponent<Rigidbody>();
                }
                return rb.angularVelocity;
            }
        }

        /// <summary>
        /// Reads the thumbstick fresh on each access, so Update samples the device several times
        /// per frame.
        /// </summary>
        public override Vector2 GetAxis
        {
            get
            {
                Vector2 axis;
                device.TryGetFeatureValue(CommonUsages.primary2DAxis, out axis);
                return axis;
            }
        }

        /// <summary>
        /// Finds the device first, derives the joystick flags, then shifts and reads the buttons,
        /// and calls base.Update last so the base logic sees this frame's states.
        /// </summary>
        public override void Update()
        {
            GetDevice();

            // While the joystick is overridden all flags and their history are cleared, so when
            // the override ends a stick already held past a threshold fires again.
            if (IsJoystickOverridden)
            {
                joystickForward = false;
                joystickLeft = false;
                joystickRight = false;
                joystickBack = false;
                joystickReleased = false;

                prevJoystickForward = false;
                prevJoystickLeft = false;
                prevJoystickRight = false;
                prevJoystickBack = false;
                prevJoystickReleased = false;
            }
            else
            {
                // Past 0.9 on an axis the flag fires once: the first frame gives true and sets
                // prev, later frames give false while the stick is held, and dropping back below
                // resets it.
                if (GetAxis.y > 0.9f)
                {
                    joystickForward = !prevJoystickForward;
                    prevJoystickForward = true;
                }
                else
                {
                    prevJoystickForward = false;
                    joystickForward = false;
                }

                // Positive x drives joystickLeft and negative x drives joystickRight.
                if (GetAxis.x > 0.9f)
                {
                    joystickLeft = !prevJoystickLeft;
                    prevJoystickLeft = true;
                }
                else
                {
                    prevJoystickLeft = false;
                    joystickLeft = false;
                }

                if (GetAxis.x < -0.9f)
                {
                    joystickRight = !prevJoystickRight;
                    prevJoystickRight = true;
                }
                else
                {
                    prevJoystickRight = false;
                    joystickRight = false;
                }

                if (GetAxis.y < -0.9f)
                {
                    joystickBack = !prevJoystickBack;
                    prevJoystickBack = true;
                }
                else
                {
                    prevJoystickBack = false;
                    joystickBack = false;
                }

                // Both axes within 0.2 of centre count as released; this fires once when the stick
                // returns, and also on the first frame if it starts centred.
                if (Mathf.Abs(GetAxis.x) < 0.2f && Mathf.Abs(GetAxis.y) < 0.2f)
                {
                    joystickReleased = !prevJoystickReleased;
                    prevJoystickReleased = true;
                }
                else
                {
                    prevJoystickReleased = false;
                    joystickReleased = false;
                }
            }

            // prev is copied before each read so Down and Up see the change between this Update
            // and the last.
            prevTriggerButton = triggerButton;
            device.TryGetFeatureValue(CommonUsages.triggerButton, out triggerButton);

            prevGripButton = gripButton;
            device.TryGetFeatureValue(CommonUsages.gripButton, out gripButton);

            prevPrimaryButton = primaryButton;
            device.TryGetFeatureValue(CommonUsages.primaryButton, out primaryButton);

            prevSecondaryButton = secondaryButton;
            device.TryGetFeatureValue(CommonUsages.secondaryButton, out secondaryButton);

            prevMenuButton = menuButton;
            device.TryGetFeatureValue(CommonUsages.menuButton, out menuButton);

            prevTouchpad = touchpad;
            device.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out touchpad);

            base.Update();
        }

        /// <summary>
        /// These return the flags from the last Update, so every caller in the same frame sees the
        /// same one-frame pulse.
        /// </summary>
        public bool GetJoystickForward()
        {
            return joystickForward;
        }

        public bool GetJoystickLeft()
        {
            return joystickLeft;
        }

        public bool GetJoystickRight()
        {
            return joystickRight;
        }

        public bool GetJoystickBack()
        {
            return joystickBack;
        }

        public bool GetJoystickReleased()
        {
            return joystickReleased;
        }

        /// <summary>
        /// Searches only while the device is invalid. Exactly one hand-held device of the matching
        /// side is taken; with none the search repeats next frame, and with several it logs and
        /// stays invalid, so it logs and retries every frame.
        /// </summary>
        void GetDevice()
        {
            if (!device.isValid)
            {
                if (isRight)
                {

                    var rightHandedControllers = new System.Collections.Generic.List<UnityEngine.XR.InputDevice>();
                    UnityEngine.XR.InputDevices.GetDevicesWithCharacteristics(UnityEngine.XR.InputDeviceCharacteristics.HeldInHand |
                        UnityEngine.XR.InputDeviceCharacteristics.Right, rightHandedControllers);

                    if (rightHandedControllers.Count == 1)
                    {
                        device = rightHandedControllers[0];
                        Debug.Log(string.Format("Found right hand device: name '{0}' with role '{1}'", device.name, device.characteristics.ToString()));
                    }
                    else if (rightHandedControllers.Count > 1)
                    {
                        Debug.Log("Found more than one right hand!");
                    }
                }
                else
                {
                    var leftHandedControllers = new System.Collections.Generic.List<UnityEngine.XR.InputDevice>();
                    UnityEngine.XR.InputDevices.GetDevicesWithCharacteristics(UnityEngine.XR.InputDeviceCharacteristics.HeldInHand |
                        UnityEngine.XR.InputDeviceCharacteristics.Left, leftHandedControllers);

                    if (leftHandedControllers.Count == 1)
                    {
                        device = leftHandedControllers[0];
                        Debug.Log(string.Format("Found left hand device: name '{0}' with role '{1}'", device.name, device.characteristics.ToString()));
                    }
                    else if (leftHandedControllers.Count > 1)
                    {
                        Debug.Log("Found more than one left hand!");
                    }
                }
            }
        }

        Coroutine vibrationCoroutine;

        /// <summary>
        /// A new pulse cancels one that is still waiting or running, so only the latest request is
        /// sent.
        /// </summary>
        public override void TriggerHapticPulse(ushort pulse, float delay = 0)
        {
            if (vibrationCoroutine != null)
            {
                StopCoroutine(vibrationCoroutine);
            }
            vibrationCoroutine = StartCoroutine(VibrationCoroutine(pulse, delay));
        }

        private IEnumerator VibrationCoroutine(ushort pulse, float delay)
        {
            // WaitForSecondsRealtime makes the delay independent of Time.timeScale.
            yield return new WaitForSecondsRealtime(delay);
            HapticCapabilities capabilities;
            if (device.TryGetHapticCapabilities(out capabilities) && capabilities.supportsImpulse)
            {
                uint channel = 0;
                float amplitude = 0.5f;
                // pulse is scaled by 0.0001 into seconds: 500 gives 0.05 and the largest ushort,
                // 65535, gives about 6.55; amplitude is fixed at half strength on channel 0.
                float duration = (pulse * 0.0001f);
                device.SendHapticImpulse(channel, amplitude, duration);
            }
            // Cleared at the end so TriggerHapticPulse knows nothing is pending; a coroutine
            // stopped early never reaches this line.
            vibrationCoroutine = null;
        }
    }
}
