using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Melritec.Spaces.Platform;
using UnityEngine.Serialization;

namespace Melritec.Spaces
{
    /// <summary>
    ///     Medium Button Implementation.
    /// </summary>
    public class MediumButton : MonoBehaviour
    {
        /// <summary>
        ///     Button that triggers asset creation or pdf download or perspective transition.
        /// </summary>
        [FormerlySerializedAs("button")]
        public Button addButton;

        /// <summary>
        ///     Button that triggers publicity/access rights change or perspective transition.
        /// </summary>
        public Button accessChangeButton;

        /// <summary>
        ///     Button that triggers an rectangle editor only for tablet menu
        /// </summary>
        public Button openPropertiesButton;

        public Image accessImage;
        public Sprite privateAccessSprite;
        public Sprite publicAccessSprite;
        public Sprite pdfDownloadSprite;
        public Image addButtonImage;

        public Image genericThumbnail;
        public Image uploadedThumbnail;
        public Image disableImage;

        /// <summary>
        /// The Color components are floats in the 0 to 1 range, so 64 is far above the maximum.
        /// </summary>
        [SerializeField]
        private Color disabledColor = new Color(64, 64, 64);

        /// <summary>
        ///     Label object
        /// </summary>
        public TextMeshProUGUI LabelText;

        /// <summary>
        ///     Description object
        /// </summary>
        [HideInInspector]
        public TextMeshProUGUI DescriptionText;

        private Color activeColor;
        private ConfirmDialog confirmDialog;
        public string mediumName { get; private set; }
        public MediaController.MediaType mediumType { get; private set; }
        public string identifier { get; private set; }

        public string description { get; private set; }

        public string owner_uuid { get; private set; }

        public bool isPublic { get; private set; }

        public WorkspaceObject.WorkspaceObjectType type { get; private set; }


        private void Awake()
        {
            addButton.onClick.AddListener(SpawnMedium);
            accessChangeButton.onClick.AddListener(OnAccessChangeButton);
        }

        private void OnDestroy()
        {
            addButton.onClick.RemoveListener(SpawnMedium);
            accessChangeButton.onClick.RemoveListener(OnAccessChangeButton);
        }

        private void Start()
        {
            // Set to true once.
            if (activeColor == default(Color))
            {
                activeColor = GetComponent<Image>().color;
            }
        }

        /// <summary>
        ///     This method instantiate the assigned moveable object. Can either
        ///     spawn a local built-in 3D asset or a media object that has been fetched
        ///     from the Spaces Server.
        /// </summary>
        public void SpawnMedium()
        {
            // For PDFs the add button means download, so this check comes before the participant
            // permission check and participants can still download.
            if (mediumType == MediaController.MediaType.pdf)
            {
                MediaController.Instance.DownloadPDF(identifier, mediumName);
                return;
            }

            if (LocalPlayer.IsEventParticipant)
            {
                Debug.Log("Event Participants are not allowed to add media objects.");
                global::Spaces.Common.InfoPopup pop = FindObjectOfType<global::Spaces.Common.InfoPopup>();
                pop?.ShowText("permission denied", 2.0f);
                return;
            }

            WorkspaceObjectProperties props = CreateProps();

            Debug.Log("Media Button pressed for " + props.name);
            // An empty identifier marks a built-in object, which must be spawned as BuiltIn so
            // that it is looked up locally.
            if (identifier == null || identifier == "")
            {
                //Errorhandling failsafe here, because MediaObject type would create an empty MO without trying to find the local GO
                props.type = WorkspaceObject.WorkspaceObjectType.BuiltIn;
            }
            else
            {
                props.type = WorkspaceObject.WorkspaceObjectType.MediaObject;
            }
            props.mediumType = mediumType;
            MediaController.Instance.CreateWorkspaceObject(props);
        }

        public WorkspaceObjectProperties CreateProps()
        {
            return new WorkspaceObjectProperties()
            {
                name = mediumName,
                identifier = identifier,
                position = this.genericThumbnail.transform.position,
                rotation = this.genericThumbnail.transform.rotation,
                scale = Vector3.one,
                color = this.genericThumbnail.color
            };
        }

        /// <summary>
        ///     This method changes the media info with the provided parameter.
        /// </summary>
        public void SetMediaInfo(string mediumName, string mediaObjectId = "", MediaController.MediaType mimeType = MediaController.MediaType.glb, string description = null, bool isPublic = true, string owner_uuid = "")
        {
            this.description = description;
            this.mediumName = mediumName;
            this.mediumType = mimeType;
            this.LabelText.text = mediumName;
            this.identifier = mediaObjectId;
            this.isPublic = isPublic;
            this.owner_uuid = owner_uuid;

            if (mimeType == MediaController.MediaType.pdf)
            {
                addButtonImage.sprite = pdfDownloadSprite;
            }

            // The access button stays visible only for server objects owned by the local user. It
            // is hidden, never shown again, so a reused button keeps it hidden.
            if (mediaObjectId != "" && mediaObjectId != string.Empty && LocalPlayer.LocalUserUuid == owner_uuid)//is a mediaobject and owned
            {
                accessImage.sprite = isPublic ? publicAccessSprite : privateAccessSprite;
            }
            else//is builtin or not owned
            {
                accessChangeButton.gameObject.SetActive(false);
            }

        }

        /// <summary>
        /// This method sets the Dialogbox prefab from the manager.
        /// </summary>
        public void SetConfirmDialog(ConfirmDialog confirmDialog)
        {
            this.confirmDialog = confirmDialog;
        }

        public void ToggleAddMediumButton(bool state)
        {
            addButton.gameObject.SetActive(state);
        }

        private void OnAccessChangeButton()
        {
            // The dropdown index maps 0 to private and 1 to team, and ConfirmAccessChange relies
            // on the same order.
            confirmDialog.OpenDropdownDialog("", "Abbrechen", "Speichern",
                ConfirmAccessChange, dynamicText: "Zugriffsberechtigung ändern", dropdownOptions: new string[2] { "Privat", "Team" }, dropdownInitialSelection: isPublic ? 1 : 0, isTextBlockActive: true);

        }

        /// <summary>
        /// The local state and icon change only after the server confirms; a failure leaves them
        /// unchanged.
        /// </summary>
        void ConfirmAccessChange(int selected)
        {
            bool isPublic = selected == 1;

            SpacesPlatformClient.instance.SetMediaObjectIsPublic((SpacesPlatformClient.ApiMessage msg) =>
            {
                this.isPublic = isPublic;
                accessImage.sprite = isPublic ? publicAccessSprite : privateAccessSprite;
            }, (string error) =>
            {
            },
            identifier, isPublic);
        }

    }
}
