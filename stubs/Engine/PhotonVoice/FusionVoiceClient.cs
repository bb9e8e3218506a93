// Stand-in for Photon Voice's Fusion integration (Photon.Voice.Fusion): FusionVoiceClient, which has joined voice while it is enabled and a Fusion session is connected, and records through its primary recorder while joined.
using Fusion;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice.Fusion
{
    public partial class FusionVoiceClient : Unity.VoiceConnection
    {
        void Poll()
        {
            if (this == null) { Engine.EarlyUpdate -= Poll; return; }
            bool connected = false;
            foreach (var runner in Object.FindObjectsOfType<NetworkRunner>()) connected |= runner.IsConnectedToServer;
            SetState(connected && isActiveAndEnabled ? ClientState.Joined : ClientState.Disconnected);
        }

        /// <summary>The primary recorder starts recording when voice joins and stops when it leaves.</summary>
        void SetState(ClientState state)
        {
            if (Client.State == state) return;
            Client.State = state;
            if (PrimaryRecorder != null) PrimaryRecorder.RecordingEnabled = state == ClientState.Joined;
        }

        internal override void EngineEnable() { base.EngineEnable(); Engine.EarlyUpdate += Poll; }
        internal override void EngineDisable() { base.EngineDisable(); Engine.EarlyUpdate -= Poll; SetState(ClientState.Disconnected); }
        internal override void EngineDestroy() { base.EngineDestroy(); Engine.EarlyUpdate -= Poll; }
    }
}
