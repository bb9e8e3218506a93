/*
 * Moves the local voice recorder to a global interest group while a shared bool is true, and back
 * to its earlier group when the bool turns false. A change that arrives while the recorder is
 * missing or not recording is kept as one pending value and applied on the next room load. Each
 * room load also forgets the saved group and the last applied value.
 */
using Photon.Voice.Unity;
using Spaces.SyncVars;
using UnityEngine;

namespace Melritec.Spaces.Networking
{
    public class SwitchToGlobalZone : MonoBehaviour
    {

        public Recorder recorder;
        public BoolVar useGlobalChat;
        public byte globalInterestGroup;

        private byte _snapshotInterestGroup = 1;
        private bool _haveSnapshot;

        private bool _hasPendingValue;
        private bool _pendingValue;

        /// <summary>
        /// Null means nothing has been applied since the last room load, so the next value always
        /// passes the duplicate check in Apply.
        /// </summary>
        private bool? _lastApplied;

        private void Start()
        {
            if (useGlobalChat != null)
            {
                useGlobalChat.onValueChanged += UseGlobalChat;
            }

            if (RoomController.instance != null)
            {
                RoomController.instance.OnRoomLoaded += OnRoomLoaded;
            }
            else
            {
                Debug.LogWarning(
                    "[SwitchToGlobalZone] RoomController.instance is null at Start",
                    this);
            }
        }

        private void OnDestroy()
        {
            if (useGlobalChat != null)
            {
                useGlobalChat.onValueChanged -= UseGlobalChat;
            }

            if (RoomController.instance != null)
            {
                RoomController.instance.OnRoomLoaded -= OnRoomLoaded;
            }
        }

        private void OnRoomLoaded(string room)
        {
            // Dropping the snapshot means a false arriving before the next true leaves the group
            // alone instead of restoring a group from the previous room.
            _haveSnapshot = false;
            _lastApplied = null;

            if (_hasPendingValue)
            {
                _hasPendingValue = false;
                Apply(_pendingValue);
            }
        }

        private void UseGlobalChat(bool value)
        {
            // For example, a true received while recording is disabled is stored and returns here;
            // the switch happens on the next OnRoomLoaded.
            if (recorder == null || !recorder.RecordingEnabled)
            {
                _hasPendingValue = true;
                _pendingValue = value;
                return;
            }

            Apply(value);
        }

        private void Apply(bool value)
        {
            // Ignoring a repeated true keeps the snapshot from being overwritten with the global
            // group itself.
            if (_lastApplied == value) return;
            _lastApplied = value;

            if (value)
            {
                _snapshotInterestGroup = recorder.InterestGroup;
                _haveSnapshot = true;

                Debug.Log(
                    "[SwitchToGlobalZone] Megaphone ON: " +
                    _snapshotInterestGroup + " -> " + globalInterestGroup);

                recorder.InterestGroup = globalInterestGroup;
            }
            else if (_haveSnapshot)
            {
                Debug.Log(
                    "[SwitchToGlobalZone] Megaphone OFF: restoring " +
                    _snapshotInterestGroup);

                recorder.InterestGroup = _snapshotInterestGroup;
            }
        }
    }
}
