using System;
using System.Linq;
using System.Reflection;
using Melritec.Spaces;
using Melritec.Spaces.Voice;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Servers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Spaces.Tests
{
    /// <summary>
    /// Base of the tests of 005's room features. The room is entered as the application does after its scene
    /// reload: RoomLoadingHelper asks for a built-in room on startup, RoomController loads it and connects the
    /// shared Fusion session; the player's avatar (userPrefab) spawns. Static state of the parts that outlives
    /// an engine reset is cleared.
    /// </summary>
    public abstract class RoomTest : EngineTest
    {
        protected RoomTest()
        {
            foreach (var t in new[] { typeof(LocalPlayer), typeof(Melritec.Spaces.SettingsManager), typeof(SpacesVoiceSyncFusion), typeof(PushToTalkController), typeof(RoomController), typeof(Melritec.Spaces.PlayerRig.SpacesRigManager), typeof(global::Spaces.Common.SpacesPlayer) })
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(null, null);
                    else if (f.FieldType == typeof(bool) && !f.IsLiteral) f.SetValue(null, false);
                    else if (f.GetValue(null) is System.Collections.IList list) list.Clear();
                    else if (f.GetValue(null) is System.Collections.Generic.HashSet<SpacesVoiceSyncFusion> set) set.Clear();
                }
            typeof(RoomController).GetProperty(nameof(RoomController.InStartroom)).SetValue(null, true);
            typeof(SpacesVoiceSyncFusion).GetProperty(nameof(SpacesVoiceSyncFusion.MuteAllActive)).SetValue(null, false);
            Melritec.Spaces.Clara.ClaraGuestGate.IsLocalUserGuest = null;
            Melritec.Spaces.Clara.ClaraGuestGate.IsLocalUserInStationaryZone = null;
        }

        /// <summary>
        /// Host lines of the main scene in a room: platform client, desktop rig on a floor, room controller, session,
        /// the player prefab (avatar sync, voice sync, avatar with its rig binding and animation, emote spawner).
        /// prefabs (under the inactive "prefabs") wake only as copies; extra lines come before the scene loads; the room is entered after "wait 4".
        /// </summary>
        protected static string Room(string extra = "", bool multiUser = true) => $@"
asset custom CustomizationSetting
set custom.ServerBaseURL {PlatformServer.Shared.BaseUrl}
set custom.defaultAuthToken guest-token
new customization CustomizationLoader
set customization.CustomizationLoader.customizationSetting custom
new platform SpacesPlatformClient
new floor BoxCollider
set floor.BoxCollider.size 50,0.2,50
set floor.Transform.localPosition 0,-0.1,0
new desk SpacesDesktopPlayerRig CharacterController Spaces2DPlayerController
new desk/head Camera
set desk/head.tag MainCamera
set desk/head.Transform.localPosition 0,1.7,0
set desk.SpacesDesktopPlayerRig._root desk
set desk.SpacesDesktopPlayerRig._head desk/head
set desk.SpacesDesktopPlayerRig._camera desk/head
new desk/head/hand SYLERIX_Mouse_Controller SphereCollider Rigidbody
set desk/head/hand.layer 2
set desk/head/hand.SphereCollider.isTrigger true
set desk/head/hand.Rigidbody.isKinematic true
set desk/head/hand.SYLERIX_Mouse_Controller.screenPointToRayCamera desk/head
set desk/head/hand.SYLERIX_Mouse_Controller.trackingOriginTransform desk
new rigs SpacesRigManager
set rigs.SpacesRigManager._desktopRig._rig desk
new popup InfoPopup
new helper RoomLoadingHelper
set helper.RoomLoadingHelper.loadRoomOnStartup true
set helper.RoomLoadingHelper.isMultiUser {(multiUser ? "true" : "false")}
set helper.RoomLoadingHelper.locationIdentifier Lab
set helper.RoomLoadingHelper.networkRoomName lab
set helper.RoomLoadingHelper.assetBundleLoadMode BuiltIn
new welcome WelcomeUI
new mainmenu MainMenuUI
new menu StartMenuUI
new help FirstTimeUserHelpUI
new spawner PlayerSpawner
new local LocalPlayer
new hands LocalPlayerHandsController
new view PlayerViewChanger
new workspace WorkspaceController
new gamemode GamemodeManager
new events GlobalEvents
asset mute BoolVar
new voice Recorder MuteRecorder
set voice.MuteRecorder.muteBool mute
new room RoomController
set room.RoomController.playerSpawner spawner
set room.RoomController.startMenu menu
set room.RoomController.firstTimeUserHelpUI help
new prefabs
set prefabs.active false
new prefabs/syncvars NetworkObject FusionSyncvarSyncer
set room.RoomController.SyncvarSyncerPrefab prefabs/syncvars
new prefabs/player NetworkObject SpacesPlayer SpacesAvatarSyncFusion SpacesVoiceSyncFusion
set prefabs/player.SpacesAvatarSyncFusion.MuteBoolVar mute
new prefabs/player/ikTarget DesktopAvatarIKTarget
new prefabs/player/ikHandTarget HandTargetPositioner
new prefabs/player/avatar RPM_AvatarManager RPM_AvatarToPlayerRig RPM_Avatar2DAnimationController LoadRPMAvatarIK
new prefabs/player/avatar/limits RotationLimitSpline
new prefabs/player/avatar/limits/arm RotationLimitSpline
new prefabs/player/avatar/limits/arm/foreArm RotationLimitHinge
new prefabs/player/avatar/limits/arm/foreArm/hand RotationLimitPolygonal
new prefabs/player/avatar/visuals
new prefabs/player/avatar/visuals/beam InteractionBeam LineRenderer
set prefabs/player/avatar.RPM_AvatarToPlayerRig.spacesAvatarSyncFusion prefabs/player
asset handOffsets JointOffsets
set prefabs/player/avatar.RPM_AvatarToPlayerRig.leftHandJointOffsets handOffsets
set prefabs/player/avatar.RPM_AvatarToPlayerRig.rightHandJointOffsets handOffsets
set prefabs/player/avatar.RPM_Avatar2DAnimationController.spacesAvatarSyncFusion prefabs/player
set prefabs/player/avatar.RPM_Avatar2DAnimationController.rightShoulder prefabs/player/avatar/limits
set prefabs/player/avatar.RPM_Avatar2DAnimationController.interactionVisuals prefabs/player/avatar/visuals
new prefabs/player/emotes EmoteSpawner
new network FusionConnectionManager NetworkRunner FusionVoiceClient
set network.FusionConnectionManager.userPrefab prefabs/player
set network.FusionVoiceClient.primaryRecorder voice
{extra}
set prefabs/player/ikTarget.name ""IK Target""
set prefabs/player/ikHandTarget.name ""IK Hand Target""
wait 4
";

        /// <summary>The settings panel (all its mixer groups on one mixer, master default 1, voice default 0.5).</summary>
        protected const string SettingsPanel = @"
asset mixer AudioMixer
asset group AudioMixerGroup
set group.audioMixer mixer
new settings Melritec.Spaces.SettingsManager
new settings/tab Image Button
set settings.SettingsManager.PreviousButtonImage settings/tab
set settings.SettingsManager.masterMixer group
set settings.SettingsManager.voiceMixer group
set settings.SettingsManager.spatialMixer group
set settings.SettingsManager.nonspatialMixer group
set settings.SettingsManager.ambientMixer group
set settings.SettingsManager.sfxMixer group
set settings.SettingsManager.musicMixer group
set settings.SettingsManager.uiMixer group
set settings.SettingsManager.masterVolumeDefault 1
set settings.SettingsManager.voiceVolumeDefault 0.5
";

        /// <summary>Runs Host lines; the output also goes to the file SPACES_TEST_OUTPUT names, if set.</summary>
        protected static string Run(string script)
        {
            string output = Host(script);
            if (Environment.GetEnvironmentVariable("SPACES_TEST_OUTPUT") is string path) System.IO.File.WriteAllText(path, output);
            return output;
        }

        protected static T Find<T>() where T : Object => Object.FindObjectOfType<T>();
    }
}
