// Stand-in for Photon Voice's voice connection (one local peer: joined at once), recorder settings, speaker linking, and the Realtime client state.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Realtime
{
    public enum ClientState { PeerCreated, ConnectingToMasterServer, ConnectedToMasterServer, Joining, Joined, Leaving, Disconnected }

    public partial class LoadBalancingClient
    {
        public ClientState State { get; set; } = ClientState.Joined;
    }
}

namespace Photon.Voice
{
    public partial class VoiceInfo
    {
        public object UserData { get; set; }
    }
}

namespace Photon.Voice.Unity
{
    public partial class Recorder
    {
        public enum MicType { Unity, Photon }

        [SerializeField] MicType microphoneType;
        [SerializeField] int samplingRate = 48000;
        [SerializeField] int bitrate = 30000;
        [SerializeField] bool transmitEnabled;
        [SerializeField] bool voiceDetection;

        public MicType MicrophoneType { get => microphoneType; set => microphoneType = value; }
        public int SamplingRate { get => samplingRate; set => samplingRate = value; }
        public int Bitrate { get => bitrate; set => bitrate = value; }
        public bool TransmitEnabled { get => transmitEnabled; set => transmitEnabled = value; }
        public bool VoiceDetection { get => voiceDetection; set => voiceDetection = value; }
        public object UserData { get; set; }
        public bool IsCurrentlyTransmitting => RecordingEnabled && transmitEnabled;
    }

    public partial class Speaker
    {
        public bool IsLinked { get; internal set; }
    }

    /// <summary>A voice stream another client sends; here the streams of the recorders added to the connection.</summary>
    public partial class RemoteVoiceLink
    {
        public VoiceInfo VoiceInfo { get; } = new VoiceInfo();
    }

    /// <summary>Holds the recorders that transmit and links a speaker to the stream whose UserData it names.</summary>
    public partial class VoiceConnection : VoiceComponent
    {
        [SerializeField] Recorder primaryRecorder;
        [NonSerialized] readonly List<Recorder> recorders = new List<Recorder>();

        public Photon.Realtime.LoadBalancingClient Client { get; } = new Photon.Realtime.LoadBalancingClient();
        public Recorder PrimaryRecorder { get => primaryRecorder; set => primaryRecorder = value; }
        public event Action<RemoteVoiceLink> RemoteVoiceAdded;

        public bool AddRecorder(Recorder recorder)
        {
            if (recorder == null || recorders.Contains(recorder)) return false;
            recorders.Add(recorder);
            var link = new RemoteVoiceLink();
            link.VoiceInfo.UserData = recorder.UserData;
            RemoteVoiceAdded?.Invoke(link);
            return true;
        }

        public void RemoveRecorder(Recorder recorder) => recorders.Remove(recorder);

        public bool AddSpeaker(Speaker speaker, object userData)
        {
            if (speaker == null) return false;
            speaker.IsLinked = recorders.Exists(r => r != null && Equals(r.UserData, userData));
            return speaker.IsLinked;
        }
    }
}
