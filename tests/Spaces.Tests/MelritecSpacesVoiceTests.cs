/*
 * Tests push-to-talk, the host's mute-all, voice zones, the megaphone group and global chat. Each
 * test builds a room by script, then drives buttons, static calls and engine steps while reading
 * the shared mute flag, the recorder, the voice client's groups and the avatar's audio source. The
 * last test checks the error messages and dimmed controls when there is no controller and no voice
 * connection.
 */
using System.Linq;
using Fusion.XR.Zone;
using Melritec.Spaces;
using Melritec.Spaces.Networking;
using Melritec.Spaces.Voice;
using Photon.Voice.Unity;
using Spaces.SyncVars;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>Part 005: push-to-talk, the host's mute-all, voice zones, the megaphone and global chat.</summary>
    public class MelritecSpacesVoiceTests : RoomTest
    {
        /// <summary>
        /// Reads the shared mute flag that the mic controls and push-to-talk write to.
        /// </summary>
        static bool Muted => Find<MuteRecorder>().muteBool.Value;

        [Fact]
        public void PushToTalkOpensTheMicOnlyWhileHeldAndNeverOnTheDesktopRig()
        {
            // Adds a disabled mobile rig to the rig manager, a push-to-talk controller bound to
            // the mute flag, and the mic buttons. The setting is then turned on.
            Run(Room(SettingsPanel + @"
new mobile SpacesMobilePlayerRig
set mobile.active false
new mobile/head Camera
set mobile.SpacesMobilePlayerRig._root mobile
set mobile.SpacesMobilePlayerRig._head mobile/head
set mobile.SpacesMobilePlayerRig._camera mobile/head
set rigs.SpacesRigManager._mobileRig._rig mobile
new ptt PushToTalkController
set ptt.PushToTalkController._muteVar mute
new micButtons MicButtonSwitch
new pttButton PushToTalkButton
") + "click settings/pushToTalkToggle\n");
            var buttons = Find<MicButtonSwitch>().transform;
            // The setting is on, but push-to-talk stays off on the desktop rig.
            Assert.True(Melritec.Spaces.SettingsManager.UsePushToTalk);
            Assert.False(PushToTalkController.PushToTalkEnabled); // desktop rig
            Assert.Equal(1f, buttons.GetComponentInChildren<CanvasGroup>().alpha); // voice joined
            // Switching to the mobile rig turns push-to-talk on, mutes the mic and replaces the
            // mute button with the push-to-talk button.
            Find<Melritec.Spaces.PlayerRig.SpacesRigManager>().ActivateMobileRig();
            Assert.True(PushToTalkController.PushToTalkEnabled);
            Assert.True(Muted);
            Assert.True(buttons.Find("pushToTalkButton").gameObject.activeSelf && !buttons.Find("muteButton").gameObject.activeSelf);

            // Holding the button does not unmute at once: the mic is still muted at 0.25 s and
            // open by 0.35 s.
            Host("click pttButton down");
            Engine.Wait(0.25f);
            Assert.True(Muted);
            Engine.Wait(0.1f);
            Assert.False(Muted);
            Assert.True(Find<Recorder>().TransmitEnabled);
            // Letting go mutes again at once and stops transmitting.
            Host("click pttButton up");
            Assert.True(Muted);
            Assert.False(Find<Recorder>().TransmitEnabled);

            // Released after the button stopped taking input while held: talking still ends.
            Host("click pttButton down");
            Engine.Wait(0.35f);
            Assert.False(Muted);
            Find<PushToTalkButton>().interactable = false;
            Host("click pttButton up");
            Assert.True(Muted);
        }
    
        /// <summary>
        /// App-user JSON with the host event role. Mute-all and the host icon depend on it.
        /// </summary>
        const string Host_ = "{\"username\":\"Ann\",\"event_user\":{\"event_role\":\"host\"}}";

        [Fact]
        public void TheEventHostMutesEveryoneElseAndOnlyTheHostCanLiftIt()
        {
            PlayerPrefs.SetString(LocalPlayer.APP_USER_JSON, Host_);
            Run(Room(@"
new muteAll MuteAllToggleButton
new muteAll/button Spaces_UI_Button
set muteAll.MuteAllToggleButton._button muteAll/button
new chat ChatController
new row PlayerInfo
new row/mic MicrophoneDisplay Toggle
set row/mic.MicrophoneDisplay.muteBool mute
new row/global BoolVarToggleDisplay Toggle
set row.PlayerInfo.localMicInfo row/mic
set row.PlayerInfo.globalVoiceChatBoolVarDisplay row/global
"));
            var avatar = Find<SpacesAvatarSyncFusion>();
            // Connects the player row to the spawned player's avatar sync and shows the name with
            // a guest suffix and the host icon.
            Host("call row.PlayerInfo.ConnectToPlayer player(Clone).SpacesAvatarSyncFusion");
            Engine.Wait(0.2f);
            var row = Find<PlayerInfo>().transform;
            Assert.Equal("Ann (Gast)", row.Find("nameObject").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(row.Find("isHostIcon").gameObject.activeSelf);
            Assert.False(row.Find("openPrivateTextChatButton").gameObject.activeSelf); // no messages to oneself
            var button = Find<MuteAllToggleButton>().GetComponentInChildren<CanvasGroup>();
            // The mute-all button is hidden (alpha 0) until mute-all is active.
            Assert.Equal(0f, button.alpha);

            // Two steps after mute-all is turned on, the button shows and can be pressed, and the
            // host still transmits.
            SpacesVoiceSyncFusion.ForceMuteOthers(true);
            Engine.Step(2);
            Assert.True(SpacesVoiceSyncFusion.MuteAllActive);
            Assert.True(button.alpha == 1 && button.interactable);
            Assert.True(Find<Recorder>().TransmitEnabled); // the host keeps talking
            Assert.False(avatar.GetPlayerIsMuted());

            // Once not a host any more, the next mute change silences the microphone.
            LocalPlayer.Instance.SetLocalAppUser(JsonUtility.FromJson<Melritec.Spaces.Platform.SpacesPlatformClient.AppUser>(Host_.Replace("host", "participant")));
            // Two toggles leave the flag where it was, but the change makes the mic check the role
            // again, and a participant under mute-all stops transmitting.
            Find<MuteRecorder>().muteBool.ToggleValue();
            Find<MuteRecorder>().muteBool.ToggleValue();
            Assert.False(Find<Recorder>().TransmitEnabled);
            LocalPlayer.Instance.SetLocalAppUser(JsonUtility.FromJson<Melritec.Spaces.Platform.SpacesPlatformClient.AppUser>(Host_));
            // Back as host, clicking the button lifts mute-all and hides the button again.
            Host("click muteAll/button");
            Engine.Step(2);
            Assert.False(SpacesVoiceSyncFusion.MuteAllActive);
            Assert.Equal(0f, button.alpha);
        }
    
        [Fact]
        public void AudioZonesGetTheirOwnGroupsTheMegaphoneGroupIsJoinedAndGlobalChatSwitchesTheRecorder()
        {
            // Two audio zones with radii 8 and 5, the megaphone set to group 9, and global chat
            // set to group 1.
            Run(Room(@"
new zones AudioZoneSpawner
new prefabs/bubble NetworkObject Zone
set zones.AudioZoneSpawner.ChatBubblePrefab prefabs/bubble
new zoneA AudioZone
set zoneA.AudioZone.radius 8
new zoneB AudioZone
set zoneB.AudioZone.radius 5
new megaphone MegaphoneSubscriptionManager
set megaphone.MegaphoneSubscriptionManager.voiceConnection network
set megaphone.MegaphoneSubscriptionManager.megaphoneGroup 9
asset globalChat BoolVar
new global SwitchToGlobalZone
set global.SwitchToGlobalZone.recorder voice
set global.SwitchToGlobalZone.useGlobalChat globalChat
set global.SwitchToGlobalZone.globalInterestGroup 1
"));
            var zones = Object.FindObjectsOfType<Zone>().Where(z => z.gameObject.activeInHierarchy).OrderBy(z => z.PhotonVoiceInterestGroup).ToArray();
            // The zone spawner gives the two active zones groups 3 and 4, and each zone's size
            // equals its radius.
            Assert.Equal(new byte[] { 3, 4 }, zones.Select(z => z.PhotonVoiceInterestGroup));
            Assert.Equal(new[] { 8f, 5f }, zones.Select(z => z.size).OrderByDescending(x => x));
            Assert.Equal(new byte[] { 9 }, Find<Photon.Voice.Fusion.FusionVoiceClient>().Client.Groups);
            // A room that loads before voice has joined gets the megaphone group once voice joins.
            var client = Find<Photon.Voice.Fusion.FusionVoiceClient>().Client;
            client.State = Photon.Realtime.ClientState.Disconnected;
            // Calls the private OnRoomLoaded handler while voice is disconnected. The megaphone
            // group is then added one step after the client is joined again.
            Get<System.Action<string>>(RoomController.instance, "OnRoomLoaded")("next");
            client.State = Photon.Realtime.ClientState.Joined;
            Engine.Step(1);
            Assert.Equal(new byte[] { 9 }, client.Groups);

            var recorder = Find<Recorder>();
            var globalChat = Find<SwitchToGlobalZone>().useGlobalChat;
            recorder.InterestGroup = 4; // standing in zone B
            // Global chat moves the recorder to group 1. Turning it off restores the zone group 4
            // that was saved.
            globalChat.ChangeValue(true);
            Assert.Equal(1, recorder.InterestGroup);
            globalChat.ChangeValue(false);
            Assert.Equal(4, recorder.InterestGroup);
            // A player in global chat is heard everywhere alike.
            var avatar = Find<SpacesAvatarSyncFusion>();
            avatar.SetPlayerIsInGlobalChat(true);
            Engine.Step(2);
            // Unity's spatialBlend of 0 plays the voice as 2D, so it is heard at the same level
            // everywhere; 1 makes it 3D again.
            Assert.Equal(0f, avatar.playerVoiceAudioSource.spatialBlend);
            avatar.SetPlayerIsInGlobalChat(false);
            Engine.Step(2);
            Assert.Equal(1f, avatar.playerVoiceAudioSource.spatialBlend);

            // While recording is off, turning global chat on leaves the group unchanged.
            recorder.RecordingEnabled = false; // kept for the next room while the recorder is off
            globalChat.ChangeValue(true);
            Assert.Equal(4, recorder.InterestGroup);
        }
    
        [Fact]
        public void WithoutVoiceOrAControllerTheMicControlsReportItAndStayDimmed()
        {
            // With no controller and no voice, the static calls only log errors.
            PushToTalkController.StartTalking();
            Assert.Equal("Error: Push-to-talk not available. No instance of PushToTalkController found.", Logs.Last());
            SpacesVoiceSyncFusion.ForceMuteOthers(true);
            Assert.Equal("Error: Local player instance not set. Cannot mute others while not connected to voice chat.", Logs.Last());
            Run(Room("new micButtons MicButtonSwitch\n", multiUser: false));
            Assert.Equal(0.25f, Find<MicButtonSwitch>().GetComponentInChildren<CanvasGroup>().alpha); // single user: no voice
        }
    }
}
