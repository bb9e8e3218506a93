/*
 * Fills a scrolling Wall Menu list with one button per medium, using built-in prefabs from
 * Resources and media objects fetched from the platform server. Every change to sorting, sort
 * order, ownership or the shared type filter calls UpdateButtonList. That starts a coroutine which
 * clears the list, optionally adds built-in entries, waits for the server request, then sorts and
 * adds server entries. Each button is shown only if its type passes MediaListFilter.MatchFilter. A
 * media wall manager or the journal flag limits the list to images, and a click then picks the
 * image instead of opening the editing popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;
using Melritec.Spaces.Platform;
using Fusion.XR.Shared;
using Newtonsoft.Json;

namespace Melritec.Spaces
{
    /// <summary>
    ///     Manages media list in the Wall Menu.
    /// </summary>
    public class MediaListManager : MonoBehaviour
    {
        /// <summary>
        /// When set, built-in entries are skipped and server entries are limited to jpg and png. A
        /// click then sends the image to the journal instead of opening the editor.
        /// </summary>
        [SerializeField] private bool isJournalBrowser;

        [SerializeField] private GameObject mediaLibraryEntryPrefab;

        [SerializeField] private MediaListFilter mediaListFilter;

        [SerializeField] private ConfirmDialog confirmDialog;

        public TMP_Dropdown sortingDropdown;

        public Toggle sortOrderToggle;

        public TMP_Dropdown ownershipDropdown;

        public GameObject uploadButton;

        [SerializeField] private MediaSortingProperty sortingProperty;

        [SerializeField] private bool sortDescending;

        [SerializeField] private MediaThumbnailManager thumbnails;

        /// <summary>
        /// Holds the buttons created since the last clear. CreateServerMediaButtons searches it by
        /// identifier to skip duplicates.
        /// </summary>
        private List<MediumButton> allButtons = new List<MediumButton>();

        /// <summary>
        /// Driven by the ownership dropdown. It is true only when option 0 is selected, which adds
        /// the built-in Resources prefabs before the server entries.
        /// </summary>
        private bool showAllContents = false;

        /// <summary>
        /// Holds the last server response. It starts empty and is replaced by each GetMediaList
        /// callback.
        /// </summary>
        private SpacesPlatformClient.MediaObject[] serverMediaObjects;

        /// <summary>
        /// Set through SetMediaWallContentManager. While it is non-null, the list is image-only and
        /// clicks go to this manager.
        /// </summary>
        private MediaWallContentManager mediaWallContentManager;

        public void Awake()
        {
            serverMediaObjects = new SpacesPlatformClient.MediaObject[0];

            if (sortingDropdown)
            {
                sortingDropdown.onValueChanged.AddListener(OnPropertyFilterChanged);
            }

            if (sortOrderToggle)
            {
                sortOrderToggle.onValueChanged.AddListener(OnSortOrderChanged);
            }

            if (ownershipDropdown)
            {
                ownershipDropdown.onValueChanged.AddListener(OnOwnersipFilterChanged);
            }

            if (mediaListFilter)
            {
                mediaListFilter.filterChanged.AddListener(UpdateButtonList);
            }

            // Runs after the listeners are attached, so the ownership dropdown change made there
            // can already trigger a list update.
            SetStartValues();
        }

        public void OnDestroy()
        {
            if (sortingDropdown)
            {
                sortingDropdown.onValueChanged.RemoveListener(OnPropertyFilterChanged);
            }

            if (sortOrderToggle)
            {
                sortOrderToggle.onValueChanged.RemoveListener(OnSortOrderChanged);
            }

            if (ownershipDropdown)
            {
                ownershipDropdown.onValueChanged.RemoveListener(OnOwnersipFilterChanged);
            }

            if (mediaListFilter)
            {
                mediaListFilter.filterChanged.RemoveListener(UpdateButtonList);
            }
        }

        private void OnEnable()
        {
            // Each enable rebuilds the list and OnDisable destroys it, so no buttons are kept
            // while the list is hidden.
            UpdateButtonList();
        }

        private void OnDisable()
        {
            ClearButtonList();
        }

        public void ToggleContentCreation(bool state)
        {
            MediumButton[] mediaButtons = GetComponentsInChildren<MediumButton>();

            foreach (MediumButton btn in mediaButtons)
            {
                btn.ToggleAddMediumButton(state);
            }        
        }

        public void UpdateButtonList()
        {
            // Before login nothing is fetched, and the existing buttons stay as they are.
            if (!LocalPlayer.HasLoggedIn)
            {                
                return;
            }

            StartCoroutine(UpdateMediaList());
        }

        private IEnumerator UpdateMediaList()
        {
            if (MediaController.Instance == null)
            {
                yield break;
            }

            // Read once per rebuild and used for every button to decide whether its add button is
            // shown.
            bool isConnected = FusionConnectionManager.IsConnectedToServer;

            // Destroy takes effect at the end of the frame. Clearing allButtons here means the
            // duplicate check below only sees buttons from this rebuild.
            ClearButtonList();

            if (LocalPlayer.IsEventParticipant)
            {
                uploadButton.SetActive(false);
            }

            if (showAllContents)
            {
                List<UnityEngine.Object> localAssets = new List<UnityEngine.Object>();
                localAssets.AddRange(Resources.LoadAll("MediaCenter/Primitives", typeof(GameObject)));
                localAssets.AddRange(Resources.LoadAll("MediaCenter/Other", typeof(GameObject)));
                CreateLocalMediaButtons(isConnected, localAssets.ToArray());
            }

            if (SpacesPlatformClient.instance == null)
            {
                Debug.LogWarning("SpacesClient not initialized, yet!");
                yield break;
            }

            ServerCommunicationCore.PlatformRequest req = SpacesPlatformClient.instance.GetMediaList((SpacesPlatformClient.ApiMessage msg) =>
            {
                serverMediaObjects = msg.media_objects;

                // In Unity a destroyed MonoBehaviour compares equal to null, so the scroll reset
                // is skipped if this list was destroyed while the request ran.
                if (this != null)
                    ResetMenuView();


            }, null);
            // Suspends the coroutine frame by frame until the request reports done. Server buttons
            // are only built after that, from the array stored by the callback.
            yield return new WaitUntil(() => { return req.isDone; });
            CreateServerMediaButtons(isConnected);
        }

        private void ClearButtonList()
        {
            foreach (Transform child in transform)
            {
                Destroy(child.gameObject);
            }

            allButtons.Clear();
        }

        private void CreateLocalMediaButtons(bool isConnected, UnityEngine.Object[] localAssets)
        {
            foreach (UnityEngine.Object localAsset in localAssets)
            {
                // With a media wall manager or in journal mode, the loop leaves at the first
                // asset, so no built-in buttons are made.
                if (mediaWallContentManager != null || isJournalBrowser)
                    break;

                var props = ((GameObject)localAsset).GetComponent<BuiltInMediaProperties>();

                GameObject buttonHolder = Instantiate(mediaLibraryEntryPrefab, transform);
                MediumButton button = buttonHolder.GetComponentInChildren<MediumButton>();

                // Built-in entries get an empty identifier and the 'other' type. The type filter
                // therefore judges all of them by that one type, and SetMediaInfo hides their
                // access button.
                button.SetMediaInfo(localAsset.name, "", MediaController.MediaType.other, owner_uuid: "");
                if (props.Thumbnail == null)
                {
                    button.uploadedThumbnail.gameObject.SetActive(false);
                }
                else
                {
                    button.uploadedThumbnail.sprite = MediaController.CreateThumbnailSpriteFromTexture(props.Thumbnail);
                    button.genericThumbnail.gameObject.SetActive(false);
                }
                button.ToggleAddMediumButton(isConnected);
                button.SetConfirmDialog(confirmDialog);
                button.accessChangeButton.interactable = false;

                // Filtered-out buttons are created but left inactive.
                button.gameObject.SetActive(MediaListFilter.MatchFilter(button.mediumType));

                

                buttonHolder.GetComponent<Spaces_UI_Button>().onClick.AddListener(() =>
                {
                    MediumEditingPopup.Instance.Show(props);
                });

                allButtons.Add(button);


                Debug.Log("Created local media button for " + localAsset.name + " added button for " + button.mediumName);
            }

        }

        private void CreateServerMediaButtons(bool isConnected)
        {
            if (serverMediaObjects == null || serverMediaObjects.Length == 0)
            {
                return;
            }

            Debug.Log(string.Format("media files found: {0}", serverMediaObjects.Length));
            // Sorting produces a new array, so serverMediaObjects keeps the server's order.
            var mediaSorted = SortMedia(serverMediaObjects);
            for (int n = 0; n < mediaSorted.Length; n++)
            {
                SpacesPlatformClient.MediaObject mediaObj = mediaSorted[n];


                // Skips an object whose identifier already has a button, such as a second server
                // entry with the same identifier. Built-in buttons have an empty identifier and so
                // only clash with server objects that also have one.
                MediumButton btn = allButtons.Find(m => m.identifier == mediaObj.identifier);
                if (btn != null)
                {
                    continue;
                }

                MediaController.MediaType convertedMimeType = (MediaController.MediaType)MediaController.Instance.ParseMimeToEnum(mediaObj.mime_type);

                // Only images can be picked for the media wall or the journal, so every other
                // converted type is left out.
                if ((mediaWallContentManager != null || isJournalBrowser) && convertedMimeType != MediaController.MediaType.jpg && convertedMimeType != MediaController.MediaType.png)
                    continue;

                GameObject buttonHolder = Instantiate(mediaLibraryEntryPrefab, transform);
                MediumButton mediumButton = buttonHolder.GetComponentInChildren<MediumButton>();

                mediumButton.SetMediaInfo(mediaObj.name, mediaObj.identifier, convertedMimeType, mediaObj.description, mediaObj.is_public, mediaObj.owner_uuid);


                var identifier = mediaObj.identifier;
                mediumButton.genericThumbnail.sprite = thumbnails.GetThumbnail(convertedMimeType);


                // Objects without an identifier get no preview, and the generic type thumbnail set
                // above stays visible.
                if (identifier != null)
                {
                    mediumButton.GetComponentInChildren<MediaPreview>().SetIdentifier(identifier);

                }
                else
                {
                    mediumButton.GetComponentInChildren<MediaPreview>().gameObject.SetActive(false);
                }

                mediumButton.ToggleAddMediumButton(isConnected);
                mediumButton.SetConfirmDialog(confirmDialog);
                // Guests cannot change access. SetMediaInfo already hides this button unless the
                // local user owns the object.
                mediumButton.accessChangeButton.interactable = !LocalPlayer.IsGuest;

                mediumButton.gameObject.SetActive(MediaListFilter.MatchFilter(mediumButton.mediumType));

                // This comes after ToggleAddMediumButton, so in the start room a PDF's add button
                // shows even when not connected. The wall and journal branches below hide it
                // again.
                if(convertedMimeType == MediaController.MediaType.pdf && RoomController.InStartroom)
                {
                    //PDFs are allowed to be added to the Startroom
                    mediumButton.addButton.gameObject.SetActive(true);
                }

                if (mediaWallContentManager != null)
                {
                    mediumButton.addButton.gameObject.SetActive(false);
                    // mediaObj is declared inside the loop body, so each click handler captures
                    // its own object.
                    buttonHolder.GetComponent<Spaces_UI_Button>().onClick.AddListener(() =>
                    {
                        mediaWallContentManager.AddMedia(mediaObj.identifier);
                    });
                }
                else if (isJournalBrowser)
                {
                    //Select on click
                    mediumButton.addButton.gameObject.SetActive(false);
                    buttonHolder.GetComponent<Spaces_UI_Button>().onClick.AddListener(() =>
                    {
                        JournalController.Instance.SetImageContent(mediaObj.identifier);
                    });
                }
                else
                {
                    buttonHolder.GetComponent<Spaces_UI_Button>().onClick.AddListener(() =>
                    {
                        MediumEditingPopup.Instance.Show(mediaObj, GetThumbnailImage(mediumButton));
                    });
                }

                allButtons.Add(mediumButton);
            }
        }

        /// <summary>
        /// Returns a new array ordered by the current property and direction. OrderBy is stable, so
        /// equal keys keep their input order. Values not named in the switch fall through to date
        /// of change.
        /// </summary>
        public SpacesPlatformClient.MediaObject[] SortMedia(SpacesPlatformClient.MediaObject[] mediaList)
        {
            switch (sortingProperty)
            {
                case MediaSortingProperty.Name:
                    if (!sortDescending)
                    {
                        return mediaList.OrderBy(m => m.name).ToArray();
                    }
                    else
                    {
                        return mediaList.OrderByDescending(m => m.name).ToArray();
                    }

                case MediaSortingProperty.Type:
                    if (!sortDescending)
                    {
                        return mediaList.OrderBy(m => m.mime_type).ToArray();
                    }
                    else
                    {
                        return mediaList.OrderByDescending(m => m.mime_type).ToArray();
                    }

                default:
                case MediaSortingProperty.DateOfChange:
                    if (!sortDescending)
                    {
                        return mediaList.OrderBy(m => m.updated_at).ToArray();
                    }
                    else
                    {
                        return mediaList.OrderByDescending(m => m.updated_at).ToArray();
                    }
            }
        }

        public void ResetMenuView()
        {
            // The true argument lets an inactive parent ScrollRect be found. A
            // verticalNormalizedPosition of 1 puts the list at its top.
            ScrollRect scroll = GetComponentInParent<ScrollRect>(true);
            scroll.verticalNormalizedPosition = 1f;
        }

        void OnPropertyFilterChanged(int filterValue)
        {
            // Picking a different property switches to descending, and picking the same one again
            // switches to ascending. For example, going from Name to Type gives descending, while
            // choosing Name again gives ascending.
            sortDescending = sortingProperty != (MediaSortingProperty)filterValue;
            sortingProperty = (MediaSortingProperty)filterValue;
            UpdateButtonList();
        }

        void OnSortOrderChanged(bool state)
        {
            sortDescending = state;
            UpdateButtonList();
        }

        void OnOwnersipFilterChanged(int filterValue)
        {
            // Option 0 adds built-in assets; any other option shows server media only.
            showAllContents = (filterValue == 0);
            UpdateButtonList();
        }

        UnityEngine.UI.Image GetThumbnailImage(MediumButton mediumButton)
        {
            UnityEngine.UI.Image img = null;
            // GetComponentInChildren skips inactive children, so this returns null when the
            // preview was deactivated for an object without an identifier.
            if (mediumButton.GetComponentInChildren<MediaPreview>() != null)
            {
                img = mediumButton.GetComponentInChildren<MediaPreview>().GetComponent<UnityEngine.UI.Image>();
            }
            return img;
        }

        void SetStartValues()
        {
            showAllContents = false;
            // TMP_Dropdown raises onValueChanged only when the value actually changes. In that
            // case OnOwnersipFilterChanged rebuilds the list with built-ins hidden.
            ownershipDropdown.value = 1;
        }

        public void SetMediaWallContentManager(MediaWallContentManager contentManager)
        {
            // Rebuilds at once so the list switches to image-only entries whose clicks go to the
            // wall.
            mediaWallContentManager = contentManager;
            UpdateButtonList();
        }

        /// <summary>
        /// Sorting dropdown indices are cast straight to this enum, so the member order decides
        /// which option sorts by what.
        /// </summary>
        public enum MediaSortingProperty
        {
            DateOfChange,
            Name,
            Type
        }
    }
}
