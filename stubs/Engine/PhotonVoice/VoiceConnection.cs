// Stand-in for Photon Voice's VoiceConnection (Photon.Voice.Unity): the client, the primary recorder, the recorders it transmits and the speakers it links to remote voices.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice
{
    /// <summary>What a voice carries besides its audio: the user data its recorder set.</summary>
    public partial class VoiceInfo
    {
        public object UserData { get; internal set; }
    }
}

namespace Photon.Voice.Unity
{
    /// <summary>A voice received from another peer.</summary>
    public partial class RemoteVoiceLink
    {
        public VoiceInfo VoiceInfo { get; } = new VoiceInfo();
    }

    /// <summary>
    /// The voice client of the scene, as one local peer: a recorder added to transmit comes back as a voice of its user
    /// data (a loopback), and a speaker links to the voice carrying its user data.
    /// </summary>
    public partial class VoiceConnection : VoiceComponent
    {
        [SerializeField] Recorder primaryRecorder;
        [NonSerialized] LoadBalancingClient client;
        [NonSerialized] readonly List<Recorder> recorders = new List<Recorder>();
        [NonSerialized] readonly List<RemoteVoiceLink> remoteVoices = new List<RemoteVoiceLink>();

        public LoadBalancingClient Client => client ??= new LoadBalancingClient();
        public Recorder PrimaryRecorder { get => primaryRecorder; set => primaryRecorder = value; }
        public event Action<RemoteVoiceLink> RemoteVoiceAdded;

        /// <summary>Adds a recorder to transmit; false when it is already added.</summary>
        public bool AddRecorder(Recorder recorder)
        {
            if (recorder == null || recorders.Contains(recorder)) return false;
            recorders.Add(recorder);
            var link = new RemoteVoiceLink();
            link.VoiceInfo.UserData = recorder.UserData;
            remoteVoices.Add(link);
            RemoteVoiceAdded?.Invoke(link);
            return true;
        }

        public void RemoveRecorder(Recorder recorder) => recorders.Remove(recorder);

        /// <summary>Links the speaker to the remote voice carrying this user data; false when there is none (yet).</summary>
        public bool AddSpeaker(Speaker speaker, object userData)
        {
            var voice = remoteVoices.Find(v => Equals(v.VoiceInfo.UserData, userData));
            if (speaker == null || voice == null) return false;
            speaker.linked = true;
            return true;
        }
    }
}
