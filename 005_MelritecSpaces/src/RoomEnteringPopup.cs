using Melritec.Spaces.Platform;
using Melritec.Spaces.Workspaces;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// The step from the menu into a room: shows a location or a workspace with its name,
    /// description and thumbnail, and enters it alone or together with others. The owner of a
    /// workspace also gets its edit, access and invite-code pages.
    /// </summary>
    public class RoomEnteringPopup : MonoBehaviour
    {
        private static RoomEnteringPopup instance;

        /// <summary>The popup of the scene, found also while it is hidden.</summary>
        public static RoomEnteringPopup Instance
        {
            get
            {
                if (instance == null)
                    instance = FindObjectOfType<RoomEnteringPopup>(true);
                return instance;
            }
        }

        public TMP_Text roomName;
        public TMP_Text roomDescription;
        [SerializeField] private Image thumbnail;
        [SerializeField] private Button enterSingleUserButton;
        [SerializeField] private Button enterMultiUserButton;
        [SerializeField] private Button editButton;
        [SerializeField] private Button accessButton;
        [SerializeField] private Button inviteCodeButton;
        [SerializeField] private Button closeButton;

        private SpacesPlatformClient.Content content;
        private SpacesPlatformClient.Workspace workspace;

        private void Awake()
        {
            instance = this;
            enterSingleUserButton.onClick.AddListener(() => Enter(false));
            enterMultiUserButton.onClick.AddListener(() => Enter(true));
            editButton.onClick.AddListener(() => Workspaces()?.EditWorkspace(workspace.identifier));
            accessButton.onClick.AddListener(() => Workspaces()?.EditAccessWorkspace(workspace.identifier));
            inviteCodeButton.onClick.AddListener(() => Workspaces()?.EditInviteCodeWorkspace(workspace.identifier));
            closeButton.onClick.AddListener(Close);
        }

        public void Show(SpacesPlatformClient.Content content) => Show(content, null);

        public void Show(SpacesPlatformClient.Content content, Image thumbnailSource)
        {
            this.content = content;
            workspace = null;
            Fill(content.locationName, content.description, thumbnailSource);
            enterMultiUserButton.gameObject.SetActive(!content.singleUserOnly);
            ShowOwnerButtons(false);
        }

        public void Show(SpacesPlatformClient.Workspace workspace) => Show(workspace, null);

        public void Show(SpacesPlatformClient.Workspace workspace, Image thumbnailSource)
        {
            this.workspace = workspace;
            content = null;
            Fill(workspace.name, workspace.description, thumbnailSource);
            enterMultiUserButton.gameObject.SetActive(true);
            ShowOwnerButtons(!string.IsNullOrEmpty(workspace.owner_uuid) && workspace.owner_uuid == LocalPlayer.LocalUserUuid);
        }

        public bool IsShowingWorkspace(string identifier)
        {
            return gameObject.activeInHierarchy && workspace != null && workspace.identifier == identifier;
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }

        private void Fill(string title, string description, Image thumbnailSource)
        {
            roomName.text = title;
            roomDescription.text = description;
            // A shown thumbnail is kept when the popup is refreshed without one.
            if (thumbnailSource != null)
                thumbnail.sprite = thumbnailSource.sprite;
            gameObject.SetActive(true);
        }

        private void ShowOwnerButtons(bool show)
        {
            editButton.gameObject.SetActive(show);
            accessButton.gameObject.SetActive(show);
            inviteCodeButton.gameObject.SetActive(show);
        }

        /// <summary>
        /// A workspace opens its own scene; a location of the platform goes through the event
        /// grouping of RoomController, a built-in room loads its scene by name.
        /// </summary>
        private void Enter(bool multiUser)
        {
            if (workspace != null)
            {
                RoomController.instance.EnterWorkspace(workspace.identifier, workspace.asset_bundle_identifier, multiUser);
            }
            else if (content != null && content.loadMode == (int)AssetBundleLoader.LoadMode.BuiltIn)
            {
                RoomController.instance.EnterRoom(content.assetBundleName, AssetBundleLoader.LoadMode.BuiltIn, multiUser);
            }
            else if (content != null)
            {
                RoomController.instance.EnterLocation(content.identifier, multiUser, null, true);
            }
            Close();
        }

        private static WorkspaceUIController Workspaces() => FindObjectOfType<WorkspaceUIController>(true);
    }
}
