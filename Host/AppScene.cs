/*
 * Builds the main scene from a text script each time that scene loads, and gives every other scene
 * loaded afterwards a floor collider. Start must run first: it registers Build as the builder for
 * Name and AddFloor on sceneLoaded, then requests the load and steps the engine once. Build puts
 * the trimmed ServerUrl into the script's {server} placeholders, runs the script through a
 * scene-building Interpreter, and logs anything the run writes as one error. The script declares
 * assets, makes objects with their components by slash-separated path, sets fields, references and
 * button handlers, and registers prefabs under resource names, all in the order written.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    /// <summary>
    /// The application's first scene, Main_XR_Fusion, as the scene file would hold it: written as Host's editor lines
    /// and built whenever the scene loads (at start, and on every room change, when RoomController reloads it by name).
    /// Engine-typed fields the lines leave empty are bound to the object's descendant of the field's name, made if missing.
    /// The customization asset points the platform client and the assistant at the stand-in servers (ServerUrl).
    /// </summary>
    public static class AppScene
    {
        /// <summary>
        /// The one string that ties the parts together: Start registers the builder and requests
        /// the load under it, and AddFloor compares each loaded scene's name against it to leave
        /// this scene without a floor. Being const, its value is copied at compile time into any
        /// code that uses it.
        /// </summary>
        public const string Name = "Main_XR_Fusion";

        /// <summary>Base URL of the stand-in servers (environment SPACES_SERVER, default http://127.0.0.1:5080).</summary>
        public static string ServerUrl = Environment.GetEnvironmentVariable("SPACES_SERVER") ?? "http://127.0.0.1:5080";

        /// <summary>Loads the scene as the player does at start (it is built in the next frame).</summary>
        public static void Start()
        {
            // Registered before LoadScene, so the builder is in place when the load of Name is
            // carried out. The entry is never removed here, so each later load of the same name,
            // such as a reload on a room change, runs Build again and remakes the scene from the
            // lines.
            SceneManager.SceneBuilders[Name] = Build;
            // Subscribed once and kept for the whole run, so it also sees every room loaded later.
            // Each += adds another call, so Start is to be called only once: a second call would
            // run AddFloor twice per load, and each room would get two floors.
            SceneManager.sceneLoaded += AddFloor;
            // Requests the main scene by name; its objects come from Build through the registered
            // builder. If sceneLoaded is raised for this load too, AddFloor returns at once
            // because the name matches.
            SceneManager.LoadScene(Name);
            // Steps the engine one frame, so the requested load, which is carried out on the next
            // frame, has run before Start returns.
            Engine.Step(1);
        }

        /// <summary>A room (an empty scene of its name, no bundles here) gets a floor to stand on.</summary>
        static void AddFloor(Scene scene, LoadSceneMode mode)
        {
            // Only the main scene is recognised, by name. Every other loaded scene is treated as a
            // room, so a scene of any other name gets a floor as well.
            if (scene.name == Name) return;
            // Creates a GameObject named Floor that carries only a BoxCollider, which AddComponent
            // returns. With no renderer it gives ground to stand on but draws nothing, and each
            // room load makes its own.
            var floor = new GameObject("Floor").AddComponent<BoxCollider>();
            // The size is in the object's local units at scale 1. It spans 100 on x and z, so the
            // floor reaches 50 units from the origin in each direction, and it is 1 thick on y.
            floor.size = new Vector3(100, 1, 100);
            // The box is centred half its height below the origin, so its top face lies at y = 0
            // (-0.5 + 1/2 = 0) and its bottom at y = -1. Anything standing at height zero rests on
            // its upper surface.
            floor.transform.position = new Vector3(0, -0.5f, 0);
            // Places the floor in the room's scene rather than in whichever scene it was created
            // in, so it belongs to the room it was made for.
            SceneManager.MoveGameObjectToScene(floor.gameObject, scene);
        }

        /// <summary>
        /// Runs once per load of Name through SceneBuilders. The interpreter does the work from the
        /// lines, so every build makes the scene's objects anew from the same text. The only value
        /// that can differ from one build to the next is ServerUrl.
        /// </summary>
        static void Build(Scene scene)
        {
            // Collects whatever the interpreter writes while it runs. A new writer for each build
            // keeps messages from an earlier load out of the check at the end.
            var output = new StringWriter();
            // BuildsScene is set in the object initializer, so it is already true before Run is
            // called. A new interpreter is made for every build.
            var editor = new Interpreter(output) { BuildsScene = true };
            // string.Replace swaps every {server} in the text for the base with all its trailing
            // slashes removed. For example, a base B/ or B// becomes B, giving B/platform/ and
            // B/clara with no doubled slash. ServerUrl is read here on each build, so a value
            // assigned to it before a reload takes effect on that reload.
            editor.Run(new StringReader(Lines.Replace("{server}", ServerUrl.TrimEnd('/'))));
            // An empty writer means the run wrote nothing. Otherwise all of its text is logged as
            // one error, prefixed with the scene name. Nothing here stops or undoes the build.
            if (output.ToString().Length > 0) Debug.LogError(Name + ": " + output);
        }

        /// <summary>
        /// A verbatim string, so each doubled quote stands for one quote character; paths with
        /// spaces, such as IK Target, and the JSON values reach the interpreter in quotes. Lines
        /// starting with # are notes. The commands are asset (a named asset of a type), new (an
        /// object at a slash path with the listed components, repeated on an existing path for
        /// prefabs/avatar and rigs/vr), set (a field, reference, active flag, layer or button
        /// handler) and call. Objects are made in the order given, which the note on the megaphone
        /// relies on.
        /// </summary>
        const string Lines = @"
# Customization: the platform and the assistant's gateway of the stand-in servers; the start room is built in.
asset customization CustomizationSetting
set customization.ServerBaseURL {server}/platform/
set customization.defaultAuthToken guest-token
set customization.claraGatewayUrl {server}/clara
set customization.claraGatewayApiKey local-key
set customization.startRoom Startroom
set customization.startRoomLoadMode BuiltIn
set customization.networkRoomPrefix spaces
set customization.showEventUserLogin true
set customization.hasMainCampus true
set customization.campusName Melritec Campus
set customization.campusAssetBundleIdentifier campus
asset builtinavatar00000000001 Sprite
asset builtinavatar00000000002 Sprite
asset avatars RPM_BuiltInAvatarList
set avatars.builtInAvatar {} {}
set avatars.builtInAvatar.0.thumbnail builtinavatar00000000001
set avatars.builtInAvatar.1.thumbnail builtinavatar00000000002
set customization.builtinAvatarList avatars
asset muted BoolVar
asset mixer AudioMixer
asset mixerGroup AudioMixerGroup
set mixerGroup.audioMixer mixer

# Prefabs (an inactive holder, as prefabs are not in the scene)
new prefabs
set prefabs.active false
new prefabs/roomButton RoomButton Spaces_UI_Button
set prefabs/roomButton.RoomButton.button prefabs/roomButton
new prefabs/roomButton/thumbnail Image AssetBundlePreview
set prefabs/roomButton/thumbnail.AssetBundlePreview.image prefabs/roomButton/thumbnail
new prefabs/workspaceEntry WorkspaceListEntry
new prefabs/workspaceEntry/workspaceThumbnail Image AssetBundlePreview
set prefabs/workspaceEntry/workspaceThumbnail.AssetBundlePreview.image prefabs/workspaceEntry/workspaceThumbnail
new prefabs/templateButton TemplateButton
new prefabs/templateButton/thumbnail Image AssetBundlePreview
set prefabs/templateButton/thumbnail.AssetBundlePreview.image prefabs/templateButton/thumbnail
new prefabs/user UserUIElement
new prefabs/user/button Button
new prefabs/avatar NetworkObject SpacesAvatarSyncFusion SpacesPlayer PersonalClaraGhostSync
set prefabs/avatar.SpacesAvatarSyncFusion.MuteBoolVar muted
# the player's head and hands (with their hand models), its name label and voice, and its avatar: loaded by the manager,
# bound to the rig, animated on desktop with the right arm's limit templates and the pointing visuals, IK in VR, far-grab
# beams; beside it the IK targets the desktop animation finds by name
new prefabs/avatar/head
new prefabs/avatar/leftHand
new prefabs/avatar/leftHand/model SkinnedMeshRenderer
new prefabs/avatar/rightHand
new prefabs/avatar/rightHand/model SkinnedMeshRenderer
new ""prefabs/avatar/IK Target"" DesktopAvatarIKTarget
new ""prefabs/avatar/IK Hand Target"" HandTargetPositioner
new prefabs/avatar/avatar RPM_AvatarManager RPM_AvatarToPlayerRig RPM_Avatar2DAnimationController LoadRPMAvatarIK RPM_AvatarVRFarGrabSync
new prefabs/avatar/avatar/prefabRoot
new prefabs/avatar/avatar/prefabRoot/infoCollider
new prefabs/avatar/avatar/prefabRoot/infoLabel TextMeshPro
new prefabs/avatar/avatar/prefabRoot/voiceVisualizer
new prefabs/avatar/avatar/prefabRoot/speaker AudioSource
new prefabs/avatar/avatar/trail
new prefabs/avatar/avatar/ikProjectionSphere SphereCollider
set prefabs/avatar/avatar/ikProjectionSphere.SphereCollider.isTrigger true
new prefabs/avatar/avatar/rightShoulder RotationLimitSpline
new prefabs/avatar/avatar/rightShoulder/arm RotationLimitSpline
new prefabs/avatar/avatar/rightShoulder/arm/foreArm RotationLimitHinge
new prefabs/avatar/avatar/rightShoulder/arm/foreArm/hand RotationLimitPolygonal
new prefabs/avatar/avatar/interactionVisuals
new prefabs/avatar/avatar/interactionVisuals/beam InteractionBeam
new prefabs/avatar/avatar/interactionVisuals/particles ParticleSystem
asset handJointOffsets JointOffsets
asset avatarAnimations RuntimeAnimatorController
asset flightHead Material
asset beamMaterial Material
set prefabs/avatar.SpacesAvatarSyncFusion.HeadAnchor prefabs/avatar/head
set prefabs/avatar.SpacesAvatarSyncFusion.LeftHandAnchor prefabs/avatar/leftHand
set prefabs/avatar.SpacesAvatarSyncFusion.RightHandAnchor prefabs/avatar/rightHand
set prefabs/avatar.SpacesAvatarSyncFusion.playerNameText prefabs/avatar/avatar/prefabRoot/infoLabel
set prefabs/avatar.SpacesAvatarSyncFusion.playerVoiceAudioSource prefabs/avatar/avatar/prefabRoot/speaker
set ""prefabs/avatar/IK Target"".DesktopAvatarIKTarget.targetToFollow ""prefabs/avatar/IK Target""
set ""prefabs/avatar/IK Hand Target"".HandTargetPositioner.target ""prefabs/avatar/IK Target""
set ""prefabs/avatar/IK Hand Target"".HandTargetPositioner.sphereCollider prefabs/avatar/avatar/ikProjectionSphere
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.spacesAvatarSyncFusion prefabs/avatar
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.head prefabs/avatar/head
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.leftNetworkHand prefabs/avatar/leftHand
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.rightNetworkHand prefabs/avatar/rightHand
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.prefabRoot prefabs/avatar/avatar/prefabRoot
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.avatarInfoCollider prefabs/avatar/avatar/prefabRoot/infoCollider
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.avatarInfoLabel prefabs/avatar/avatar/prefabRoot/infoLabel
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.voiceVisualizer prefabs/avatar/avatar/prefabRoot/voiceVisualizer
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.speaker prefabs/avatar/avatar/prefabRoot/speaker
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.leftHandJointOffsets handJointOffsets
set prefabs/avatar/avatar.RPM_AvatarToPlayerRig.rightHandJointOffsets handJointOffsets
set prefabs/avatar/avatar/interactionVisuals/beam.InteractionBeam.target ""prefabs/avatar/IK Target""
set prefabs/avatar/avatar/interactionVisuals/beam.InteractionBeam.handParticles prefabs/avatar/avatar/interactionVisuals/particles
set prefabs/avatar/avatar/interactionVisuals/beam.LineRenderer.sharedMaterial beamMaterial
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.spacesAvatarSyncFusion prefabs/avatar
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.animController_F avatarAnimations
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.animController_M avatarAnimations
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.animController_F_3P avatarAnimations
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.animController_M_3P avatarAnimations
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.rightShoulder prefabs/avatar/avatar/rightShoulder
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.ikProjectionSphere prefabs/avatar/avatar/ikProjectionSphere
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.interactionVisuals prefabs/avatar/avatar/interactionVisuals
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.flightCamHeadMaterial flightHead
set prefabs/avatar/avatar.RPM_Avatar2DAnimationController.trail prefabs/avatar/avatar/trail
set prefabs/avatar/avatar.LoadRPMAvatarIK.centerEyeAnchor prefabs/avatar/head
set prefabs/avatar/avatar.LoadRPMAvatarIK.leftHandAnchor prefabs/avatar/leftHand
set prefabs/avatar/avatar.LoadRPMAvatarIK.rightHandAnchor prefabs/avatar/rightHand
set prefabs/avatar/avatar.RPM_AvatarVRFarGrabSync.spacesAvatarSyncFusion prefabs/avatar
set prefabs/avatar/avatar.RPM_AvatarVRFarGrabSync.beamMaterial beamMaterial
# the player's voice sync (the host's mute-all) and emotes: the spawner with a set of emotes per language, shown by the
# emote prefab (rising over its lifetime, its image on a canvas, its sound)
new prefabs/avatar SpacesVoiceSyncFusion
asset emoteWave Sprite
asset emoteClap Sprite
asset emotesEnglish EmotesContainer
set emotesEnglish.languageCode en
set emotesEnglish.emotes {""name"":""Wave""} {""name"":""Clap""}
set emotesEnglish.emotes.0.image emoteWave
set emotesEnglish.emotes.1.image emoteClap
asset emotesGerman EmotesContainer
set emotesGerman.languageCode de
set emotesGerman.emotes {""name"":""Wave""} {""name"":""Clap""}
set emotesGerman.emotes.0.image emoteWave
set emotesGerman.emotes.1.image emoteClap
new prefabs/emote EmoteBehaviour AudioSource
new prefabs/emote/canvas Canvas
new prefabs/emote/canvas/image Image
set prefabs/emote.EmoteBehaviour.image prefabs/emote/canvas/image
set prefabs/emote.EmoteBehaviour.aSource prefabs/emote
set prefabs/emote.EmoteBehaviour.yPosOverLifetime {""m_Keys"":[{""m_Time"":0,""m_Value"":0},{""m_Time"":1,""m_Value"":0.5}]}
set prefabs/emote.EmoteBehaviour.scaleOverLifetime {""m_Keys"":[{""m_Time"":0,""m_Value"":1},{""m_Time"":1,""m_Value"":1}]}
new prefabs/avatar/emotes EmoteSpawner
set prefabs/avatar/emotes.EmoteSpawner.languageContainers emotesEnglish emotesGerman
set prefabs/avatar/emotes.EmoteSpawner.emotePrefab prefabs/emote
new prefabs/syncvarSyncer NetworkObject FusionSyncvarSyncer
new prefabs/workspaceSyncer NetworkObject WorkspaceSyncer
set prefabs.active false


# Dialogs, help and the in-world player menu
new modal ModalInputDialog
# its field holds the hotkeys while typed in
new modal/inputField TMP_InputField SpacesInputFieldSettings
# on a canvas, which a focused whiteboard turns to the focus camera
new confirm ConfirmDialog Canvas
new help FirstTimeUserHelpUI
set help.active false
new onScreenHelp OnScreenHelp
new playerMenu PlayerMenu ClaraMenuBridge
new playerMenu/menuPanel
set playerMenu/menuPanel.active false
new playerMenu/menuPanel/mainMenuButton Button
# the text chat on the player menu's chat panel (Return opens it): the message log, the field typed in (host commands
# start with /), the label of the private conversation's user
new chat ChatController
new playerMenu/chatPanel
set playerMenu/chatPanel.active false
new playerMenu/chatPanel/messageLog TextMeshProUGUI
new playerMenu/chatPanel/inputField TMP_InputField SpacesInputFieldSettings
new playerMenu/chatPanel/targetLabel TextMeshProUGUI
set chat.ChatController.chatPanel playerMenu/chatPanel
set chat.ChatController.inputField playerMenu/chatPanel/inputField
set chat.ChatController.messageLog playerMenu/chatPanel/messageLog
set chat.ChatController.targetLabel playerMenu/chatPanel/targetLabel
set playerMenu.PlayerMenu.chatPanel playerMenu/chatPanel
# the emote picker in the player menu: a button per emote of the language's set
new prefabs/emoteButton Button Image
new prefabs/emoteButton/icon Image
new prefabs/emoteButton/label TextMeshProUGUI
new playerMenu/menuPanel/emotes EmoteListController
new playerMenu/menuPanel/emotes/content
set playerMenu/menuPanel/emotes.EmoteListController.languageContainers emotesEnglish emotesGerman
set playerMenu/menuPanel/emotes.EmoteListController.emoteButtonPrefab prefabs/emoteButton
set playerMenu/menuPanel/emotes.EmoteListController.emoteContentHolder playerMenu/menuPanel/emotes/content

# Boot and state
new customizationLoader CustomizationLoader
set customizationLoader.CustomizationLoader.customizationSetting customization
new platform SpacesPlatformClient
new localPlayer LocalPlayer
new roomLoadingHelper RoomLoadingHelper AudioSource
new config SpacesConfig
new contentList ContentListManager
new accessCache UserAccessCache
new eventSystem EventSystem
new infoPopup InfoPopup
new services WorkspaceController LearningRecordStore TalritroTrackingProvider EventInfoLoader GlobalEvents

# Player rigs: desktop (active without a headset), mobile, VR with its two controllers
new rigs SpacesRigManager DesktopPlayerRigActivator MobilePlayerRigActivator LocalPlayerHandsController
new rigs/desktop SpacesDesktopPlayerRig SpacesDesktopPlayerController DesktopMovementModeController
new rigs/desktop/head
set rigs/desktop/head.Transform.localPosition 0,1.6,0
new rigs/desktop/head/camera Camera AudioListener PlayerViewChanger DesktopFlightController
set rigs/desktop/head/camera.tag MainCamera
new rigs/desktop/head/camera/fader SYLERIX_Oculus_ScreenFader
set rigs/desktop.SpacesDesktopPlayerRig._root rigs/desktop
set rigs/desktop.SpacesDesktopPlayerRig._head rigs/desktop/head
set rigs/desktop.SpacesDesktopPlayerRig._camera rigs/desktop/head/camera
set rigs.DesktopPlayerRigActivator._localHandsController rigs
set rigs.MobilePlayerRigActivator._localHandsController rigs
set rigs/desktop.SpacesDesktopPlayerController.cameraTransform rigs/desktop/head
set rigs/desktop/head/camera.DesktopFlightController.firstPerson rigs/desktop
set rigs/desktop.DesktopMovementModeController.walkController rigs/desktop
set rigs/desktop.DesktopMovementModeController.flightController rigs/desktop/head/camera
set rigs/desktop/head/camera.PlayerViewChanger.cameraTransform rigs/desktop/head/camera
# the rig's root is its point on the ground, so the walker's capsule stands on it
set rigs/desktop.CharacterController.center 0,1,0
# the desktop mouse hand (it grabs what the mouse points at), and the focus camera whiteboards and shared screens turn to
new rigs/desktop/head/camera/hand SYLERIX_Mouse_Controller SphereCollider Rigidbody
set rigs/desktop/head/camera/hand.layer 2
set rigs/desktop/head/camera/hand.SphereCollider.isTrigger true
set rigs/desktop/head/camera/hand.SphereCollider.radius 0.05
set rigs/desktop/head/camera/hand.Rigidbody.isKinematic true
asset throwSound AudioClip
set rigs/desktop/head/camera/hand.SYLERIX_Mouse_Controller.screenPointToRayCamera rigs/desktop/head/camera
set rigs/desktop/head/camera/hand.SYLERIX_Mouse_Controller.trackingOriginTransform rigs/desktop
set rigs/desktop/head/camera/hand.SYLERIX_Mouse_Controller.attachTransform rigs/desktop/head/camera/hand
set rigs/desktop/head/camera/hand.SYLERIX_Mouse_Controller.throwSource rigs/desktop/head/camera/hand
set rigs/desktop/head/camera/hand.SYLERIX_Mouse_Controller.throwSound throwSound
set rigs/desktop.SpacesDesktopPlayerRig._mouseController rigs/desktop/head/camera/hand
new rigs/focus DesktopFocusManager
new rigs/focus/camera Camera
set rigs/focus/camera.active false
set rigs/focus.DesktopFocusManager.focusCamera rigs/focus/camera
set rigs/focus.DesktopFocusManager.desktopCamera rigs/desktop/head/camera
# the mobile rig walks with the 2D player controller (its motion mode), driven by the on-screen controls
new rigs/mobile SpacesMobilePlayerRig CharacterController Spaces2DPlayerController MotionController
set rigs/mobile.active false
new rigs/mobile/camera Camera SpacesPlayerCamera
set rigs/mobile/camera.Transform.localPosition 0,1.6,0
new rigs/mobile/camera/fader SYLERIX_Oculus_ScreenFader
set rigs/mobile.SpacesMobilePlayerRig._root rigs/mobile
set rigs/mobile.SpacesMobilePlayerRig._head rigs/mobile/camera
set rigs/mobile.SpacesMobilePlayerRig._camera rigs/mobile/camera
set rigs/mobile.MotionController._defaultMode rigs/mobile
set rigs/mobile.CharacterController.center 0,1,0
asset walkIcon Sprite
asset runIcon Sprite
new rigs/mobile/controls MobileControlsUI SpacesPlayerMobileInputHandler MobileWalkInputHandler
new rigs/mobile/controls/walkModeButton Button
new rigs/mobile/controls/walkModeButton/icon Image
new rigs/mobile/controls/jumpButton Button
new rigs/mobile/controls/walkStick VirtualThumbstick
new rigs/mobile/controls/walkStick/frame Image
new rigs/mobile/controls/walkStick/stick Image
new rigs/mobile/controls/viewPad VirtualTouchpad
new rigs/mobile/controls/menuButton Button MenuUIButtonHandler
set rigs/mobile/controls.MobileControlsUI._walkModeButton rigs/mobile/controls/walkModeButton
set rigs/mobile/controls.MobileControlsUI._walkModeIcon rigs/mobile/controls/walkModeButton/icon
set rigs/mobile/controls.MobileControlsUI._walkSprite walkIcon
set rigs/mobile/controls.MobileControlsUI._runSprite runIcon
set rigs/mobile/controls.MobileControlsUI._jumpButton rigs/mobile/controls/jumpButton
set rigs/mobile/controls/walkStick.VirtualThumbstick._stick rigs/mobile/controls/walkStick/stick
set rigs/mobile/controls/walkStick.VirtualThumbstick._frame rigs/mobile/controls/walkStick/frame
set rigs/mobile/controls.SpacesPlayerMobileInputHandler._playerController rigs/mobile
set rigs/mobile/controls.SpacesPlayerMobileInputHandler._moveStick rigs/mobile/controls/walkStick
set rigs/mobile/controls.MobileWalkInputHandler._walkVirtualStick rigs/mobile/controls/walkStick
set rigs/mobile/controls.MobileWalkInputHandler._viewPad rigs/mobile/controls/viewPad
set rigs/mobile/controls.MobileWalkInputHandler._playerController rigs/mobile
set rigs/mobile/controls/menuButton.MenuUIButtonHandler._mainMenuButton rigs/mobile/controls/menuButton
new rigs/vr SpacesVRPlayerRig
set rigs/vr.active false
new rigs/vr/camera Camera
new rigs/vr/left SYLERIX_XR_Controller Teleporter ControllerOffset SYLERIX_FarInteractor LineRenderer
new rigs/vr/right SYLERIX_XR_Controller Teleporter ControllerOffset SYLERIX_FarInteractor LineRenderer
set rigs/vr.SpacesVRPlayerRig._root rigs/vr
set rigs/vr.SpacesVRPlayerRig._head rigs/vr/camera
set rigs/vr.SpacesVRPlayerRig._camera rigs/vr/camera
# the controllers' hand offsets (their anchors the avatar's VR hands follow) and far interactors with their beams
new rigs/vr/left/handAnchor
new rigs/vr/right/handAnchor
new rigs/vr/left/offset
new rigs/vr/right/offset
set rigs/vr/left.ControllerOffset.hand Left
set rigs/vr/right.ControllerOffset.hand Right
set rigs/vr/left.ControllerOffset.handAnchor rigs/vr/left/handAnchor
set rigs/vr/right.ControllerOffset.handAnchor rigs/vr/right/handAnchor
set rigs/vr/left.ControllerOffset.picoHandOffset rigs/vr/left/offset
set rigs/vr/right.ControllerOffset.picoHandOffset rigs/vr/right/offset
set rigs/vr/left.ControllerOffset.oculusHandOffset rigs/vr/left/offset
set rigs/vr/right.ControllerOffset.oculusHandOffset rigs/vr/right/offset
set rigs/vr/left.ControllerOffset.waveHandOffset rigs/vr/left/offset
set rigs/vr/right.ControllerOffset.waveHandOffset rigs/vr/right/offset
set rigs/vr/left.ControllerOffset.openXRHandOffset rigs/vr/left/offset
set rigs/vr/right.ControllerOffset.openXRHandOffset rigs/vr/right/offset
set rigs/vr/left.SYLERIX_FarInteractor.rayOrigin rigs/vr/left
set rigs/vr/right.SYLERIX_FarInteractor.rayOrigin rigs/vr/right
set rigs/vr/left.SYLERIX_FarInteractor.lineRenderer rigs/vr/left
set rigs/vr/right.SYLERIX_FarInteractor.lineRenderer rigs/vr/right
set rigs.SpacesRigManager._desktopRig._rig rigs/desktop
set rigs.SpacesRigManager._desktopRig._customActivator rigs.DesktopPlayerRigActivator
set rigs.SpacesRigManager._mobileRig._customActivator rigs.MobilePlayerRigActivator
set rigs.SpacesRigManager._mobileRig._rig rigs/mobile
set rigs.SpacesRigManager._vrRig._rig rigs/vr
# the VR rig's activator and fader, the XR switch, height keys; a LocalPlayerHead (Player layer) in each rig, found by name
new rigs/vr VRPlayerRigActivator
new rigs/vr/camera/fader SYLERIX_Oculus_ScreenFader
set rigs/vr.VRPlayerRigActivator._localHandsController rigs
set rigs.SpacesRigManager._vrRig._customActivator rigs/vr.VRPlayerRigActivator
new rigs XRDesktopSwitching
set rigs.XRDesktopSwitching.localPlayerDesktop rigs/desktop
set rigs.XRDesktopSwitching.localPlayerVR rigs/vr
set rigs.XRDesktopSwitching.cameraDesktop rigs/desktop/head/camera
set rigs.XRDesktopSwitching.localHandsController rigs
new rigs/desktop HeightController
new rigs/desktop/head/LocalPlayerHead SphereCollider Rigidbody
set rigs/desktop/head/LocalPlayerHead.layer 12
set rigs/desktop/head/LocalPlayerHead.Rigidbody.isKinematic true
new rigs/mobile/camera/LocalPlayerHead SphereCollider Rigidbody
set rigs/mobile/camera/LocalPlayerHead.layer 12
set rigs/mobile/camera/LocalPlayerHead.Rigidbody.isKinematic true
new rigs/vr/camera/LocalPlayerHead SphereCollider Rigidbody
set rigs/vr/camera/LocalPlayerHead.layer 12
set rigs/vr/camera/LocalPlayerHead.Rigidbody.isKinematic true
new spawner PlayerSpawner
new media MediaController
new hotkeys HotkeyManager
set hotkeys.HotkeyManager.muteBool muted
set hotkeys.HotkeyManager.desktopPlayerController rigs/desktop
set hotkeys.HotkeyManager.xr_rig rigs/vr
set hotkeys.HotkeyManager.leftTeleporter rigs/vr/left
set hotkeys.HotkeyManager.rightTeleporter rigs/vr/right
set hotkeys.HotkeyManager.firstTimeUserHelpUI help

# Networking: the session and its voice; the local user's avatar is spawned from the prefab
new network FusionConnectionManager NetworkRunner FusionVoiceClient
set network.FusionConnectionManager.userPrefab prefabs/avatar
new network/recorder Recorder MuteRecorder
set network/recorder.MuteRecorder.muteBool muted
set network.FusionVoiceClient.primaryRecorder network/recorder
# push-to-talk on the mute switch the recorder follows
new network/pushToTalk PushToTalkController
set network/pushToTalk.PushToTalkController._muteVar muted
# global chat: while its switch is on, the recorder speaks into the megaphone's group
asset globalChat BoolVar
new network SwitchToGlobalZone
set network.SwitchToGlobalZone.recorder network/recorder
set network.SwitchToGlobalZone.useGlobalChat globalChat
set network.SwitchToGlobalZone.globalInterestGroup 2
# the voice controls on screen: the mic toggle or, with push-to-talk, the talk button (dimmed until voice joined), the
# host's button that lifts mute-all, the session's connection state
new voiceControls
new voiceControls/mic MicButtonSwitch CanvasGroup
new voiceControls/mic/muteButton MicrophoneDisplay Toggle
set voiceControls/mic/muteButton.MicrophoneDisplay.muteBool muted
new voiceControls/mic/pushToTalkButton PushToTalkButton Image
set voiceControls/mic/pushToTalkButton.PushToTalkButton._buttonImage voiceControls/mic/pushToTalkButton
set voiceControls/mic/pushToTalkButton.PushToTalkButton._defaultColor #FFFFFF
set voiceControls/mic/pushToTalkButton.PushToTalkButton._activeColor #26D169
set voiceControls/mic.MicButtonSwitch._muteButton voiceControls/mic/muteButton
set voiceControls/mic.MicButtonSwitch._pushToTalkButton voiceControls/mic/pushToTalkButton
set voiceControls/mic.MicButtonSwitch._canvasGroup voiceControls/mic
new voiceControls/muteAll MuteAllToggleButton CanvasGroup
new voiceControls/muteAll/button Spaces_UI_Button
set voiceControls/muteAll.MuteAllToggleButton._canvasGroup voiceControls/muteAll
set voiceControls/muteAll.MuteAllToggleButton._button voiceControls/muteAll/button
new voiceControls/connection ConnectionStateDisplay
new voiceControls/connection/connectedImage Image
new voiceControls/connection/disconnectedImage Image
set voiceControls/connection.ConnectionStateDisplay.connectedImage voiceControls/connection/connectedImage
set voiceControls/connection.ConnectionStateDisplay.disconnectedImage voiceControls/connection/disconnectedImage

# Login: e-mail registration, event login, guest; then the name and ID of a new user
new welcome WelcomeUI
set welcome.active false
set welcome.WelcomeUI.emailPlaceholder {""m_TableEntryReference"":""E-mail address""}
set welcome.WelcomeUI.codePlaceholder {""m_TableEntryReference"":""Code""}
set welcome.WelcomeUI.registrationCodePlaceholder {""m_TableEntryReference"":""Code from the e-mail""}
set welcome.WelcomeUI.confirmationCodeSent {""m_TableEntryReference"":""A code was sent to {0}.""}
set welcome.WelcomeUI.invalidEmail {""m_TableEntryReference"":""Please enter a valid e-mail address.""}
set welcome.WelcomeUI.displayNamePlaceholder {""m_TableEntryReference"":""Name""}
set welcome.WelcomeUI.userIdPlaceholder {""m_TableEntryReference"":""ID""}
set welcome.WelcomeUI.selectNameAndId {""m_TableEntryReference"":""Please choose a name and an ID.""}
new welcome/container_loginScreen
new welcome/container_loginScreen/container_appUserlogin
new welcome/container_loginScreen/container_appUserlogin/emailButton Button
set welcome/container_loginScreen/container_appUserlogin/emailButton.Button.onClick welcome.WelcomeUI.StartRegister
new welcome/container_loginScreen/container_appUserlogin/codeButton Button
set welcome/container_loginScreen/container_appUserlogin/codeButton.Button.onClick welcome.WelcomeUI.StartRegistrationCode
new welcome/container_loginScreen/container_appUserlogin/container_button_login_as_event_user
new welcome/container_loginScreen/container_appUserlogin/container_button_login_as_event_user/eventLoginButton Button
set welcome/container_loginScreen/container_appUserlogin/container_button_login_as_event_user/eventLoginButton.Button.onClick welcome.WelcomeUI.SwitchToEventUserLogin
new welcome/container_loginScreen/container_guestLogin
new welcome/container_loginScreen/container_guestLogin/guestButton Button
set welcome/container_loginScreen/container_guestLogin/guestButton.Button.onClick welcome.WelcomeUI.Login
new welcome/container_loginScreen/container_eventUserLogin
new welcome/container_loginScreen/container_eventUserLogin/eventCodeButton Button
set welcome/container_loginScreen/container_eventUserLogin/eventCodeButton.Button.onClick welcome.WelcomeUI.StartEditEventCode
new welcome/container_loginScreen/container_eventUserLogin/usernameButton Button
set welcome/container_loginScreen/container_eventUserLogin/usernameButton.Button.onClick welcome.WelcomeUI.StartEditUsername
new welcome/container_loginScreen/container_eventUserLogin/loginCodeButton Button
set welcome/container_loginScreen/container_eventUserLogin/loginCodeButton.Button.onClick welcome.WelcomeUI.StartEditLoginCode
new welcome/container_loginScreen/container_eventUserLogin/container_button_login_with_email
new welcome/container_loginScreen/container_eventUserLogin/container_button_login_with_email/emailLoginButton Button
set welcome/container_loginScreen/container_eventUserLogin/container_button_login_with_email/emailLoginButton.Button.onClick welcome.WelcomeUI.SwitchToAppUserLogin
new welcome/container_additionalUserInfos
new welcome/container_additionalUserInfos/userNameButton Button
new welcome/container_additionalUserInfos/uniqueUsernameButton Button
new welcome/container_additionalUserInfos/finishButton Button
set welcome/container_additionalUserInfos/finishButton.Button.onClick welcome.WelcomeUI.FinalizeRegistration
new welcome/container_additionalUserInfos/logoutButton Button
set welcome/container_additionalUserInfos/logoutButton.Button.onClick welcome.WelcomeUI.Logout

# Main menu: its pages, the rooms list, the workspaces browser and editor, the popups
new menu MainMenuUI
set menu.MainMenuUI.enterInviteCodeText {""m_TableEntryReference"":""Invite code""}
set menu.MainMenuUI.invalidCodeText {""m_TableEntryReference"":""This code is not valid.""}
set menu.MainMenuUI.logoutDialogTitle {""m_TableEntryReference"":""Log out""}
set menu.MainMenuUI.logoutDialogAllDevices {""m_TableEntryReference"":""On all devices""}
set menu.MainMenuUI.logoutDialogConfirmButton {""m_TableEntryReference"":""Log out""}
set menu.MainMenuUI.logoutDialogCancelButton {""m_TableEntryReference"":""Cancel""}
new menu/button_Workspaces Button Image
new menu/button_Workspaces/icon Image
new menu/button_Workspaces/label Text
new menu/button_Content Button Image
new menu/button_Content/icon Image
new menu/button_Content/label Text
new menu/button_MediaCenter Button Image
new menu/button_MediaCenter/icon Image
new menu/button_MediaCenter/label Text
new menu/button_Logout Button
new menu/button_Leave Button
set menu/button_Logout.Button.onClick menu.MainMenuUI.OnButtonLogout
set menu/button_Leave.Button.onClick menu.MainMenuUI.OnButtonLeave
# the touch-mode button switches to the mobile rig
new menu/touchModeButton Button
set menu.MainMenuUI.touchModeButton menu/touchModeButton
new menu/content_Campus
new menu/content_Campus/enterCampusButton Button
set menu/content_Campus/enterCampusButton.Button.onClick menu.MainMenuUI.EnterCampus
# the avatar page: a page of the built-in avatars' thumbnails to pick from, the preview, name, e-mail, organisation, height
new menu/button_Avatar Button
new menu/content_Avatar ProfileWindowController
set menu.MainMenuUI.button_Avatar menu/button_Avatar
set menu.MainMenuUI.content_Avatar menu/content_Avatar
new prefabs/avatarPage
new prefabs/avatarThumbnail AvatarThumbnailBehaviour Image Button
new prefabs/avatarThumbnail/loading
new prefabs/avatarThumbnail/selectionBorder
set prefabs/avatarThumbnail.AvatarThumbnailBehaviour.thumbnail prefabs/avatarThumbnail
set prefabs/avatarThumbnail.AvatarThumbnailBehaviour.loadingGO prefabs/avatarThumbnail/loading
set prefabs/avatarThumbnail.AvatarThumbnailBehaviour.selectionBorder prefabs/avatarThumbnail/selectionBorder
new menu/content_Avatar/builtIns BuiltInAvatarSelection
new menu/content_Avatar/builtIns/pageContainer
new menu/content_Avatar/builtIns/prevPageButton Button
new menu/content_Avatar/builtIns/nextPageButton Button
new menu/content_Avatar/builtIns/pageCounter TextMeshProUGUI
set menu/content_Avatar/builtIns.BuiltInAvatarSelection.pageContainer menu/content_Avatar/builtIns/pageContainer
set menu/content_Avatar/builtIns.BuiltInAvatarSelection.pageTemplate prefabs/avatarPage
set menu/content_Avatar/builtIns.BuiltInAvatarSelection.thumbnailPrefab prefabs/avatarThumbnail
set menu/content_Avatar/builtIns.BuiltInAvatarSelection.prevPageButton menu/content_Avatar/builtIns/prevPageButton
set menu/content_Avatar/builtIns.BuiltInAvatarSelection.nextPageButton menu/content_Avatar/builtIns/nextPageButton
set menu/content_Avatar/builtIns.BuiltInAvatarSelection.pageCounter menu/content_Avatar/builtIns/pageCounter
new menu/content_Avatar/builtInTabButton Button
new menu/content_Avatar/preview
new menu/content_Avatar/loadingCircle
new menu/content_Avatar/userName TextMeshProUGUI
new menu/content_Avatar/userEmail TextMeshProUGUI
new menu/content_Avatar/organization TextMeshProUGUI
new menu/content_Avatar/switchOrgButton Button
new menu/content_Avatar/height TMP_InputField
new menu/content_Avatar/heightCalibrationButton Button
asset previewAnimation RuntimeAnimatorController
set menu/content_Avatar.ProfileWindowController.builtInAvatarWindow menu/content_Avatar/builtIns
set menu/content_Avatar.ProfileWindowController.builtInAvatarTabButton menu/content_Avatar/builtInTabButton
set menu/content_Avatar.ProfileWindowController.previewAvatarHolder menu/content_Avatar/preview
set menu/content_Avatar.ProfileWindowController.previewLoadingCircle menu/content_Avatar/loadingCircle
set menu/content_Avatar.ProfileWindowController.preview_F_AnimControl previewAnimation
set menu/content_Avatar.ProfileWindowController.preview_M_AnimControl previewAnimation
set menu/content_Avatar.ProfileWindowController.userNameText menu/content_Avatar/userName
set menu/content_Avatar.ProfileWindowController.userEmailText menu/content_Avatar/userEmail
set menu/content_Avatar.ProfileWindowController.organizationText menu/content_Avatar/organization
set menu/content_Avatar.ProfileWindowController.switchOrgButton menu/content_Avatar/switchOrgButton
set menu/content_Avatar.ProfileWindowController.userHeightInput menu/content_Avatar/height
set menu/content_Avatar.ProfileWindowController.heightCallibrationButton menu/content_Avatar/heightCalibrationButton
set menu/content_Avatar.ProfileWindowController.confirmDialog confirm
set menu/content_Avatar.ProfileWindowController.cancelBtn {""m_TableEntryReference"":""Cancel""}
set menu/content_Avatar.ProfileWindowController.saveBtn {""m_TableEntryReference"":""Save""}
set menu/content_Avatar.ProfileWindowController.dialogTitle {""m_TableEntryReference"":""Organisation""}
new menu/content_LearningSpaces
new menu/content_LearningSpaces/rooms RoomListManager
set menu/content_LearningSpaces/rooms.RoomListManager.RoomButtonPrefab prefabs/roomButton
new menu/content_Workspaces WorkspaceUIController
new menu/content_Workspaces/workspacePage
new menu/content_Workspaces/workspacePage/workspacesHolder
new menu/content_Workspaces/templatePage
new menu/content_Workspaces/templatePage/templatesHolder
new menu/content_Workspaces/editWindow EditWorkspaceWindowController
set menu/content_Workspaces/editWindow.EditWorkspaceWindowController.workspaceUIController menu/content_Workspaces
set menu/content_Workspaces/editWindow.EditWorkspaceWindowController.confirmDialog confirm
set menu/content_Workspaces/editWindow.EditWorkspaceWindowController.userSuggestionUIPrefab prefabs/user
set menu/content_Workspaces/editWindow.EditWorkspaceWindowController.userListPrefab prefabs/user
new menu/content_Workspaces/createWorkspaceButton Button
new menu/content_Workspaces/publicButton Button
new menu/content_Workspaces/sharedButton Button
new menu/content_Workspaces/privateButton Button
set menu/content_Workspaces.WorkspaceUIController.publicFilter.filterButton menu/content_Workspaces/publicButton
set menu/content_Workspaces.WorkspaceUIController.publicFilter.buttonUnderscore menu/content_Workspaces/publicButton
set menu/content_Workspaces.WorkspaceUIController.sharedFilter.filterButton menu/content_Workspaces/sharedButton
set menu/content_Workspaces.WorkspaceUIController.sharedFilter.buttonUnderscore menu/content_Workspaces/sharedButton
set menu/content_Workspaces.WorkspaceUIController.privateFilter.filterButton menu/content_Workspaces/privateButton
set menu/content_Workspaces.WorkspaceUIController.privateFilter.buttonUnderscore menu/content_Workspaces/privateButton
set menu/content_Workspaces/publicButton.Button.onClick menu/content_Workspaces.WorkspaceUIController.ShowPublicWorkspaces
set menu/content_Workspaces/sharedButton.Button.onClick menu/content_Workspaces.WorkspaceUIController.ShowSharedWorkspaces
set menu/content_Workspaces/privateButton.Button.onClick menu/content_Workspaces.WorkspaceUIController.ShowPrivateWorkspaces
set menu/content_Workspaces/createWorkspaceButton.Button.onClick menu/content_Workspaces.WorkspaceUIController.OpenTemplatePage
set menu/content_Workspaces.WorkspaceUIController.workspaceListEntryPrefab prefabs/workspaceEntry
set menu/content_Workspaces.WorkspaceUIController.templateButtonPrefab prefabs/templateButton
set menu/content_Workspaces.WorkspaceUIController.templateButtonPrefabCustomWorkspace prefabs/templateButton
new menu/content_Settings Melritec.Spaces.SettingsManager
new menu/content_Settings/generalTabButton Image Button
set menu/content_Settings.SettingsManager.PreviousButtonImage menu/content_Settings/generalTabButton
set menu/content_Settings.SettingsManager.masterMixer mixerGroup
set menu/content_Settings.SettingsManager.voiceMixer mixerGroup
set menu/content_Settings.SettingsManager.spatialMixer mixerGroup
set menu/content_Settings.SettingsManager.nonspatialMixer mixerGroup
set menu/content_Settings.SettingsManager.ambientMixer mixerGroup
set menu/content_Settings.SettingsManager.sfxMixer mixerGroup
set menu/content_Settings.SettingsManager.musicMixer mixerGroup
set menu/content_Settings.SettingsManager.uiMixer mixerGroup
# linear default volumes (1 is 0 dB), the language
set menu/content_Settings.SettingsManager.masterVolumeDefault 1
set menu/content_Settings.SettingsManager.voiceVolumeDefault 1
set menu/content_Settings.SettingsManager.spatialVolumeDefault 1
set menu/content_Settings.SettingsManager.nonspatialVolumeDefault 1
set menu/content_Settings.SettingsManager.ambientVolumeDefault 1
set menu/content_Settings.SettingsManager.sfxVolumeDefault 1
set menu/content_Settings.SettingsManager.musicVolumeDefault 1
set menu/content_Settings.SettingsManager.uiVolumeDefault 1
new menu/content_Settings/language LanguageDropdown
set menu/content_Settings/language.LanguageDropdown.supportedLanguages {""localeCode"":""en"",""displayName"":""English""} {""localeCode"":""de"",""displayName"":""Deutsch""}
new menu/roomEnteringPopup RoomEnteringPopup
new menu/mediumEditingPopup MediumEditingPopup
set playerMenu/menuPanel/mainMenuButton.Button.onClick menu.MainMenuUI.OpenMenu

# Runtime editor of the edit mode
new editMode EditModeController
set editMode.EditModeController.playerMenu playerMenu
set editMode.EditModeController.playerCamera rigs/desktop/head/camera
set editMode.EditModeController._FPController rigs/desktop
new editMode/editor RuntimeEditor
new editMode/editorCamera Camera RTECamera
new gamemode GamemodeManager

# Room controller and the hand-off from the start room to login and menu
new startMenu StartMenuUI
set startMenu.StartMenuUI.welcomeUI welcome
set startMenu.StartMenuUI.mainMenu menu
new roomController RoomController RoomControllerSDKLink
set roomController.RoomController.startMenu startMenu
set roomController.RoomController.firstTimeUserHelpUI help
set roomController.RoomController.playerSpawner spawner
set roomController.RoomController.SyncvarSyncerPrefab prefabs/syncvarSyncer
set roomController.RoomController.WorkspaceSyncerPrefab prefabs/workspaceSyncer
# the megaphone's group on the voice client, joined on every room load: made after the room controller, which it
# finds when enabled
new network/megaphone MegaphoneSubscriptionManager
set network/megaphone.MegaphoneSubscriptionManager.voiceConnection network
set network/megaphone.MegaphoneSubscriptionManager.megaphoneGroup 2

# Room services, media centre and journal (what the code finds through FindObjectOfType, singletons, the room
# controller's events and inspector fields).
# Room services: each acts on the placeholders of every room loaded, spawning its prefab
new roomServices QuizSpawner PortalSpawner LinkButtonSpawner ScreenSharingAutoSpawner MediaWallSpawner MediaWallCuller WhiteboardSpawner DrawingPenSpawner DrawController AudioZoneSpawner SpacesNPCManager
new roomServices/syncers SpacesNetworkComponentSyncSpawner SpacesNetworkEventSyncSpawner SpacesNetworkVariableSyncSpawner SpacesNetworkActiveStateSyncSpawner SpacesNetworkSpawnableSyncSpawner PlayMakerFSMSyncSpawner
new prefabs/quiz NetworkObject QuizHandler
new prefabs/quiz/zone QuizZone BoxCollider
set prefabs/quiz.QuizHandler.QuizZone prefabs/quiz/zone
new prefabs/quizPopup QuizPopup
set roomServices.QuizSpawner.quizPrefab prefabs/quiz
set roomServices.QuizSpawner.quizPopupPrefab prefabs/quizPopup
new prefabs/uiLink UILinkButton Button
set prefabs/uiLink.Button.onClick prefabs/uiLink.UILinkButton.OpenConfirmDialog
new prefabs/vrLink VRLinkButton
new prefabs/vrLink/background SpriteRenderer
set roomServices.LinkButtonSpawner.UIButtonPrefab prefabs/uiLink
set roomServices.LinkButtonSpawner.VRButtonPrefab prefabs/vrLink
new prefabs/screenCapture uWindowCaptureRecorder
new prefabs/sharedScreen NetworkObject ScreenSharingAutoSpawnSetupController ScreenSharingController
new prefabs/sharedScreen/emitter SpacesEmitterMenu
new prefabs/sharedScreen/startButton VRButton SpriteRenderer BoxCollider
new prefabs/sharedScreen/startButton/touch SpriteRenderer
set prefabs/sharedScreen/startButton.VRButton.touchSpriteRenderer prefabs/sharedScreen/startButton/touch
new prefabs/sharedScreen/startButton/text TextMeshPro
set prefabs/sharedScreen.ScreenSharingController.EmitterMenu prefabs/sharedScreen/emitter
set prefabs/sharedScreen.ScreenSharingController.RecorderPrefab prefabs/screenCapture
# the start button its setup wires to sharing, the camera it sizes, the receiver with its note, the desktop start and
# delete buttons (deleting asks first), its focus
new prefabs/sharedScreen/camera Camera
new prefabs/sharedScreen/receiver
new prefabs/sharedScreen/infoText
new prefabs/sharedScreen/desktopStartButton Button
new prefabs/sharedScreen/deleteButton Button
new prefabs/sharedScreen/focus ScreenSharingFocusManager Interactable
set prefabs/sharedScreen.ScreenSharingAutoSpawnSetupController.startButton prefabs/sharedScreen/startButton
set prefabs/sharedScreen.ScreenSharingController.Receiver prefabs/sharedScreen/receiver
set prefabs/sharedScreen.ScreenSharingController.infoText prefabs/sharedScreen/infoText
set prefabs/sharedScreen.ScreenSharingController.startButton prefabs/sharedScreen/desktopStartButton
set prefabs/sharedScreen.ScreenSharingController.confirmDialog confirm
set prefabs/sharedScreen/desktopStartButton.Button.onClick prefabs/sharedScreen.ScreenSharingController.InitScreenShare
set prefabs/sharedScreen/deleteButton.Button.onClick prefabs/sharedScreen.ScreenSharingController.OnDeleteButton
set prefabs/sharedScreen/focus.ScreenSharingFocusManager.interactable prefabs/sharedScreen/focus
set roomServices.ScreenSharingAutoSpawner.screenSharingAutoSpawnPrefab prefabs/sharedScreen
new prefabs/wallPage ImageController
new prefabs/wallVideo VideoController
new prefabs/wallVideo/loadingCircle Image TurnImage
new prefabs/wallDot Image
new prefabs/roomWall NetworkObject MediaWallController
set prefabs/roomWall.MediaWallController.imagePagePrefab prefabs/wallPage
set prefabs/roomWall.MediaWallController.videoPagePrefab prefabs/wallVideo
set prefabs/roomWall.MediaWallController.listPointPrefab prefabs/wallDot
set roomServices.MediaWallSpawner.mediaWallPrefab prefabs/roomWall
new prefabs/whiteboard NetworkObject WhiteboardController Board BoxCollider
set prefabs/whiteboard.WhiteboardController.board prefabs/whiteboard
set prefabs/whiteboard.WhiteboardController.confirmDialog confirm
set roomServices.WhiteboardSpawner.WhiteboardPrefab prefabs/whiteboard
set roomServices.WhiteboardSpawner.WhiteboardLargePrefab prefabs/whiteboard
new prefabs/stroke2D NetworkObject WorkspaceObject Draw Grabbable
set prefabs/stroke2D.WorkspaceObject._workspaceObjectType DrawLine2D
new prefabs/stroke2D/tip SetupDraw SphereCollider Rigidbody
set prefabs/stroke2D/tip.SphereCollider.radius 0.05
set prefabs/stroke2D/tip.Rigidbody.isKinematic true
new prefabs/stroke3D NetworkObject WorkspaceObject Draw Grabbable
set prefabs/stroke3D.WorkspaceObject._workspaceObjectType DrawLine3D
new prefabs/pen NetworkObject Drawer Grabbable Rigidbody
set prefabs/pen.Drawer.drawPrefab prefabs/stroke2D
new prefabs/pen3D NetworkObject Drawer Grabbable Rigidbody
set prefabs/pen3D.Drawer.drawPrefab prefabs/stroke3D
set roomServices.DrawingPenSpawner._2DPenPrefab prefabs/pen
set roomServices.DrawingPenSpawner._3DPenPrefab prefabs/pen3D
set roomServices.DrawingPenSpawner._2DPenColorChangeablePrefab prefabs/pen
set roomServices.DrawingPenSpawner._3DPenColorChangeablePrefab prefabs/pen3D
# the whiteboard's parts: its pen, which also draws with the mouse on the focused board (ScreenDrawing, seen from 1 m
# before it); the focus the desktop mouse enters by hovering the board (its Interactable) and letting go, with the
# board's buttons; the camera of the board's picture; deleting the board despawns the board itself
new prefabs/whiteboard Interactable
set prefabs/whiteboard.layer 8
set prefabs/whiteboard.BoxCollider.size 2,1,0.02
set prefabs/whiteboard.BoxCollider.isTrigger true
set prefabs/whiteboard.WhiteboardController.rootObject prefabs/whiteboard
set prefabs/whiteboard.WhiteboardController.deleteConfirmationMessage {""m_TableEntryReference"":""Delete this whiteboard?""}
set prefabs/whiteboard.WhiteboardController.noButtonText {""m_TableEntryReference"":""No""}
set prefabs/whiteboard.WhiteboardController.yesButtonText {""m_TableEntryReference"":""Yes""}
new prefabs/whiteboard/recordCamera Camera
set prefabs/whiteboard.WhiteboardController.recordCamera prefabs/whiteboard/recordCamera
set prefabs/whiteboard.Board.recordCamera prefabs/whiteboard/recordCamera
asset boardPenPaint Material
set prefabs/whiteboard.WhiteboardController.colorMaterial boardPenPaint
new prefabs/whiteboard/pen NetworkObject Drawer Grabbable Rigidbody
set prefabs/whiteboard/pen.Drawer.drawPrefab prefabs/stroke2D
set prefabs/whiteboard/pen.Drawer.tip prefabs/whiteboard/pen
set prefabs/whiteboard.WhiteboardController.drawerList prefabs/whiteboard/pen
new prefabs/whiteboard/screenDrawing ScreenDrawing
new prefabs/whiteboard/screenDrawing/view
set prefabs/whiteboard/screenDrawing/view.Transform.localPosition 0,0,-1
set prefabs/whiteboard/screenDrawing.ScreenDrawing.drawer prefabs/whiteboard/pen
set prefabs/whiteboard/screenDrawing.ScreenDrawing.board prefabs/whiteboard
set prefabs/whiteboard/screenDrawing.ScreenDrawing.focusView prefabs/whiteboard/screenDrawing/view
set prefabs/whiteboard.WhiteboardController.screenDrawing prefabs/whiteboard/screenDrawing
new prefabs/whiteboard/buttons Canvas
new prefabs/whiteboard/buttons/closeFocusButton Button
new prefabs/whiteboard/buttons/deleteButton Button
set prefabs/whiteboard/buttons/deleteButton.Button.onClick prefabs/whiteboard.WhiteboardController.OnDeleteButton
new prefabs/whiteboard/handle Grabbable
new prefabs/whiteboard/focus WhiteboardFocusManager MeshRenderer
set prefabs/whiteboard/focus.WhiteboardFocusManager.interactable prefabs/whiteboard
set prefabs/whiteboard/focus.WhiteboardFocusManager.meshRenderer prefabs/whiteboard/focus
set prefabs/whiteboard/focus.WhiteboardFocusManager.whiteboardController prefabs/whiteboard
set prefabs/whiteboard/focus.WhiteboardFocusManager.screenDrawing prefabs/whiteboard/screenDrawing
set prefabs/whiteboard/focus.WhiteboardFocusManager.actionButtonCanvas prefabs/whiteboard/buttons
set prefabs/whiteboard/focus.WhiteboardFocusManager.closeFocusButton prefabs/whiteboard/buttons/closeFocusButton
set prefabs/whiteboard/focus.WhiteboardFocusManager.grabHandle prefabs/whiteboard/handle
new prefabs/audioZone NetworkObject Zone
set roomServices.AudioZoneSpawner.ChatBubblePrefab prefabs/audioZone
new prefabs/npcState NetworkObject SpacesNPCNetworkObject SpacesNPCVoiceBroadcaster
new prefabs/npcBubble ClaraWorldMessageBubble CanvasGroup
set prefabs/npcBubble.ClaraWorldMessageBubble.canvasGroup prefabs/npcBubble
new prefabs/npcMic
new prefabs/npcMic/button Image Button
set roomServices.SpacesNPCManager.npcNetworkObjectPrefab prefabs/npcState
set roomServices.SpacesNPCManager.npcBubblePrefab prefabs/npcBubble
set roomServices.SpacesNPCManager.npcWorldUIPrefab prefabs/npcMic
new prefabs/componentSync NetworkObject SpacesNetworkComponentSyncFusion
new prefabs/eventSync NetworkObject SpacesNetworkEventSyncFusion
new prefabs/variableSync NetworkObject SpacesNetworkVariableSyncFusion
new prefabs/activeStateSync NetworkObject SpacesNetworkActiveStateSyncFusion
new prefabs/spawnableSync NetworkObject SpacesNetworkSpawnableSyncFusion
new prefabs/fsmSync NetworkObject PlayMakerFsmSyncFusion
set roomServices/syncers.SpacesNetworkComponentSyncSpawner.spacesNetworkComponentSyncPrefab prefabs/componentSync
set roomServices/syncers.SpacesNetworkEventSyncSpawner.spacesNetworkEventSyncPrefab prefabs/eventSync
set roomServices/syncers.SpacesNetworkVariableSyncSpawner.spacesNetworkVariableSyncPrefab prefabs/variableSync
set roomServices/syncers.SpacesNetworkActiveStateSyncSpawner.spacesNetworkActiveStateSyncPrefab prefabs/activeStateSync
set roomServices/syncers.SpacesNetworkSpawnableSyncSpawner.spacesNetworkSpawnableSyncPrefab prefabs/spawnableSync
set roomServices/syncers.PlayMakerFSMSyncSpawner.PlayMakerFSMSyncerPrefab prefabs/fsmSync
# Media centre: the upload button, the type filter and the list under its scroll view; the placed media's prefabs
new menu/content_MediaCenter
new menu/content_MediaCenter/uploadButton Button
new menu/content_MediaCenter/filter MediaListFilter
new menu/content_MediaCenter/scroll ScrollRect
new menu/content_MediaCenter/scroll/list MediaListManager
new prefabs/mediaTypeToggle UnityEngine.UI.Toggle
new prefabs/mediaTypeToggle/label TextMeshProUGUI
new prefabs/mediaEntry Spaces_UI_Button
new prefabs/mediaEntry/button MediumButton Image
new prefabs/mediaEntry/button/preview MediaPreview Image
set menu/content_MediaCenter/filter.MediaListFilter.filterTogglePrefab prefabs/mediaTypeToggle
set menu/content_MediaCenter/scroll/list.MediaListManager.mediaLibraryEntryPrefab prefabs/mediaEntry
set menu/content_MediaCenter/scroll/list.MediaListManager.mediaListFilter menu/content_MediaCenter/filter
set menu/content_MediaCenter/scroll/list.MediaListManager.confirmDialog confirm
set menu/content_MediaCenter/scroll/list.MediaListManager.uploadButton menu/content_MediaCenter/uploadButton
set media.MediaController.uploadButton menu/content_MediaCenter/uploadButton
asset mediumPaint Material
new prefabs/image NetworkObject WorkspaceObject ModifiableObject
new prefabs/image/quad MeshRenderer
set prefabs/image/quad.MeshRenderer.sharedMaterial mediumPaint
new prefabs/model NetworkObject WorkspaceObject ModifiableObject
set media.MediaController.imagePrefab prefabs/image
set media.MediaController.mediumPrefab prefabs/model
new thumbnails ThumbnailCreator
asset notePaper Material
new prefabs/stickyNote NetworkObject WorkspaceObject BoxCollider Grabbable Deletable StickyNote
set prefabs/stickyNote.WorkspaceObject._workspaceObjectType StickyNote
set prefabs/stickyNote.StickyNote.scales 1,1,1 1.5,1.5,1 2,2,1
new prefabs/stickyNote/noteMesh MeshRenderer
set prefabs/stickyNote/noteMesh.MeshRenderer.sharedMaterial notePaper
new prefabs/stickyNote/yellow Image
new prefabs/stickyNote/blue Image
set prefabs/stickyNote/yellow.Image.color #FFEB04
set prefabs/stickyNote/blue.Image.color #2060FF
set prefabs/stickyNote.StickyNote.colors prefabs/stickyNote/yellow prefabs/stickyNote/blue
new prefabs/stickyNote/delete DeleteHandler
set prefabs/stickyNote.StickyNote.deleteHandler prefabs/stickyNote/delete
new prefabs/stickyNote/editButton Button
set prefabs/stickyNote/editButton.Button.onClick prefabs/stickyNote.StickyNote.EditNote
new prefabs/mediaWall NetworkObject WorkspaceObject ExposeToEditor MediaWallContentManager
set prefabs/mediaWall.WorkspaceObject._workspaceObjectType BuiltIn
new prefabs/mediaWall/screen MediaWall MediaWallController
set prefabs/mediaWall/screen.SpacesNetworkIdentity.netId 41
set prefabs/mediaWall/screen.MediaWallController.imagePagePrefab prefabs/wallPage
set prefabs/mediaWall/screen.MediaWallController.listPointPrefab prefabs/wallDot
new prefabs/wallBrowser ScrollRect
new prefabs/wallBrowser/list MediaListManager
set prefabs/wallBrowser/list.MediaListManager.mediaLibraryEntryPrefab prefabs/mediaEntry
new editMode WindowManager
new editMode/editor RegisterSpacesMediaBrowserRTEWindow
set editMode/editor.RegisterSpacesMediaBrowserRTEWindow.m_prefab prefabs/wallBrowser
# The runtime editor's list of placed objects
new prefabs/objectRow ModifiableObjectListEntry UnityEngine.UI.Toggle Image
new editMode/objectList ModifiableObjectList ScrollRect
new editMode/objectList/content ToggleGroup
set editMode/objectList.ModifiableObjectList.listEntryPrefab prefabs/objectRow
set editMode/objectList.ModifiableObjectList.contentParent editMode/objectList/content
# Journal (event users): the panel with its entries and screenshot and PDF buttons, its media browser, the button that
# opens it; the screenshot controller and the UI's sound source it uses
new prefabs/journalText JournalTextField
new prefabs/journalText/field TMP_InputField
new prefabs/journalImage JournalImageField
new prefabs/journalImage/picture RawImage
set prefabs/journalImage.JournalImageField.image prefabs/journalImage/picture
new journal JournalController
new journal/onScreenJournalPanel ScrollRect ScrollRectInputManager
new journal/onScreenJournalPanel/contentParent
new journal/onScreenJournalPanel/screenshotButton Button
new journal/onScreenJournalPanel/pdfButton Button
set journal/onScreenJournalPanel/screenshotButton.Button.onClick journal.JournalController.AddScreenshotOnTop
set journal/onScreenJournalPanel/pdfButton.Button.onClick journal.JournalController.DownloadPDF
new journal/filter MediaListFilter
set journal/filter.MediaListFilter.filterTogglePrefab prefabs/mediaTypeToggle
new journal/mediaBrowser ScrollRect
new journal/mediaBrowser/list MediaListManager
set journal/mediaBrowser/list.MediaListManager.isJournalBrowser true
set journal/mediaBrowser/list.MediaListManager.mediaLibraryEntryPrefab prefabs/mediaEntry
set journal/mediaBrowser/list.MediaListManager.mediaListFilter journal/filter
set journal.JournalController.journalTextEntryPrefab prefabs/journalText
set journal.JournalController.journalImageEntryPrefab prefabs/journalImage
set journal.JournalController.scrollRectInputManager journal/onScreenJournalPanel
set journal.JournalController.mediaFilter journal/filter
new journalButton JournalToggleButton Button
set journalButton.JournalToggleButton._button journalButton
new uiSettings Spaces_UI_Settings
new screenshots ScreenshotController
# The assistant (Clara): chat, voice out and in, context and functions, personal avatar, stationary zones
asset claraVoiceConfig ClaraTTSConfig
asset claraMicConfig ClaraSTTConfig
asset claraConfig ClaraAvatarConfig
asset claraFace Material
new prefabs/claraMessage ClaraChatMessageUI HorizontalLayoutGroup
new prefabs/claraBubble ClaraWorldMessageBubble
new prefabs/claraGhost NetworkObject ClaraGhost ClaraAnimationController ClaraModelSwitcher Animator
new prefabs/claraGhost/body MeshRenderer
set prefabs/claraGhost.ClaraModelSwitcher.legacyAnimator prefabs/claraGhost
set prefabs/claraGhost.ClaraModelSwitcher.humanoidAnimator prefabs/claraGhost
set prefabs/avatar.PersonalClaraGhostSync.claraGhostPrefab prefabs/claraGhost
new prefabs/claraZoneMessage NetworkObject ClaraNetMessageObject
new prefabs/claraZone NetworkObject StationaryClaraNetworkObject StationaryClaraMovementSync StationaryClaraVoiceBroadcaster
new prefabs/claraZone/recorder Recorder
new prefabs/claraZone/speaker Speaker AudioSource
new prefabs/claraZone/localPlaybackAudioSource AudioSource
new prefabs/claraZone/clara ClaraAvatar
new prefabs/claraZone/clara/body Animator MeshRenderer
new prefabs/claraZone/clara/eyes MeshRenderer
new prefabs/claraZone/clara/mouth MeshRenderer
set prefabs/claraZone/clara/body.MeshRenderer.sharedMaterial claraFace
set prefabs/claraZone/clara/eyes.MeshRenderer.sharedMaterial claraFace
set prefabs/claraZone/clara/mouth.MeshRenderer.sharedMaterial claraFace
set prefabs/claraZone/clara.ClaraAvatar.config claraConfig
set prefabs/claraZone/clara.ClaraAvatar.playerTargetName none
set prefabs/claraZone/clara.ClaraAnimationController.animator prefabs/claraZone/clara/body
set prefabs/claraZone/clara.ClaraExpressionController.eyesRenderer prefabs/claraZone/clara/eyes
set prefabs/claraZone/clara.ClaraExpressionController.mouthRenderer prefabs/claraZone/clara/mouth
set prefabs/claraZone.StationaryClaraNetworkObject.messageObjectPrefab prefabs/claraZoneMessage
set prefabs/claraZone.StationaryClaraNetworkObject.primaryColorRenderer prefabs/claraZone/clara/body
set prefabs/claraZone.StationaryClaraNetworkObject.secondaryColorRenderer1 prefabs/claraZone/clara/eyes
set prefabs/claraZone.StationaryClaraNetworkObject.secondaryColorRenderer2 prefabs/claraZone/clara/mouth
set prefabs/claraZone.StationaryClaraNetworkObject.humanoidSecondaryColorRenderer1 prefabs/claraZone/clara/eyes
set prefabs/claraZone.StationaryClaraNetworkObject.humanoidSecondaryColorRenderer2 prefabs/claraZone/clara/mouth
new claraChat ClaraChatUI ClaraAIService ClaraChatManager ClaraHotkeyHandler
set claraChat.ClaraChatUI.messagePrefab prefabs/claraMessage
new claraChat/restartPopup ClaraRestartPopup
set claraChat.ClaraChatUI.restartPopup claraChat/restartPopup
new claraVoice ClaraTTSService
new claraVoice/audioSource AudioSource
set claraVoice.ClaraTTSService.config claraVoiceConfig
new claraMic ClaraSTTService ClaraVoiceChatCoordinator
set claraMic.ClaraSTTService.config claraMicConfig
new claraContext ClaraContextManager ClaraFeatureGate ClaraFunctionContextProvider ClaraSessionContextProvider ClaraUserContextProvider ClaraStepTracker ClaraFocusTracker ClaraConversationHistory ClaraFunctionExecutor EnterSpaceClaraHandler TakeScreenshotClaraHandler ClaraScriptedSpeechService
new claraZones StationaryClaraManager
set claraZones.StationaryClaraManager.claraNetworkObjectPrefab prefabs/claraZone
new claraAvatar ClaraAvatar ClaraVisibilityController ClaraModelSwitcher ClaraGrabHandler Grabbable BoxCollider Rigidbody
set claraAvatar.layer 8
set claraAvatar.Rigidbody.isKinematic true
set claraAvatar.Grabbable.connectedRigidbody claraAvatar
set claraAvatar.Grabbable.rbToApplyForceOn claraAvatar
set claraAvatar.ClaraAvatar.config claraConfig
set claraAvatar.ClaraVisibilityController.avatarRoot claraAvatar
new claraAvatar/legacy Animator
new claraAvatar/legacy/eyes MeshRenderer
new claraAvatar/legacy/mouth MeshRenderer
new claraAvatar/humanoid Animator AimIK LookAtIK
new claraAvatar/humanoid/eyes MeshRenderer
new claraAvatar/humanoid/mouth MeshRenderer
set claraAvatar/legacy/eyes.MeshRenderer.sharedMaterial claraFace
set claraAvatar/legacy/mouth.MeshRenderer.sharedMaterial claraFace
set claraAvatar/humanoid/eyes.MeshRenderer.sharedMaterial claraFace
set claraAvatar/humanoid/mouth.MeshRenderer.sharedMaterial claraFace
set claraAvatar.ClaraAnimationController.animator claraAvatar/legacy
set claraAvatar.ClaraExpressionController.eyesRenderer claraAvatar/legacy/eyes
set claraAvatar.ClaraExpressionController.mouthRenderer claraAvatar/legacy/mouth
set claraAvatar.ClaraSpeechDriver.voiceAudioSource claraVoice/audioSource
set claraAvatar.ClaraModelSwitcher.legacyModelRoot claraAvatar/legacy
set claraAvatar.ClaraModelSwitcher.humanoidModelRoot claraAvatar/humanoid
set claraAvatar.ClaraModelSwitcher.legacyAnimator claraAvatar/legacy
set claraAvatar.ClaraModelSwitcher.humanoidAnimator claraAvatar/humanoid
set claraAvatar.ClaraModelSwitcher.humanoidAimIK claraAvatar/humanoid
set claraAvatar.ClaraModelSwitcher.humanoidLookAtIK claraAvatar/humanoid
set claraAvatar.ClaraModelSwitcher.legacyBeamOrigin claraAvatar/legacy
set claraAvatar.ClaraModelSwitcher.humanoidBeamOrigin claraAvatar/humanoid
set claraAvatar.ClaraModelSwitcher.legacyEyesRenderer claraAvatar/legacy/eyes
set claraAvatar.ClaraModelSwitcher.legacyMouthRenderer claraAvatar/legacy/mouth
set claraAvatar.ClaraModelSwitcher.humanoidEyesRenderer claraAvatar/humanoid/eyes
set claraAvatar.ClaraModelSwitcher.humanoidMouthRenderer claraAvatar/humanoid/mouth
new claraAvatar/pointer ClaraPointingController ClaraHighlightEffect ClaraAnimationQueueController
new claraAvatar/pointer/beam InteractionBeam
set claraAvatar/pointer.ClaraPointingController.interactionBeamObject claraAvatar/pointer/beam
set claraContext.ClaraFunctionExecutor.pointingController claraAvatar/pointer
new claraAvatar/ui ClaraWorldUI
set claraAvatar/ui.ClaraWorldUI.messageBubblePrefab prefabs/claraBubble
new playerMenu/menuPanel/claraTab Button
new playerMenu/menuPanel/claraPanel ClaraVRPanel
set playerMenu/menuPanel/claraPanel.active false
set playerMenu/menuPanel/claraPanel.ClaraVRPanel.messagePrefab prefabs/claraMessage
set playerMenu/menuPanel/claraTab.Button.onClick playerMenu/menuPanel/claraPanel.SetActive true
# Prefabs the media controller loads by name, as from a Resources folder
call Resources.Add MediaCenter/InteractiveMedia/StickyNote prefabs/stickyNote
call Resources.Add MediaCenter/InteractiveMedia/MediaWall prefabs/mediaWall
call Resources.Add ""Drawing/2D Draw"" prefabs/stroke2D
call Resources.Add ""Drawing/3D Draw"" prefabs/stroke3D
";
    }
}
