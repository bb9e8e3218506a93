using Spaces.SyncVars;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Voice
{
    /// <summary>
    /// The microphone toggle beside it: on while the microphone is open. It follows the mute
    /// BoolVar, and switching it sets the BoolVar. A row that shows another player stops both with
    /// DontUpdateFromMuteBoolVar.
    /// </summary>
    [RequireComponent(typeof(Toggle))]
    public class MicrophoneDisplay : MonoBehaviour
    {
        public BoolVar muteBool;

        private Toggle toggle;
        private bool followMuteBool = true;

        private void Awake()
        {
            toggle = GetComponent<Toggle>();
            toggle.onValueChanged.AddListener(OnToggleChanged);
        }

        private void OnEnable()
        {
            if (followMuteBool && muteBool != null)
            {
                muteBool.onValueChanged += OnMuteChanged;
                OnMuteChanged(muteBool.Value);
            }
        }

        private void OnDisable()
        {
            if (muteBool != null)
                muteBool.onValueChanged -= OnMuteChanged;
        }

        public void DontUpdateFromMuteBoolVar()
        {
            followMuteBool = false;
            if (muteBool != null)
                muteBool.onValueChanged -= OnMuteChanged;
        }

        private void OnMuteChanged(bool mute)
        {
            toggle.SetIsOnWithoutNotify(!mute);
        }

        private void OnToggleChanged(bool microphoneOn)
        {
            if (followMuteBool && muteBool != null)
                muteBool.ChangeValue(!microphoneOn);
        }
    }
}
