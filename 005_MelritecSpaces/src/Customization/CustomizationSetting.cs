/*
 * Holds one deployment's configuration as a ScriptableObject asset: the start room and room list,
 * branding, permission flags for guests, moderators and participants, Clara gateway credentials,
 * UI colors, and platform and networking options. CustomizationLoader holds the active instance.
 * CustomColor reads its design colors in Start, and the loader reports claraGatewayUrl and
 * claraGatewayApiKey through its IClaraGatewayConfig members.
 */
using System.Collections.Generic;
using Melritec.Spaces.RPM;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces.Customization
{
    [CreateAssetMenu(fileName = "CustomizationSetting", menuName = "Spaces/CustomizationSetting", order = 1)]
    public class CustomizationSetting : ScriptableObject
    {
        [Header("Start Room")]
        public string startRoom;
        public AssetBundleLoader.LoadMode startRoomLoadMode;
        public Pose playerStartPose;

        /// <summary>
        /// Marked serializable so entries in the rooms list can be edited in the Inspector; each
        /// entry pairs a label and preview sprite with a room name and the asset bundle load mode
        /// used for it.
        /// </summary>
        [System.Serializable]
        public struct RoomEntry {
            public string label;
            public string roomName;
            public Sprite preview;
            public AssetBundleLoader.LoadMode assetBundleLoadMode;
        };

        public List<RoomEntry> rooms;

        [Header("Asset Bundle Loading (classic)")]
        public string roomAssetBundleBaseURL;

        [Header("CI Settings")]
        public Sprite footerLogo;
        public RPM_BuiltInAvatarList builtinAvatarList;

        [Header("Campus")]
        public bool hasMainCampus = false;
        public Texture campusImage;

        [Tooltip("Authorization Token used to access backend while not logged in (Guest Login)")]
        public string defaultAuthToken;

        [Tooltip("If Event User Login is active this will be the first screen to appear")]
        [Header("Login")]
        public bool showEventUserLogin;

        [Header("Guest Settings")]
        public bool showMediathekForGuests;
        public bool showWorkspacesForGuests;
        public bool allowEditModeForGuests;

        [Tooltip("Enter Event Campus on startup / after login")]
        [Header("Event Settings")]
        public bool autoEnterCampus;

        /// <summary>
        /// The moderator flags come as a group; the participant flags below cover the same edit,
        /// save, workspace and content options plus further ones.
        /// </summary>
        public bool allowEditModeForModerators;
        public bool allowSaveWorkspaceForModerators;
        public bool showWorkspacesForModerators;
        public bool showContentForModerators;

        public bool allowEditModeForParticipants;
        public bool allowSaveWorkspaceForParticipants;
        public bool showMediathekForParticipants;
        public bool allowMediaUploadForParticipants;
        public bool showWorkspacesForParticipants;
        public bool showContentForParticipants;
        public bool allowFlightModeForParticipants;
        public bool allowChangeNameForParticipants;
        public bool allowScreensharingForParticipants;
        
        [Tooltip("When disabled, only hosts can send global messages to everyone in the event")]
        public bool enableEventChatForParticipants;

        [Header("Build Settings - not implemented yet")]
        public string appName;
        public string applicationBundleIdentifier;
        public string appVersion;

        /// <summary>
        /// CustomizationLoader returns this value as ClaraGatewayUrl and the key below as
        /// ClaraGatewayApiKey, and it reports null for both while no setting is assigned.
        /// </summary>
        [Header("Clara AI Gateway")]
        [Tooltip("URL of the Clara API Gateway")]
        public string claraGatewayUrl;
        [Tooltip("API key for authenticating with the Clara gateway")]
        public string claraGatewayApiKey;
        
        [Header("Design Settings")]
        public Color primaryButtonColor = new Color32(38, 209, 105, 255);
        public Color primaryButtonTextColor = Color.black;
        public Color secondaryButtonColor = new Color32(38, 209, 105, 255);
        public Color secondaryButtonTextColor = Color.white;
        /// <summary>
        /// An alpha of 0.8 leaves the background slightly see-through; CustomColor uses
        /// mainForegroundColor for text drawn on it.
        /// </summary>
        public Color mainBackgroundColor = new Color(0.15f, 0.15f, 0.15f, 0.8f);
        /// <summary>
        /// Color32 channels run from 0 to 255, so (1, 1, 1, 255) is about 0.004 per color channel,
        /// which makes this default a nearly black, fully opaque color, not white.
        /// </summary>
        public Color mainForegroundColor = new Color32(1, 1, 1, 255);
        public string campusName = "Awesome Campus Name";
        public string campusAssetBundleIdentifier = "identifier";
        [Tooltip("Use Campus assigned in the backend, instead of the one set here.")]
        public bool useOrgCampus = true;

        [Header("Spaces Platform")]
        public bool useSpacesPlatform = true;
        /// <summary>
        /// According to the tooltip, the value must end with a slash.
        /// </summary>
        [Tooltip("Server URL with (with trailing /)")]
        public string ServerBaseURL = "https://spaces.example/api/v1/";
        [Tooltip("If Event User and App User logins are active the screen will be linked to each other.")]
        public bool showAppUserLogin = true;
        [Tooltip("Show Guest login on App User login screen. (Not shown on Event User login screen).")]
        public bool allowGuestLogin = true;
       
        [Header("Workspaces")]
        [Tooltip("Automatically save workspaces changes at regular intervals.")]
        public bool autoSaveWorkspaces = true;
        
        [Header("Networking")]
        [Tooltip("Prepended to the network room name")]
        public string networkRoomPrefix = "";
       
        [Tooltip("When enabled, players can send messages to participants of the same event")]
        public bool enableEventChat = true;
        
        /// <summary>
        /// When false, the tooltip says Clara stays hidden unless the workspace itself contains
        /// Clara content.
        /// </summary>
        [Tooltip("Enable Clara AI assistant. When disabled, Clara is hidden unless the workspace contains Clara content.")]
        public bool enableClara = true;
        
        [Header("Other")]
        [Tooltip("Custom URL protocol to launch app from browser, e.g. \"melritec-spaces://\"")]
        public string customURLProtocol = "melritec-spaces://";

        [Tooltip("The URL loaded when the App is closed. WebGL only.")]
        public string loadOnCloseURL = "https://company.example/";

        [Tooltip("Data and Privacy URL (shown in imprint).")]
        public string dataAndPrivacyURL = "https://company.example/datenschutzerklaerung-apps";
    }
}
