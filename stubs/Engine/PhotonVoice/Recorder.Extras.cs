// Stand-in for Photon Voice's Recorder and Speaker settings (Photon.Voice.Unity): microphone type and device, transmit switch, interest group, codec settings, user data; a speaker's link.
using System;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public partial class Recorder
    {
        public enum MicType { Unity, Photon }

        [SerializeField] MicType microphoneType;
        [SerializeField] bool transmitEnabled;
        [SerializeField] byte interestGroup;
        [SerializeField] bool voiceDetection;
        [SerializeField] int bitrate = 30000;
        [SerializeField] int samplingRate = 48000;
        [NonSerialized] DeviceInfo microphoneDevice;

        public MicType MicrophoneType { get => microphoneType; set => microphoneType = value; }
        public DeviceInfo MicrophoneDevice { get => microphoneDevice; set => microphoneDevice = value; }
        /// <summary>Whether what is recorded is sent; recording goes on either way.</summary>
        public bool TransmitEnabled { get => transmitEnabled; set => transmitEnabled = value; }
        /// <summary>The group the voice is sent to; 0 is everybody.</summary>
        public byte InterestGroup { get => interestGroup; set => interestGroup = value; }
        public bool VoiceDetection { get => voiceDetection; set => voiceDetection = value; }
        public int Bitrate { get => bitrate; set => bitrate = value; }
        /// <summary>The encoder's sampling rate in Hz.</summary>
        public int SamplingRate { get => samplingRate; set => samplingRate = value; }
        public object UserData { get; set; }
        public bool IsCurrentlyTransmitting => RecordingEnabled && transmitEnabled;
    }

    public partial class Speaker
    {
        [NonSerialized] internal bool linked;

        /// <summary>Whether a remote voice plays through this speaker.</summary>
        public bool IsLinked => linked;
    }
}
