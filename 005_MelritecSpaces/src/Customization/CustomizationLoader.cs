using Melritec.Spaces.Utils;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.Platform;
using UnityEngine;

namespace Melritec.Spaces.Customization
{
    /// <summary>
    /// Runs before default-order scripts so their Start can read customizationSetting.
    /// </summary>
    [DefaultExecutionOrder(-1)]
    public class CustomizationLoader : Singleton<CustomizationLoader>, IClaraGatewayConfig
    {
        public CustomizationSetting customizationSetting;

        /// <summary>
        /// Exposes the active Clara gateway settings through <see cref="IClaraGatewayConfig"/>.
        /// <para>
        /// The gateway URL and API key come from the active
        /// <see cref="CustomizationSetting"/>; the backend URL is reported by
        /// <see cref="SpacesPlatformClient"/> and the user UUID by the local player.
        /// </para>
        /// <para>
        /// Each member returns <c>null</c> while its underlying value is unavailable
        /// (e.g. before a customization setting or the Spaces client is set up).
        /// </para>
        /// </summary>
        public string ClaraGatewayUrl =>
            customizationSetting != null ? customizationSetting.claraGatewayUrl : null;

        /// <summary>
        /// Null when no setting is assigned; an empty field in the asset is passed through as is.
        /// </summary>
        public string ClaraGatewayApiKey =>
            customizationSetting != null ? customizationSetting.claraGatewayApiKey : null;

        public string SpacesBackendUrl =>
            SpacesPlatformClient.instance != null
                ? SpacesPlatformClient.instance.CurrentBaseURL
                : null;

        /// <summary>
        /// Read from the local player on each access, not cached.
        /// </summary>
        public string SpacesUserUuid => LocalPlayer.LocalUserUuid;

        /// <summary>
        /// The workspace identifier of the currently loaded room.
        /// <c>null</c> while in the start room or when no workspace is loaded.
        /// </summary>
        public string CurrentWorkspaceId
        {
            get
            {
                // The start room never reports a workspace, even if the loading helper still holds
                // one.
                if (RoomController.InStartroom)
                    return null;

                var rlh = RoomLoadingHelper.Instance;
                string id = rlh != null ? rlh.workspaceIdentifier : null;
                // An empty identifier is normalised to null so callers test only for null.
                return string.IsNullOrEmpty(id) ? null : id;
            }
        }

        /// <summary>
        /// The location identifier of the currently loaded content when no workspace
        /// is loaded; <c>null</c> otherwise.
        /// </summary>
        public string CurrentContentId
        {
            get
            {
                if (RoomController.InStartroom)
                    return null;

                var rlh = RoomLoadingHelper.Instance;
                // Content id is only reported when no workspace is loaded; a workspace id takes
                // precedence.
                if (rlh == null || !string.IsNullOrEmpty(rlh.workspaceIdentifier))
                    return null;

                if (!string.IsNullOrEmpty(rlh.locationIdentifier))
                    return rlh.locationIdentifier;

                return null;
            }
        }
    }
}
