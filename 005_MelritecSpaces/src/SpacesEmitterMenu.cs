using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The screen-sharing sender's menu: picks which desktop the recorder of its
    /// ScreenSharingController captures.
    /// </summary>
    public class SpacesEmitterMenu : MonoBehaviour
    {
        /// <summary>
        /// Sharing the desktop that is already being shared stops it; any other desktop index
        /// switches the recorder to that desktop and (re)starts it.
        /// </summary>
        public void ToggleDesktopConnection(int desktopIndex)
        {
            ScreenSharingController controller = GetComponentInParent<ScreenSharingController>();
            uWindowCaptureRecorder recorder = controller != null ? controller.GetComponentInChildren<uWindowCaptureRecorder>(true) : FindObjectOfType<uWindowCaptureRecorder>();
            if (recorder == null)
            {
                Debug.LogWarning("SpacesEmitterMenu: no recorder to connect.", this);
                return;
            }
            if (recorder.enabled && recorder.DesktopIndex == desktopIndex)
            {
                recorder.enabled = false;
            }
            else
            {
                recorder.DesktopIndex = desktopIndex;
                recorder.enabled = true;
            }
        }
    }
}
