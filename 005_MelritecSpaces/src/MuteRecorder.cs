/*
 * Keeps a Photon Voice Recorder's transmission in step with a local mute flag and a shared
 * mute-all state. Start subscribes to room load, flag change and mute-all change, and each of
 * these recomputes TransmitEnabled while the component is enabled; OnDestroy detaches the same
 * three handlers.
 */
using Photon.Voice.Unity;
using Spaces.SyncVars;
using UnityEngine;
using Melritec.Spaces.Voice;

namespace Melritec.Spaces
{
    public class MuteRecorder : MonoBehaviour
    {
        public BoolVar muteBool;

        private Recorder recorder;

        void Start()
        {
            recorder = GetComponent<Recorder>();
            RoomController.instance.OnRoomLoaded += OnRoomLoaded;
            muteBool.onValueChanged += MuteBool_onValueChanged;
            SpacesVoiceSyncFusion.muteAllChanged += OnMuteAllChanged;
        }

        private void OnDestroy()
        {
            muteBool.onValueChanged -= MuteBool_onValueChanged;
            RoomController.instance.OnRoomLoaded -= OnRoomLoaded;
            SpacesVoiceSyncFusion.muteAllChanged -= OnMuteAllChanged;
        }

        private void OnRoomLoaded(string room)
        {
            if (!enabled) { return; }
            UpdateTransmit();
        }

        private void MuteBool_onValueChanged(bool obj)
        {
            if (!enabled) { return; }
            UpdateTransmit();
        }

        private void OnMuteAllChanged()
        {
            if (!enabled) { return; }
            UpdateTransmit();
        }

        private void UpdateTransmit()
        {
            // Voice is sent only when not self-muted and either hosting the event or mute-all is
            // off, so self-mute always wins.
            recorder.TransmitEnabled = !muteBool.Value && (LocalPlayer.IsEventHost || !SpacesVoiceSyncFusion.MuteAllActive);
        }
    }
}
