/*
 * Fills one workspace row with name, description, owner and thumbnail, and passes its button click
 * on to an action the caller supplies. The stored workspace is exposed read-only through
 * properties for its identifiers.
 */
using Melritec.Spaces.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Melritec.Spaces.Workspaces
{
    /**
     * This class defines a selectable element, that displays information of a Workspace.
     */
    public class WorkspaceListEntry : MonoBehaviour
    {
        private Platform.SpacesPlatformClient.Workspace workspace;

        [SerializeField][Header("Workspace Info")] private Image workspaceThumbnail;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private TMP_Text ownerText;

        [SerializeField] [Header("Buttons")] private Button openWorkSpacePopupButton;

        public Platform.SpacesPlatformClient.Workspace Workspace => workspace;
        public Image WorkspaceThumbnail => workspaceThumbnail;
        public string WorkspaceID => workspace.identifier;
        public string WorkspaceAssetID => workspace.asset_bundle_identifier;

        /// <summary>
        /// Must run before the ID properties are read, since they read the stored workspace. The
        /// thumbnail is handed to a child AssetBundlePreview using the workspace's asset bundle
        /// identifier.
        /// </summary>
        public void Setup(Platform.SpacesPlatformClient.Workspace workspace, UnityAction OnOpenWorkSpacePopup)
        {
            this.workspace = workspace;
            nameText.text = workspace.name;
            descriptionText.text = workspace.description;

            // display the owner as username with unique username as id or displaying a missing owner notice
            if (workspace.owner_unique_username != null && workspace.owner_unique_username != "")
            {
                // The owner shows as the username followed by the unique username in parentheses;
                // a null or empty unique username shows the missing-owner text instead, whatever
                // owner_username holds.
                ownerText.text = $"{workspace.owner_username} ({workspace.owner_unique_username})";
            }
            else
            {
                ownerText.text = " - missing owner -";
            }

            // The caller's action is added to the button's click listeners and does not replace
            // earlier ones.
            openWorkSpacePopupButton.onClick.AddListener(OnOpenWorkSpacePopup);

            // Collect and set thumbnail, if available
            GetComponentInChildren<AssetBundlePreview>().SetIdentifier(workspace.asset_bundle_identifier);
        }
    }
}
