using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK.NPC;
using Melritec.Spaces.SDK.NPC.Networking;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Parts 013 and 005/src/SDK: talking NPCs against the gateway stand-in, their bubbles, voice and gaze.</summary>
    public class SpacesSDKNPCTests : ClaraTest
    {
        /// <summary>
        /// An NPC scene as Host lines: gateway config, voice input, the manager with its prefabs (bubble, networked state
        /// with a voice broadcaster, mic world UI), an NPC with a face mesh, lip-sync and eyes, a runner and the local
        /// player. The room's load is what the room controller's events would start.
        /// </summary>
        static string NpcScene(string url, string extra = "") => $@"
new gateway ClaraGatewaySettings
set gateway.ClaraGatewaySettings.claraGatewayUrl {url}
set gateway.ClaraGatewaySettings.claraGatewayApiKey local-key
asset micConfig ClaraSTTConfig
new mic ClaraSTTService
set mic.ClaraSTTService.config micConfig
new voice VoiceConnection
new prefabs
new prefabs/bubble ClaraWorldMessageBubble CanvasGroup
set prefabs/bubble.ClaraWorldMessageBubble.canvasGroup prefabs/bubble
new prefabs/npcState NetworkObject SpacesNPCNetworkObject SpacesNPCVoiceBroadcaster
new prefabs/micUI
new prefabs/micUI/button Image Button
new manager SpacesNPCManager
set manager.SpacesNPCManager.npcBubblePrefab prefabs/bubble
set manager.SpacesNPCManager.npcNetworkObjectPrefab prefabs/npcState
set manager.SpacesNPCManager.npcWorldUIPrefab prefabs/micUI
asset mesh Mesh
call mesh.AddBlendShapes mouthOpen
call mesh.AddBlendShapes mouthWide
call mesh.AddBlendShapes eyeBlinkLeft
call mesh.AddBlendShapes eyeBlinkRight
new npc SpacesNPC AudioSource LipSyncConfig EyesConfig
new npc/face SkinnedMeshRenderer
set npc/face.SkinnedMeshRenderer.sharedMesh mesh
set npc.SpacesNPC.npcName Professor Schmidt
set npc.SpacesNPC.audioSource npc
set npc.LipSyncConfig.visemes {{""shape"":""Medium"",""blendshapeName"":""mouthOpen"",""maxShape"":0.8}} {{""shape"":""Large"",""blendshapeName"":""mouthWide"",""maxShape"":1}}
set npc.LipSyncConfig.visemes.0.renderer npc/face
set npc.LipSyncConfig.visemes.1.renderer npc/face
set npc.EyesConfig.eyesRenderer npc/face
set npc.EyesConfig.leftUpperBlinkBlendName eyeBlinkLeft
set npc.EyesConfig.rightUpperBlinkBlendName eyeBlinkRight
new runner NetworkRunner
new localPlayer LocalPlayer
set localPlayer.LocalPlayer.localAppUser {{""username"":""Anna""}}
{extra}
call prefabs.SetActive false
step
call manager.SpacesNPCManager.OnSceneLoaded
call runner.NetworkRunner.StartGame {{""GameMode"":2}}
call manager.SpacesNPCManager.OnNewRoomLoaded
step 2
";

        const string Bubbles = "npc/bubbleAnchor/NPCBubbleCanvas/MessageContainer";

        static SpacesNPCManager.NPCInstance Npc => SpacesNPCManager.Instance.NPCInstances[0];

        static List<string> BubbleTexts() => GameObject.Find("MessageContainer").transform.Cast<Transform>()
            .Select(t => t.GetComponentInChildren<TMP_InputField>().text).ToList();

        static void Send(string message) => Npc.NetworkBridge.SubmitMessage(message, "Anna");

        static bool Idle() => !Npc.NetworkObject.IsResponding && !Npc.NetworkObject.IsSpeaking && !Npc.AIService.IsProcessing;

        [Fact] // G28, G29 (from Host: a message, then a spoken one through the NPC's mic button; the reply streams into its bubble and its audio moves the mouth)
        public void HostSpokenMessageGetsStreamedReplyInBubbleWhileTheMouthMoves()
        {
            string output = Host(NpcScene(GatewayServer.Shared.Url) + $@"
call manager.SpacesNPCManager.NPCInstances.0.NetworkBridge.SubmitMessage Hallo Anna
wait 3
click npc/worldUIAnchor/#0/button down
wait 2
click npc/worldUIAnchor/#0/button up
wait 1
print {Bubbles}/#-2/messageInput.TMP_InputField.text
print {Bubbles}/#-1/messageInput.TMP_InputField.text
print npc.AudioSource.isPlaying");

            Assert.Contains("#-2/messageInput.TMP_InputField.text = Ich habe zwei Sekunden lang gesprochen.", output);
            Assert.Contains("#-1/messageInput.TMP_InputField.text = Du hast „Ich habe zwei Sekunden lang gesprochen.“ gesagt. Wir haben schon 2 Nachrichten gewechselt.", output);
            Assert.Contains("npc.AudioSource.isPlaying = True", output);
            var face = GameObject.Find("face").GetComponent<SkinnedMeshRenderer>();
            float widest = 0;
            Assert.True(StepUntil(() => { widest = Mathf.Max(widest, face.GetBlendShapeWeight(0)); return !Npc.Config.AudioSource.isPlaying && Idle(); }, 8));
            Assert.InRange(widest, 40f, 80f);
            // The first exchange's two bubbles were faded out: at most two are shown.
            Engine.Wait(1);
            Assert.Equal(2, BubbleTexts().Count);
        }
    }
}
