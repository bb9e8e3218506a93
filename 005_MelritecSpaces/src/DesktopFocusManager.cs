using System;
using Melritec.Spaces.PlayerRig;
using UnityEngine;

namespace Melritec.Spaces.DesktopFocus
{
    /// <summary>
    /// Switches the desktop view between the player's camera and a focus camera that looks
    /// straight at one object (a whiteboard, a shared screen), and back.
    /// </summary>
    public class DesktopFocusManager : MonoBehaviour
    {
        [SerializeField] private Camera focusCamera;
        [Tooltip("The player's desktop camera; the desktop rig's camera when left empty.")]
        [SerializeField] private Camera desktopCamera;

        public Camera FocusCamera => focusCamera;

        public Camera DesktopCamera
        {
            get
            {
                if (desktopCamera == null && SpacesRigManager.Instance != null && SpacesRigManager.Instance.DesktopRig != null)
                {
                    return SpacesRigManager.Instance.DesktopRig.MainCamera;
                }
                return desktopCamera;
            }
        }

        public bool IsFocused { get; private set; }

        /// <summary>
        /// Raised when the focus ends, so whoever started it can let go too.
        /// </summary>
        public event Action FocusDisabled;

        /// <summary>
        /// Puts the focus camera at the view's pose (taking over its projection when the view is
        /// a camera) and shows it instead of the desktop camera.
        /// </summary>
        public void EnableFocus(Transform view)
        {
            focusCamera.transform.SetPositionAndRotation(view.position, view.rotation);
            if (view.TryGetComponent(out Camera viewCamera))
            {
                focusCamera.orthographic = viewCamera.orthographic;
                focusCamera.orthographicSize = viewCamera.orthographicSize;
                focusCamera.fieldOfView = viewCamera.fieldOfView;
            }
            focusCamera.gameObject.SetActive(true);
            focusCamera.enabled = true;
            if (DesktopCamera != null)
            {
                DesktopCamera.enabled = false;
            }
            IsFocused = true;
        }

        /// <summary>
        /// Back to the desktop camera. Does nothing when no focus is active, so it can be called
        /// from every close button and clean-up path.
        /// </summary>
        public void DisableFocus()
        {
            if (!IsFocused)
            {
                return;
            }
            IsFocused = false;
            focusCamera.enabled = false;
            if (DesktopCamera != null)
            {
                DesktopCamera.enabled = true;
            }
            FocusDisabled?.Invoke();
        }
    }
}
