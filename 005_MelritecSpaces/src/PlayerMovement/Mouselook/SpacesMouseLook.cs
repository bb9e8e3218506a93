using System;
using UnityEngine;

namespace Melritec.Spaces.PlayerMovement.Mouselook
{
    /// <summary>
    /// Mouse look of the desktop player: the mouse's x axis turns the character about its up axis,
    /// the y axis tilts the camera up and down, no further than straight up or down.
    /// </summary>
    [Serializable]
    public class SpacesMouseLook
    {
        [SerializeField] private float sensitivity = 2f;
        [SerializeField] private float maxPitch = 90f;

        /// <summary>
        /// While set, looking around locks and hides the cursor.
        /// </summary>
        public bool lockCursor = true;

        private float pitch;

        /// <summary>
        /// Takes the camera's current tilt as the start, so the first look does not jump.
        /// </summary>
        public void Init(Transform character, Transform camera)
        {
            pitch = Mathf.DeltaAngle(0f, camera.localEulerAngles.x);
        }

        public void LookRotation(Transform character, Transform camera)
        {
            character.localRotation *= Quaternion.Euler(0f, Input.GetAxis("Mouse X") * sensitivity, 0f);
            // Moving the mouse up tilts the camera up, which is a negative angle about x.
            pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * sensitivity, -maxPitch, maxPitch);
            camera.localRotation = Quaternion.Euler(pitch, 0f, 0f);

            if (lockCursor)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
    }
}
