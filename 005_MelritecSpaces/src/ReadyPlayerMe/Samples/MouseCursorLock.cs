/*
 * Applies a cursor visibility and lock mode chosen in the Inspector. It does this once at Start
 * when applyOnStart is set, and again whenever Apply is called.
 */
using UnityEngine;

namespace ReadyPlayerMe.Samples
{
    public class MouseCursorLock : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("If true will hide mouse cursor")]
        private bool hideCursor = true;

        [SerializeField]
        [Tooltip("If true it apply cursor settings on start")]
        private bool applyOnStart = true;

        [Tooltip("Defines the Cursor Lock Mode to apply")]
        [SerializeField]
        private CursorLockMode cursorLockMode;

        private void Start()
        {
            if (applyOnStart)
            {
                Apply();
            }
        }

        public void Apply()
        {
            // Visibility is the inverse of hideCursor, so the default of true hides the cursor.
            Cursor.visible = !hideCursor;
            Cursor.lockState = cursorLockMode;
        }
    }
}
