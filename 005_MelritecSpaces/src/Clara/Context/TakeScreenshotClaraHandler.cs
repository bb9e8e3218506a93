using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Handles the "take_screenshot" Clara function — exposes the existing
    /// `ScreenshotController.TriggerScreenshotSequence()` to the
    /// function-call API, so a "take a picture of this" instruction in chat
    /// can trigger a capture.
    /// </summary>
    public class TakeScreenshotClaraHandler : MonoBehaviour
    {
        void OnEnable()
        {
            // As with enter_space, registration is skipped silently if the executor isn't alive
            // yet at enable time.
            if (ClaraFunctionExecutor.Instance != null)
            {
                ClaraFunctionExecutor.Instance.RegisterFunction("take_screenshot", OnTakeScreenshot);
            }
        }

        void OnDisable()
        {
            if (ClaraFunctionExecutor.Instance != null)
            {
                ClaraFunctionExecutor.Instance.UnregisterFunction("take_screenshot");
            }
        }

        /// <summary>
        /// Function parameters are ignored; every call triggers the same capture sequence.
        /// </summary>
        private void OnTakeScreenshot(ClaraFunctionCall function)
        {
            // ScreenshotController.instance is the singleton accessor; if it
            // isn't present in this scene, surface a warning instead of throwing.
            if (ScreenshotController.instance == null)
            {
                Debug.LogWarning("[TakeScreenshotClaraHandler] ScreenshotController.instance is null in this scene — cannot capture. Make sure the screenshot rig is present.");
                return;
            }

            ScreenshotController.instance.TriggerScreenshotSequence();
        }
    }
}
