/*
 * Drives the main menu canvas, where each left-side button switches the right-side area to one
 * content page, and shows the local user's names, the campus picture and which pages this user may
 * use. Every page handler first calls DisableContents, which hides all pages and popups and makes
 * the buttons interactable again, then shows its own page and makes its own button
 * non-interactable. Because AddTriggerEvents runs a callback only while its button is
 * interactable, pressing the current page's button does nothing. UpdateCI and
 * CustomizationAdjustments apply the customization settings and the user's role to the campus
 * image and button states. Opening and closing just activate or deactivate this object, which
 * raises the static opened and closed events; logout, leaving a room and invite codes go through
 * dialogs found in the scene.
 */
using System;
using Battlehub.RTCommon;
using Fusion.XR.Shared;
using Melritec.Spaces.Customization;
using TMPro;
using Melritec.Spaces.Platform;
using Melritec.Spaces.RPM;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using Melritec.Spaces.PlayerRig;
using UnityEngine.EventSystems;
using Spaces.Common;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(Canvas))]
    public class MainMenuUI : MonoBehaviour
    {
        [Header("General User Info")]

        //creates space for the display name text and the unique username as well as the profile picture button in the menu
        public TMP_Text displayNameText;
        public TMP_Text uniqueUsernameText;

        public Image userPortrait;

        [Header("Left side buttons")]

        //creates space for the menu buttons so they can be customized in the menu
        public Button button_Campus;
        public Button button_Workspaces;
        public Button button_Content;
        public Button button_Avatar;
        public Button button_MediaCenter;
        public Button button_Settings;
        public Button button_Impress;
        public Button button_Logout;
        public Button button_Leave;
        public Button button_Close_Window;
        public Button button_Close_App;
        public Button button_Enter_Code;

        [Header("Right side content")]

        //signs the contents of the menu configuraion in the workspace
        public GameObject content_Campus;
        public GameObject content_Workspaces;
        public GameObject content_LearningSpaces;
        public GameObject content_Avatar;
        public GameObject content_MediaCenter;
        public GameObject content_Settings;
        public GameObject content_Impress;

        public GameObject SaveLoadWorkspaceButtons;

        public GameObject roomEnteringPopup;
        public GameObject mediumEditingPopup;

        public Button button_CreateWorkspace;

        public GameObject vrStartButton;
        public Button touchModeButton;
        public Button desktopModeButton;
        [Space]
        public Image footerImage;
        public Image campusImage;
        public Text campusName;


        public Button iconButton_Impress;
        public Button uploadButton;

        [Header("Localization")]
        public LocalizedString logoutDialogTitle;
        public LocalizedString logoutDialogAllDevices;
        public LocalizedString logoutDialogConfirmButton;
        public LocalizedString logoutDialogCancelButton;
        public LocalizedString enterInviteCodeText;
        public LocalizedString invalidCodeText;


        /// <summary>
        /// Static, so subscribers hear every enable and disable of any menu instance, including the
        /// one caused by deactivation in Awake or by logout.
        /// </summary>
        public static event Action OnMainMenuOpened;
        public static event Action OnMainMenuClosed;
        public HotkeyManager HotkeyManager;
        /// <summary>
        /// Read on every access from the customization singleton, so it follows later changes to
        /// the loaded settings.
        /// </summary>
        public string CampusName{
            get
            {
                return Singleton<CustomizationLoader>.Instance.customizationSetting.campusName;
            }
        }

        //registers the button events and hides the menu at startup
        public void Awake()
        {
            PopulateButtonEvents();
            // Since the object is inactive from here on, Start runs only when the menu is first
            // opened, after that first OnEnable has already picked a page.
            gameObject.SetActive(false);
        }

        //opens the menu and show all it contains
        public void OnEnable()
        {
            Debug.Log("MainMenuUI OnEnable");

            // Raised before the page is chosen, so listeners see the menu open before any content
            // page is active.
            OnMainMenuOpened?.Invoke();

            //open to the avatar page if no avatar is selected yet!
            if (LocalPlayer.Instance != null &&
                (string.IsNullOrEmpty(LocalPlayer.Instance.LocalAvatarIdentifier) ||
                 string.IsNullOrEmpty(LocalPlayer.Instance.LocalUserName)))
            {
                OnButtonAvatar();
            }
            else //open to campus menu
            {
                if (Singleton<CustomizationLoader>.Instance != null &&
                    Singleton<CustomizationLoader>.Instance.customizationSetting.hasMainCampus)
                {
                    OnButtonCampus();
                }
                else if (LocalPlayer.IsGuest)
                {
                    OnButtonAvatar();
                }
                else
                {
                    OnButtonWorkpaces();
                }
            }
            
            UpdateScreen();

            //update username and identifier
            if (LocalPlayer.Instance != null)
            {
                // The argument is ignored by UpdateDisplayname, so an empty string is enough here.
                UpdateDisplayname("");
                UpdateUniqueUsername(LocalPlayer.Instance.LocalUniqueUserName);
            }
        }

        private void OnDisable()
        {
            OnMainMenuClosed?.Invoke();
        }

        //subscribes to connection and player changes
        private void Start()
        {
            // Needs an active FusionConnectionManager in the scene, because this FindObjectOfType
            // overload skips inactive objects.
            FindObjectOfType<FusionConnectionManager>().OnConnectionStatusChanged += UpdateScreen;
            // The same handler is removed again in OnDestroy.
            LocalPlayer.OnLocalDisplayNameChanged += UpdateDisplayname;
            LocalPlayer.OnLocalUniqueNameChanged += UpdateUniqueUsername;

            LocalPlayer.OnAppUserUpated += UpdateCI;

            // Applied once here because the subscription above only catches later user updates; on
            // the first open this can replace the page OnEnable chose when there is no main
            // campus.
            UpdateCI();
        }

        private void OnDestroy()
        {
            LocalPlayer.OnLocalDisplayNameChanged -= UpdateDisplayname;
            LocalPlayer.OnLocalUniqueNameChanged -= UpdateUniqueUsername;
            LocalPlayer.OnAppUserUpated -= UpdateCI;
            var connectionManager = FindObjectOfType<FusionConnectionManager>();
            // The manager may already be gone during scene teardown, so it is checked before
            // unsubscribing.
            if (connectionManager != null)
            {
                connectionManager.OnConnectionStatusChanged -= UpdateScreen;
            }

            // Cancels through the loader's token source so its work stops once the menu is
            // destroyed.
            avatarLoader.cancelTokenSource.Cancel();
        }

        //sets specific behavior to some of the buttons
        void PopulateButtonEvents()
        {
            // PointerDown entries fire on press rather than on click release, and each one is
            // gated by the button's interactable state inside AddTriggerEvents.
            AddTriggerEvents(button_Campus, EventTriggerType.PointerDown, OnButtonCampus);
            AddTriggerEvents(button_Content, EventTriggerType.PointerDown, OnButtonRooms);
            AddTriggerEvents(button_Workspaces, EventTriggerType.PointerDown, OnButtonWorkpaces);
            AddTriggerEvents(button_Avatar, EventTriggerType.PointerDown, OnButtonAvatar);
            AddTriggerEvents(button_MediaCenter, EventTriggerType.PointerDown, OnButtonMediaCenter);
            AddTriggerEvents(button_Settings, EventTriggerType.PointerDown, OnButtonSettings);
            AddTriggerEvents(button_Impress, EventTriggerType.PointerDown, OnButtonImprint);
            AddTriggerEvents(iconButton_Impress, EventTriggerType.PointerDown, OnButtonImprint);
            AddTriggerEvents(button_Close_Window, EventTriggerType.PointerDown, OnButtonClose);
            AddTriggerEvents(button_Close_App, EventTriggerType.PointerDown, CloseApp);
            AddTriggerEvents(button_Enter_Code, EventTriggerType.PointerDown, EnterCode);
            AddTriggerEvents(touchModeButton, EventTriggerType.PointerDown, () => SpacesRigManager.Instance.ActivateMobileRig());
            AddTriggerEvents(desktopModeButton, EventTriggerType.PointerDown, () => SpacesRigManager.Instance.ActivateDesktopRig());
        }

        //-> Buttons to be activated and deactivated
        void SetButtonEnabled(Button button)
        {
            // Re-enables a button and restores its look: background alpha 1, and the first child
            // image and text fully opaque white.
            button.interactable = true;
            
            Color color = button.GetComponent<Image>().color;
            color.a = 1;
            button.GetComponent<Image>().color = color;
            
            // GetComponentsInChildren lists the button's own Image first, so index 1 is the first
            // child image; the button needs at least one child Image or this index throws.
            button.GetComponentsInChildren<Image>(true)[1].color = new Color(1, 1, 1, 1);
            button.GetComponentInChildren<Text>(true).color = new Color(1, 1, 1, 1);
        }

        void SetButtonDisabled(Button button)
        {
            // The counterpart of SetButtonEnabled: the background becomes fully transparent while
            // icon and label drop to half alpha, and the button stops taking input.
            button.interactable = false;
            
            Color color = button.GetComponent<Image>().color;
            color.a = 0;
            button.GetComponent<Image>().color = color;
            
            button.GetComponentsInChildren<Image>(true)[1].color = new Color(1, 1, 1, 0.5f);
            button.GetComponentInChildren<Text>(true).color = new Color(1, 1, 1, 0.5f);
        }

        public void UpdateScreen()
        {
            // The Leave button only shows outside the start room, because leaving means going back
            // to it.
            button_Leave.gameObject.SetActive(!RoomController.InStartroom);
        }

        //let displayname appear displaynameText
        public void UpdateDisplayname(string name)
        {
            // The event's name argument is ignored; the text is always rebuilt from LocalPlayer so
            // it matches whatever GetLocalPlayerName(true) returns.
            displayNameText.text = LocalPlayer.GetLocalPlayerName(true);
        }

        //the unique username will be added in the menu
        private void UpdateUniqueUsername(string uniqueusername)
        {
            // Null or empty names become a single space rather than an empty text.
            uniqueUsernameText.text = string.IsNullOrEmpty(uniqueusername) ? " " : uniqueusername;
        }

        //-> menu buttons with events
        public void OnButtonClose()
        {
            CloseMenu();
        }
        public void OnButtonCampus()
        {
            DisableContents();
            content_Campus.SetActive(true);
            // The page's own button is made non-interactable to mark it current; DisableContents
            // restores it on the next page switch.
            button_Campus.interactable = false;
        }

        public void OnButtonRooms()
        {
            Debug.Log("MainMenuUI: OnButtonRooms");
            DisableContents();
            content_LearningSpaces.SetActive(true);
            // The save and load workspace buttons are hidden whenever the content page is shown.
            SaveLoadWorkspaceButtons.SetActive(false);
            button_Content.interactable = false;
            // Runs after the page is activated because GetComponentInChildren skips inactive
            // objects by default and would find no RoomListManager on a hidden page.
            content_LearningSpaces.GetComponentInChildren<RoomListManager>().UpdateButtonList();
        }
        public void OnButtonWorkpaces()
        {
            Debug.Log("MainMenuUI: OnButtonWorkpaces");
            DisableContents();
            content_Workspaces.SetActive(true);
            button_Workspaces.interactable = false;
        }
        public void OnButtonAvatar()
        {
            Debug.Log("MainMenuUI: OnButtonAvatar");
            DisableContents();
            content_Avatar.SetActive(true);
            button_Avatar.interactable = false;
        }
        public void OnButtonMediaCenter()
        {
            Debug.Log("MainMenuUI: OnButtonMediaCenter");
            DisableContents();
            content_MediaCenter.SetActive(true);
            button_MediaCenter.interactable = false;

            if (uploadButton)
            {
                // The upload button is only shown to users who are neither guests nor event
                // participants.
                uploadButton.gameObject.SetActive(!LocalPlayer.IsGuest && !LocalPlayer.IsEventParticipant);
            }
        }
        public void OnButtonSettings()
        {
            Debug.Log("MainMenuUI: OnButtonSettings");
            DisableContents();
            content_Settings.SetActive(true);
            button_Settings.interactable = false;

            // All three rig buttons are hidden first and only the ones matching the current rig
            // are turned back on below.
            vrStartButton.SetActive(false);

            touchModeButton.gameObject.SetActive(false);
            desktopModeButton.gameObject.SetActive(false);

            // check for the startroom condition AND disable this button if we are not in the startroom
            if (SpacesRigManager.Instance != null &&
                SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR &&
                RoomController.InStartroom)
            {
                vrStartButton.SetActive(true);
            }

            // Example: a VR rig in the start room shows both the VR start and touch mode buttons,
            // a VR rig elsewhere shows only touch mode, a Mobile rig shows only desktop mode, and
            // any other rig type shows none.
            if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR)
            {
                touchModeButton.gameObject.SetActive(true);
            }

            if (SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.Mobile)
            {
                desktopModeButton.gameObject.SetActive(true);
            }
        }
        public void OnButtonImprint()
        {
            Debug.Log("MainMenuUI: OnButtonImprint");
            DisableContents();
            content_Impress.SetActive(true);
            button_Impress.interactable = false;
        }

        //-> Campus image and CI refresh

        RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();

        private void UpdateCI()
        {
            Debug.Log("MainMenuUI: UpdateCI");
            // Without a main campus the campus button is hidden, the role adjustments are applied
            // and the menu jumps to a page, returning before any campus image is loaded.
            if (!Singleton<CustomizationLoader>.Instance.customizationSetting.hasMainCampus)
            {
                // Disable buttonCampus
                button_Campus.gameObject.SetActive(false);

                CustomizationAdjustments();

                // Move to workspace, or to the avatar page for guests
                if (LocalPlayer.IsGuest)
                {
                    OnButtonAvatar();
                }
                else
                {
                    OnButtonWorkpaces();
                }
                return;
            }

            // The organisation campus image is used only when the setting asks for it and the
            // player has a non-empty campus identifier; otherwise the customization's own image is
            // used.
            if (Singleton<CustomizationLoader>.Instance.customizationSetting.useOrgCampus && LocalPlayer.GetCampusIdentifier() != null && LocalPlayer.GetCampusIdentifier() != "")
            {
                // Load specific org camps
                string appCampusIdentifier = LocalPlayer.GetCampusIdentifier();
                Debug.Log("UpdateCI: Loading image for Campus identifier: " + appCampusIdentifier);
                // The thumbnail URL arrives asynchronously, and the callback loads that image into
                // campusImage with no fade.
                SpacesPlatformClient.instance.GetAssetBundleThumbnailURL((msg) =>
                {
                    Davinci.get().load(msg.thumbnail_url).setFadeTime(0).into(campusImage).start();
                }, null, appCampusIdentifier, 900, 500);
            }
            else
            {
                // Load default campus image
                var campusImageTexture = Singleton<CustomizationLoader>.Instance.customizationSetting.campusImage;
                if (campusImageTexture)
                {
                    // The texture must be a Texture2D for this cast; the sprite covers the whole
                    // texture with its pivot at the bottom-left corner.
                    campusImage.sprite = Sprite.Create((Texture2D)campusImageTexture, new Rect(0.0f, 0.0f, campusImageTexture.width, campusImageTexture.height), Vector2.zero, 1.0f);
                }
            }            

            CustomizationAdjustments();
        }

        /// <summary>
        /// Roles are checked in order guest, event participant, event moderator, then everyone
        /// else, so the first match wins for the workspace and content buttons.
        /// </summary>
        void CustomizationAdjustments()
        {
            //adjust the buttons if its a guest!
            if (LocalPlayer.IsGuest && !Singleton<CustomizationLoader>.Instance.customizationSetting.showWorkspacesForGuests)
            {
                SetButtonDisabled(button_Workspaces);
                SetButtonDisabled(button_Content);
            }
            else if (LocalPlayer.IsEventParticipant)
            {
                // Participants and moderators get the buttons hidden or shown instead of the
                // disabled styling used for guests.
                button_Workspaces.gameObject.SetActive(Singleton<CustomizationLoader>.Instance.customizationSetting.showWorkspacesForParticipants);
                button_Content.gameObject.SetActive(Singleton<CustomizationLoader>.Instance.customizationSetting.showContentForParticipants);
            }
            else if(LocalPlayer.IsEventModerator)
            {
                button_Workspaces.gameObject.SetActive(Singleton<CustomizationLoader>.Instance.customizationSetting.showWorkspacesForModerators);
                button_Content.gameObject.SetActive(Singleton<CustomizationLoader>.Instance.customizationSetting.showContentForModerators);
            }
            else
            {
                SetButtonEnabled(button_Workspaces);
                SetButtonEnabled(button_Content);
            }

            // The media center button is decided separately from the role chain above and only
            // depends on guest status and its own guest setting.
            if (LocalPlayer.IsGuest && !Singleton<CustomizationLoader>.Instance.customizationSetting.showMediathekForGuests)
            {
                SetButtonDisabled(button_MediaCenter);
            }
            else
            {
                SetButtonEnabled(button_MediaCenter);
            }
        }


        //-> Trigger Events
        public EventTrigger AddTriggerEvents(Selectable selectable, EventTriggerType type, UnityEngine.Events.UnityAction callback)
        {
            EventTrigger eventTrigger;
            // An existing EventTrigger is reused, so several calls for one button append several
            // entries; calling it twice with the same callback runs that callback twice per press.
            if (!selectable.gameObject.TryGetComponent(out eventTrigger))
            {
                eventTrigger = selectable.gameObject.AddComponent<EventTrigger>();
            }

            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = type;
            entry.callback.AddListener(delegate (BaseEventData x) {
                // The interactable check happens at event time, so later changes to interactable
                // take effect without rewiring the trigger.
                if (selectable.IsInteractable())
                {
                    callback();
                }
            });

            eventTrigger.triggers.Add(entry);
            // The returned trigger lets callers add more entries to the same component.
            return eventTrigger;
        }


        //-> Disable Contents
        void DisableContents()
        {
            content_Campus.SetActive(false);
            content_Workspaces.SetActive(false);
            content_LearningSpaces.SetActive(false);
            content_Avatar.SetActive(false);
            content_MediaCenter.SetActive(false);
            content_Settings.SetActive(false);
            content_Impress.SetActive(false);

            // Both popups are closed on every page switch, so none stays open over a newly shown
            // page.
            roomEnteringPopup.SetActive(false);

            mediumEditingPopup.SetActive(false);

            button_Campus.interactable = true;
            // For guests both the content and the workspace buttons follow the guest workspace
            // setting, so buttons styled as disabled for guests stay non-clickable after each page
            // switch.
            button_Content.interactable = LocalPlayer.IsGuest ? Singleton<CustomizationLoader>.Instance.customizationSetting.showWorkspacesForGuests : true;
            button_Workspaces.interactable = LocalPlayer.IsGuest ? Singleton<CustomizationLoader>.Instance.customizationSetting.showWorkspacesForGuests : true;
            button_Avatar.interactable = true;
            // Other users always get these buttons back as interactable; participants and
            // moderators are limited by the buttons being hidden instead.
            button_MediaCenter.interactable = LocalPlayer.IsGuest ? Singleton<CustomizationLoader>.Instance.customizationSetting.showMediathekForGuests : true;
            button_Settings.interactable = true;
            button_Impress.interactable = true;
            iconButton_Impress.interactable = true;
        }

        //-> Logout
        public void OnButtonLogout()
        {
            Debug.Log("OnButtonLogout");

            // Guests skip the confirmation and are logged out with allDevices set to true.
            if (LocalPlayer.IsGuest)
            {
                PerformLogoutAction(true);
                return;
            }

            var logoutDialog = FindObjectOfType<ConfirmDialog>(true);
            Debug.Log("Open Confirm Dialog");
            // The dialog's toggle value is passed to PerformLogoutAction as allDevices; the
            // confirm dialog is searched including inactive objects, so it may start hidden.
            logoutDialog.OpenToggleConfirmDialog(
                (allDevices) =>
                {
                    PerformLogoutAction(allDevices);
                },
                null,
                false,
                true,
                logoutDialogTitle.GetLocalizedString(),
                " ",
                logoutDialogAllDevices.GetLocalizedString(),
                logoutDialogConfirmButton.GetLocalizedString(),
                logoutDialogCancelButton.GetLocalizedString()
                );
        }

        //-> Leave room?
        public void OnButtonLeave()
        {
            // Searches including inactive objects, so the RoomController is found even while
            // disabled.
            FindObjectOfType<RoomController>(true).GotoStartroom();
        }

        //-> Menu to open or close
        public void OpenMenu()
        {
            // the main menu does not open while the welcome screen is shown
            if (!FindObjectOfType<WelcomeUI>(true).gameObject.activeInHierarchy)
            {
                // Activation runs OnEnable, which raises OnMainMenuOpened and chooses the starting
                // page.
                gameObject.SetActive(true);
            }
        }
        public void CloseMenu()
        {
            // Deactivation runs OnDisable, which raises OnMainMenuClosed.
            gameObject.SetActive(false);
        }

        public void EnterCampus()
        {
            RoomController.instance.EnterCampus();
        }

        //quits the application
        public static void CloseApp()
        {
            // Application.Quit has no effect inside the Unity editor.
            Application.Quit();
        }

        //opens the SPACES invitation code input and goes to specified workspace which is stored in the invitation code
        public void EnterCode()
        {
            // This lookup skips inactive objects, so the input dialog must be active in the scene.
            var inputDialog = FindObjectOfType<ModalInputDialog>();
            inputDialog.OpenInputDialog(enterInviteCodeText.GetLocalizedString(), (string enteredCode) =>
            {
                // The entered code is checked by the platform; on success the returned workspace
                // is shown in the room entering popup, and on failure a localized invalid-code
                // message is shown.
                SpacesPlatformClient.instance.CheckInviteCode((SpacesPlatformClient.ApiMessage msg) => {
                    FindObjectOfType<RoomEnteringPopup>(true).Show(msg.workspace);
                }, (string errormsg) => {
                    FindObjectOfType<global::Spaces.Common.InfoPopup>().ShowText(invalidCodeText.GetLocalizedString(), 5);
                }, enteredCode);
            });
        }

        private void PerformLogoutAction(bool allDevices)
        {
            Debug.Log("Performing Logout");
            // The welcome screen is searched including inactive objects because it is normally
            // hidden while the menu is open.
            WelcomeUI welcomeUI = FindObjectOfType<WelcomeUI>(true);
            LocalPlayer.Logout(allDevices);
            // The welcome screen is shown before the menu is hidden, and while it stays active
            // OpenMenu refuses to reopen the menu.
            welcomeUI.gameObject.SetActive(true);
            gameObject.SetActive(false);
            // After logout the player is always sent back to the start room.
            RoomController.instance.GotoStartroom();
        }

        public void OpenDataPrivacyURL()
        {
            string msg = "Möchten Sie den folgenden Link extern öffnen?\n";
            string url = Singleton<CustomizationLoader>.Instance.customizationSetting.dataAndPrivacyURL;
            // The URL from the customization settings is appended to the prompt text and only
            // opened externally when the user confirms the dialog.
            FindObjectOfType<ConfirmDialog>(true).OpenPlayerConfirmDialog(msg + url, "Abbrechen", "Öffnen", () => { Application.OpenURL(url);}, null,false, "");        
        }
    }
}
