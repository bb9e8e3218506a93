/*
 * Makes the button visible only while SpacesVoiceSyncFusion reports mute-all as active, and
 * clickable only for the event host. A click from the host lifts the mute on others through
 * ForceMuteOthers(false). Listeners are added in OnEnable and removed in OnDisable, and the look
 * is refreshed at once on enable.
 */
using UnityEngine;
using UnityEngine.UI;

// Shows a UI button to unmute all others.

namespace Melritec.Spaces.Voice
{
    public class MuteAllToggleButton : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Used to disable and hide the button")]
        private CanvasGroup _canvasGroup;
        
        [SerializeField]
        private Spaces_UI_Button _button;

        void OnEnable() {
            SpacesVoiceSyncFusion.muteAllChanged += OnMuteAllChanged;
            _button.onClick.AddListener(OnUnmuteClicked);
            OnMuteAllChanged();
        }

        void OnDisable() {
            SpacesVoiceSyncFusion.muteAllChanged -= OnMuteAllChanged;
            _button.onClick.RemoveListener(OnUnmuteClicked);
        }

        private void OnMuteAllChanged()
        {
            if (SpacesVoiceSyncFusion.MuteAllActive)
            {
                _canvasGroup.alpha = 1;
                _canvasGroup.interactable = LocalPlayer.IsEventHost; // can only be disabled by event host
            }
            else
            {
                // Zero alpha hides the button but leaves its layout space in place.
                _canvasGroup.alpha = 0;
                _canvasGroup.interactable = false;
            }
        }

        private void OnUnmuteClicked()
        {
            // Both conditions are checked again at click time instead of relying only on the
            // group's interactable flag.
            if(LocalPlayer.IsEventHost && SpacesVoiceSyncFusion.MuteAllActive)
                SpacesVoiceSyncFusion.ForceMuteOthers(false);
        }
    }
}
