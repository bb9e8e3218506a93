// Stand-in for Photon Voice's connection, remote voice link and the Recorder/Speaker members the NPC voice broadcaster calls: one local peer, so no remote voice arrives.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>What a remote voice announces; UserData is what speakers are matched by.</summary>
    public partial class VoiceInfo
    {
        public object UserData { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>A voice another peer transmits.</summary>
    public partial class RemoteVoiceLink
    {
        public Photon.Voice.VoiceInfo VoiceInfo { get; } = new Photon.Voice.VoiceInfo();
    }

    /// <summary>Holds the recorders that transmit and links speakers to known remote voices by their user data.</summary>
    public partial class VoiceConnection : MonoBehaviour
    {
        [NonSerialized] readonly List<Recorder> recorders = new List<Recorder>();
        [NonSerialized] readonly List<RemoteVoiceLink> remoteVoices = new List<RemoteVoiceLink>();

        public event Action<RemoteVoiceLink> RemoteVoiceAdded;

        public void AddRecorder(Recorder recorder) { if (!recorders.Contains(recorder)) recorders.Add(recorder); }
        public void RemoveRecorder(Recorder recorder) => recorders.Remove(recorder);

        /// <summary>Links the speaker to the remote voice whose user data equals userData; false while none is known.</summary>
        public bool AddSpeaker(Speaker speaker, object userData)
        {
            foreach (var voice in remoteVoices)
                if (Equals(voice.VoiceInfo.UserData, userData)) { speaker.IsLinked = true; return true; }
            return false;
        }
    }

    public partial class Recorder
    {
        [SerializeField] bool transmitEnabled;
        [SerializeField] bool voiceDetection;
        public bool TransmitEnabled { get => transmitEnabled; set => transmitEnabled = value; }
        public bool VoiceDetection { get => voiceDetection; set => voiceDetection = value; }
        public object UserData { get; set; }
        /// <summary>Transmitting while recording with transmission on.</summary>
        public bool IsCurrentlyTransmitting => transmitEnabled && RecordingEnabled;
    }

    public partial class Speaker
    {
        public bool IsLinked { get; internal set; }
    }
}
