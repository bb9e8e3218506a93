// Stand-in for Photon Voice's Fusion integration (Photon.Voice.Fusion): FusionVoiceClient, which has joined voice while it is enabled and a Fusion session is connected.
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
            Client.State = connected && isActiveAndEnabled ? ClientState.Joined : ClientState.Disconnected;
        }

        internal override void EngineEnable() { base.EngineEnable(); Engine.EarlyUpdate += Poll; }
        internal override void EngineDisable() { base.EngineDisable(); Engine.EarlyUpdate -= Poll; Client.State = ClientState.Disconnected; }
        internal override void EngineDestroy() { base.EngineDestroy(); Engine.EarlyUpdate -= Poll; }
    }
}
