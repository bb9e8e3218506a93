/*
 * Keeps the walking and flight components in step: SetMode is the one place that enables exactly
 * one of them and re-seeds its mouse look, the forced flags only block ToggleMovementMode, and the
 * movement and look switches go to both components alike.
 */
using UnityEngine;

namespace Melritec.Spaces.PlayerMovement
{
    /// <summary>
    /// Switches the desktop player between walking (SpacesDesktopPlayerController) and free flight
    /// (DesktopFlightController): one of them is enabled at a time. Content can force either mode,
    /// which then cannot be toggled. Movement and mouse look can be switched off for both.
    /// </summary>
    public class DesktopMovementModeController : MonoBehaviour
    {
        public enum MovementMode { Grounded, Flight }

        [SerializeField] private SpacesDesktopPlayerController walkController;
        [SerializeField] private DesktopFlightController flightController;

        public MovementMode CurrentMode { get; private set; } = MovementMode.Grounded;
        public bool MovementEnabled { get; private set; } = true;

        /// <summary>
        /// Both flags can be true at once; the one set true last decides the mode, and toggling
        /// stays blocked until both are false.
        /// </summary>
        private bool forcedFlightMode;
        private bool forcedNoFlightMode;

        public bool ForcedFlightMode
        {
            get => forcedFlightMode;
            set
            {
                forcedFlightMode = value;
                // Clearing the flag keeps the current mode; only setting it switches.
                if (value)
                    SetMode(MovementMode.Flight);
            }
        }

        public bool ForcedNoFlightMode
        {
            get => forcedNoFlightMode;
            set
            {
                forcedNoFlightMode = value;
                if (value)
                    SetMode(MovementMode.Grounded);
            }
        }

        private void Start()
        {
            // Applies the default Grounded mode so the components' enabled states match
            // CurrentMode from the first frame.
            SetMode(CurrentMode);
        }

        public void ToggleMovementMode()
        {
            if (forcedFlightMode || forcedNoFlightMode)
                return;
            SetMode(CurrentMode == MovementMode.Flight ? MovementMode.Grounded : MovementMode.Flight);
        }

        public void EnableMovement(bool enable)
        {
            MovementEnabled = enable;
            walkController.MovementEnabled = enable;
            flightController.MovementEnabled = enable;
        }

        public void EnableMouseLook(bool enable)
        {
            walkController.MouseLookEnabled = enable;
            flightController.MouseLookEnabled = enable;
        }

        private void SetMode(MovementMode mode)
        {
            CurrentMode = mode;
            walkController.enabled = mode == MovementMode.Grounded;
            flightController.enabled = mode == MovementMode.Flight;
            // Re-initialising on every switch starts the newly enabled controller from the current
            // camera tilt, not the pitch it kept when last active.
            if (mode == MovementMode.Grounded)
                walkController.InitMouseLook();
            else
                flightController.InitMouseLook();
        }
    }
}
