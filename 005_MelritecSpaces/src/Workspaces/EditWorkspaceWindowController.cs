/*
 * Drives one window that switches between a template prompt and create, edit, access and
 * invite-code pages for workspaces on the Spaces Platform. Every change is sent through
 * SpacesPlatformClient.instance, and the window reacts in the success callbacks. Callers pick a
 * page with one of the Setup_ methods, which go through ShowEditPage, record the mode in editState
 * and store the workspace or template that later requests read. On the access page, user additions
 * and removals are kept as pending uuid lists measured against the server's user list, and are
 * sent only on save, followed by the public flag. Closing goes through CloseWindow, which asks for
 * confirmation only when the access page has pending changes, and then CloseEditWindow, which
 * clears access state before deactivating the object so OnDisable can reset the rest.
 */
using System.Collections.Generic;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Utils;
using Spaces.Common;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/**
 * This class controls menu elements interacting with the Spaces Platform, from
 * creating and updating data to listing and deleting entries.
 */
namespace Melritec.Spaces.Workspaces
{
    public class EditWorkspaceWindowController : MonoBehaviour
    {
        /// <summary>
        /// Which page the window shows; CloseWindow and CloseEditWindow read it to decide whether
        /// to confirm and what to clean up.
        /// </summary>
        private enum EditState { CREATE, EDIT, ACCESS, INVITE_CODE } 
        [SerializeField] private WorkspaceUIController workspaceUIController;
        [SerializeField] [Space] private GameObject promptPage;
        [SerializeField] private GameObject createPage;
        [SerializeField] private GameObject editPage;
        [SerializeField] private GameObject accessPage;
        [SerializeField] private GameObject inviteCodePage;
        [Space] 
        public TMP_Text TitleText;
        [SerializeField] private Button closeWindow;
        [SerializeField] [Space] private ConfirmDialog confirmDialog;
        [SerializeField] [Header("Create elements")] private TMP_Text templateName;
        [SerializeField] private TMP_Text templateDescription;
        [SerializeField] private TMP_InputField createWorkspaceName;
        [SerializeField] private TMP_InputField createWorkspaceDescription;
        [SerializeField] private Button createButton;
        [SerializeField] [Header("Edit elements")] private Button editWorkspaceDeleteButton;
        [SerializeField] private TMP_InputField editWorkspaceName;
        [SerializeField] private TMP_InputField editWorkspaceDescription;
        [SerializeField] private GameObject editAccessKeyDisplay;
        [SerializeField] private TMP_InputField editAccessKeyOutputField;
        [SerializeField] private Button editAccessKeyCopyButton;
        [SerializeField] private Button editButton;
        [SerializeField] [Header("Access elements")] private Button saveAccessChangesButton;
        [SerializeField] private Toggle workspacePublicToggle;
        [SerializeField] private TMP_InputField userNameSearch;
        [SerializeField] private RectTransform userSuggestionDropdownHolder;
        [SerializeField] private GameObject userSuggestionUIPrefab;
        [SerializeField] private RectTransform userListHolder;
        [SerializeField] private GameObject userListPrefab;
        [SerializeField] [Header("Invite Code elements")] private TMP_InputField inviteCodeField;
        [SerializeField] private Button generateInviteCodeButton;

        /// <summary>
        /// Set only by ShowEditPage, so it always matches the last page chosen.
        /// </summary>
        private EditState editState;

        /// <summary>
        /// Workspace the edit, access and invite-code pages act on; its identifier is read by every
        /// update, delete and invite request, and its owner_uuid by the suggestion filter.
        /// </summary>
        private Platform.SpacesPlatformClient.Workspace currentWorkspace;
        /// <summary>
        /// Template chosen for creation; CreateWorkspace reads its asset_bundle_identifier, so
        /// Setup_CreateWorkspace must run first.
        /// </summary>
        private Platform.SpacesPlatformClient.Template currentTemplate;
        /// <summary>
        /// Live suggestion elements; each repopulation destroys all of them before building new
        /// ones.
        /// </summary>
        private List<UserUIElement> userSuggestions = new List<UserUIElement>();
        /// <summary>
        /// Elements for users shown as having access, both those loaded from the server and those
        /// added in this session; duplicates are checked by uuid.
        /// </summary>
        private List<UserUIElement> currentWorkspaceUsers = new List<UserUIElement>();
        /// <summary>
        /// Pending uuids not yet sent to the server. A uuid never sits in both lists: adding one
        /// that is marked removed clears the removal, and removing one that is marked added drops
        /// the addition.
        /// </summary>
        private List<string> addedUsersToWorkspace = new List<string>();
        private List<string> removedUsersFromWorkspace = new List<string>();

        void Awake()
        {
            // Listeners are wired once here; the create button is wired separately by
            // InitCreateWorkspaceButton.
            editButton.onClick.AddListener(UpdateWorkspace);
            editWorkspaceDeleteButton.onClick.AddListener(DeleteWorkspace);
            closeWindow.onClick.AddListener(CloseWindow);
            saveAccessChangesButton.onClick.AddListener(UpdateWorkspaceAccess);

            // Selecting the name or description field opens the scene's ModalInputDialog, if there
            // is one, seeded with the current text; the entered value comes back through
            // SetWorkspaceName or SetWorkspaceDescription. With no dialog in the scene, the
            // selection does nothing.
            editWorkspaceName.onSelect.AddListener((a) => { FindObjectOfType<ModalInputDialog>()?.OpenInputDialog("Workspace name", SetWorkspaceName, null, editWorkspaceName.text); });
            editWorkspaceDescription.onSelect.AddListener((a) => { FindObjectOfType<ModalInputDialog>()?.OpenInputDialog("Workspace description", SetWorkspaceDescription, null, editWorkspaceDescription.text); });

            // Every change to the search text triggers a new user lookup.
            userNameSearch.onValueChanged.AddListener(RequestUserSuggestions);
            // Hotkeys and rig are disabled while the search field has focus and enabled again when
            // it loses focus.
            userNameSearch.onSelect.AddListener((a) => { HotkeyManager.Instance.DisableHotkeysAndRig();});
            userNameSearch.onDeselect.AddListener((a) => { HotkeyManager.Instance.EnableHotkeysAndRig();});
            
            generateInviteCodeButton.onClick.AddListener(() =>
            {
                // Requests a code for the current workspace and, on success, shows the invite-code
                // page with the workspace the server returns; failures have no handler.
                Platform.SpacesPlatformClient.instance.GenerateInviteCode(msg =>
                {
                    Setup_InviteCode(msg.workspace);
                }, null, currentWorkspace.identifier);
            });
        }


        private void OnDisable()
        {
            // Deactivation returns the window to the create page and drops the stored workspace,
            // template and edit texts, so the next Setup_ call starts fresh. editState becomes
            // CREATE here, which is why CloseEditWindow does its access cleanup before
            // deactivating.
            ShowEditPage(false, EditState.CREATE);
            currentWorkspace = null;
            currentTemplate = null;
            editWorkspaceName.text = "";
            editWorkspaceDescription.text = "";
        }

        public void InitCreateWorkspaceButton()
        {
            createButton.onClick.AddListener(CreateWorkspace);
        }

        public void ShowPrompt()
        {
            // Shows the prompt page with CREATE recorded as the state and the close button hidden.
            ShowEditPage(true);
        }
        
        /// <summary>
        /// Each state page is active only when its state matches and the prompt is off, and the
        /// close button is hidden while the prompt shows. Example: ShowEditPage(false,
        /// EditState.ACCESS) turns off the prompt, leaves only the access page on among the state
        /// pages, sets editState to ACCESS and shows the close button.
        /// </summary>
        private void ShowEditPage(bool showPrompt, EditState state = EditState.CREATE)
        {
            promptPage.SetActive(showPrompt);
            createPage.SetActive(state == EditState.CREATE && showPrompt == false);
            editPage.SetActive(state == EditState.EDIT && showPrompt == false);
            accessPage.SetActive(state == EditState.ACCESS && showPrompt == false);
            inviteCodePage.SetActive(state == EditState.INVITE_CODE);
            editState = state;
            closeWindow.gameObject.SetActive(!showPrompt);
        }


        /**
         * Setup the editable fields for a new Workspace.
         */
        public void Setup_CreateWorkspace(Platform.SpacesPlatformClient.Template template)
        {
            // ShowEditPage turns the close button on, so it is hidden again below; the create page
            // offers no close button.
            ShowEditPage(false, EditState.CREATE);
            currentTemplate = template;

            closeWindow.gameObject.SetActive(false);
            workspacePublicToggle.gameObject.SetActive(false);

            templateName.text = currentTemplate.name;
            // An empty template description becomes a single space through EnsureTMPTextUpdate.
            templateDescription.text = EnsureTMPTextUpdate(currentTemplate.description);
        }
        /**
         * Setup the access fields and user list for an existing Workspace.
         */
        public void Setup_AccessWorkspace(Platform.SpacesPlatformClient.Workspace workspace, Platform.SpacesPlatformClient.AppUser[] accessUsers)
        {
            // Server users go into the visible list only, not into the pending lists, so loading
            // them leaves no unsaved changes; removing one later marks it for removal. Elements
            // from a previous access session are cleared by CloseEditWindow, not here.
            ShowEditPage(false, EditState.ACCESS);
            currentWorkspace = workspace;
            
            workspacePublicToggle.gameObject.SetActive(true);
            // SetIsOnWithoutNotify keeps the toggle's listeners from firing while the stored value
            // is loaded.
            workspacePublicToggle.SetIsOnWithoutNotify(workspace.is_public);
            
            for (int i = 0; i < accessUsers.Length; i++)
            {
                UserUIElement accessUser = CreateUserUIElement(accessUsers[i]);
                currentWorkspaceUsers.Add(accessUser);
            }
        }

        /// <summary>
        /// Each call starts its own FindUsers request. An empty search clears the suggestions
        /// instead of querying, and a failed request clears them too.
        /// </summary>
        void RequestUserSuggestions(string letters)
        {
            if (string.IsNullOrEmpty(letters))
            {
                PopulateUserSuggestions(null);
                return;
            }
            Platform.SpacesPlatformClient.instance.FindUsers(msg =>
                {
                    PopulateUserSuggestions(msg.app_users);
                }, msg =>
                {
                    PopulateUserSuggestions(null);
                }, letters
            );
        }

        /** 
         * Populate the suggestion box with users in the database.
         */
        void PopulateUserSuggestions(Platform.SpacesPlatformClient.AppUser[] userInfos)
        {
            // Old suggestions are destroyed first, so a null argument just empties the dropdown,
            // without a placeholder.
            foreach (UserUIElement user in userSuggestions)
            {
                Destroy(user.gameObject);
            }
            userSuggestions.Clear();

            if (userInfos == null)
            { 
                return; 
            }

            for (int i = 0; i < userInfos.Length; i++)
            {
                // The limit counts raw results, not shown ones: within the first five results the
                // owner and users already listed are skipped, so fewer than five may appear.
                if (i >= 5)
                {
                    break;
                }
                
                // do not add the owner as a suggestion
                if (userInfos[i].uuid == currentWorkspace.owner_uuid) { continue; }
                
                // do not add already added users as suggestions
                if (currentWorkspaceUsers.Find(x => x.UserInfo.uuid == userInfos[i].uuid)) { continue; }
                
                
                // Each suggestion's button adds that user; the variable is declared inside the
                // loop, so each listener captures its own element.
                UserUIElement suggestion = Instantiate<GameObject>(userSuggestionUIPrefab, userSuggestionDropdownHolder).GetComponent<UserUIElement>();
                suggestion.SetUserInfo(userInfos[i]);
                suggestion.GetComponentInChildren<Button>().onClick.AddListener(() => { AddUserFromDropdown(suggestion); });
                userSuggestions.Add(suggestion);
            }

            // generate a placeholder entry for the case, that there are no results
            if (userSuggestions.Count == 0)
            {
                // Reached when the results were an empty array or were all filtered out, never for
                // null; the placeholder's button is disabled so it cannot be added.
                UserUIElement suggestion = Instantiate<GameObject>(userSuggestionUIPrefab, userSuggestionDropdownHolder).GetComponent<UserUIElement>();
                suggestion.SetUserInfo(new Platform.SpacesPlatformClient.AppUser { username = "Keine Treffer" });
                suggestion.GetComponentInChildren<Button>().interactable = false;
                userSuggestions.Add(suggestion);
            }
        }

        /**
         * Add a user entry to the user list.
         */
        void AddUserFromDropdown(UserUIElement user)
        {
            // Entry point for a suggestion button; the dropdown is emptied so the chosen user no
            // longer appears in it.
            AddUserToSharedAccess(user);
            PopulateUserSuggestions(null);
        }

        /**
         * Add a user entry to the list of users with shared access to the workspace.
         */
        void AddUserToSharedAccess(UserUIElement user)
        {
            // Adds the user, empties the dropdown and clears the search text so the next search
            // starts blank.
            AddUserToWorkspace(user.UserInfo);
            PopulateUserSuggestions(null);
            userNameSearch.text = "";
        }

        /// <summary>
        /// Example: an existing user B removed earlier gives removed [B]; adding B back empties
        /// removed and leaves added unchanged, so no request is needed. A new user C instead gives
        /// added [C]. A uuid already in the visible list returns early with no change.
        /// </summary>
        void AddUserToWorkspace(Platform.SpacesPlatformClient.AppUser user)
        {
            // do not add if the user already exists in the list
            if (currentWorkspaceUsers.Find(x => x.UserInfo.uuid == user.uuid) != null) { return; }

            UserUIElement newUser = CreateUserUIElement(user);
            currentWorkspaceUsers.Add(newUser);

            // handle workspace access management
            if (removedUsersFromWorkspace.Contains(user.uuid))
            {
                // revert removal
                removedUsersFromWorkspace.Remove(user.uuid);
            }
            else
            {
                // add to added users list, unless already added
                if (!addedUsersToWorkspace.Contains(user.uuid)) { addedUsersToWorkspace.Add(user.uuid); }
            }
        }

        /// <summary>
        /// Called by the remove button of each list element. Example: C added and then removed
        /// leaves added empty and sends nothing, while an existing user B removed gives removed
        /// [B]. The element is destroyed at the end in both cases.
        /// </summary>
        public void RemoveUserFromWorkspace(UserUIElement user)
        {
            // remove user from list in ui
            if(currentWorkspaceUsers.Contains(user)) { currentWorkspaceUsers.Remove(user); }

            // handle workspace access management
            if(addedUsersToWorkspace.Contains(user.UserInfo.uuid))
            {
                // this user was added and is now removed again. Nothing to do on the backend
                addedUsersToWorkspace.Remove(user.UserInfo.uuid);
            }
            else
            {
                // mark given users for removal
                if(!removedUsersFromWorkspace.Contains(user.UserInfo.uuid)) { removedUsersFromWorkspace.Add(user.UserInfo.uuid); }
            }

            // remove ui element
            DeleteUserUIElement(user);
        }

        // for A) creating user list selection from dropdown and B) user entries added from the database
        private UserUIElement CreateUserUIElement(Platform.SpacesPlatformClient.AppUser user)
        {
            // List entries are children of userListHolder, and each entry's button calls
            // RemoveUserFromWorkspace with that entry.
            UserUIElement addUser = Instantiate<GameObject>(userListPrefab, userListHolder).GetComponent<UserUIElement>();
            addUser.SetUserInfo(user);
            addUser.GetComponentInChildren<Button>().onClick.AddListener(() => { RemoveUserFromWorkspace(addUser); });
            return addUser;
        }

        /// <summary>
        /// Only destroys the GameObject; callers take it out of currentWorkspaceUsers themselves.
        /// </summary>
        private void DeleteUserUIElement(UserUIElement user)
        {
            Destroy(user.gameObject);
        }

        /**
         * Setup the editable fields for an existing Workspace.
         */
        public void Setup_EditWorkspace(Platform.SpacesPlatformClient.Workspace workspace)
        {
            // Shows the close and delete buttons, hides the public toggle and blanks the template
            // labels with a single space.
            ShowEditPage(false, EditState.EDIT);
            currentWorkspace = workspace;

            closeWindow.gameObject.SetActive(true);
            editWorkspaceDeleteButton.gameObject.SetActive(true);
            workspacePublicToggle.gameObject.SetActive(false);

            templateName.text = " ";
            templateDescription.text = " ";
            
            // display access key if any
            if(!string.IsNullOrEmpty(currentWorkspace.asset_bundle_access_key)) {
                // The access key field and copy button appear only when the workspace has a
                // non-empty asset_bundle_access_key.
                editAccessKeyDisplay.SetActive(true);
                editAccessKeyOutputField.text = currentWorkspace.asset_bundle_access_key;
                editAccessKeyCopyButton.gameObject.SetActive(true);
            } else {
                editAccessKeyDisplay.SetActive(false);
                editAccessKeyCopyButton.gameObject.SetActive(false);
            }
            
            // These fields are what UpdateWorkspace sends, and values entered in the input dialog
            // are written back here.
            editWorkspaceName.text = currentWorkspace.name;
            editWorkspaceDescription.text = currentWorkspace.description;

        }


        /**
         * Send a request to delete a given Workspace from the Spaces Platform.
         */
        public void DeleteWorkspace()
        {
            // Asks for confirmation first; only the confirm action sends the delete for
            // currentWorkspace, and cancelling does nothing.
            confirmDialog.OpenObjectConfirmDialog("Möchten Sie den Workspace löschen?", "Abbruch", "Ja",
                () =>
                {
                    DeleteWorksapce(currentWorkspace.identifier);
                }, null);
        }

        /// <summary>
        /// Callback of the name input dialog; an empty entry is stored as a single space.
        /// </summary>
        private void SetWorkspaceName(string name)
        {
            editWorkspaceName.text = EnsureTMPTextUpdate(name);
        }
        private void SetWorkspaceDescription(string description)
        {
            editWorkspaceDescription.text = EnsureTMPTextUpdate(description);
        }

        // Ensures that the triggering of the update of mesh data on scale change is triggered
        // however, neccesary
        private string EnsureTMPTextUpdate(string text)
        {
            // Example: "" becomes " " and "Lab" is returned unchanged; a null text is returned as
            // null.
            if (text == "")
                return " ";
            return text;
        }

        /**
         * Send a request to create a new Workspace to the Spaces Platform.
         */
        public void CreateWorkspace()
        {
            // Event participants get a permission popup and no request is sent.
            if (LocalPlayer.IsEventParticipant)
            {
                Debug.Log("Event Participants are not allowed to add media objects.");
                FindObjectOfType<InfoPopup>()?.ShowText("permission denied", 5);
                return;
            }
            // Reads the create input fields and the current template; on success the workspace
            // page opens filtered to PRIVATE, and failures have no handler.
            Platform.SpacesPlatformClient.instance.CreateWorkspace(msg =>
                {
                    workspaceUIController.OpenWorkspacePage(WorkspaceUIController.FilterType.PRIVATE);
                }, null,
                createWorkspaceName.text,
                createWorkspaceDescription.text,
                currentTemplate.asset_bundle_identifier
            );
        }

        /**
         * Send a request to update the editable fields of a Workspace to the Spaces Platform.
         */
        public void UpdateWorkspace()
        {
            // Sends the edited name and description for currentWorkspace. On success the room
            // popup shows the new texts, read from the fields when the response arrives, and the
            // workspace page opens with its default filter.
            Platform.SpacesPlatformClient.instance.UpdateWorkspace(msg =>
                {
                    RoomEnteringPopup.Instance.roomName.text = EnsureTMPTextUpdate(editWorkspaceName.text);
                    RoomEnteringPopup.Instance.roomDescription.text =  EnsureTMPTextUpdate(editWorkspaceDescription.text);

                    workspaceUIController.OpenWorkspacePage();
                }, null,
                currentWorkspace.identifier,
                editWorkspaceName.text,
                editWorkspaceDescription.text
            );
        }

        /**
         * Upadte the fields, related to making a Workspace private.
         */
        public void UpdateWorkspaceAccess()
        {
            // build list of users added manually
            string[] addedUsers = null;
            // Pending lists are copied into arrays, and each array stays null when its list is
            // empty, so the request only carries the lists that changed.
            if (addedUsersToWorkspace.Count > 0)
            {
                addedUsers = new string[addedUsersToWorkspace.Count];
                for (int i = 0; i < addedUsersToWorkspace.Count; i++)
                {
                    addedUsers[i] = addedUsersToWorkspace[i];
                }
            }

            // build list of users removed manually
            string[] removedUsers = null;
            if (removedUsersFromWorkspace.Count > 0)
            {
                removedUsers = new string[removedUsersFromWorkspace.Count];
                for (int i = 0; i < removedUsersFromWorkspace.Count; i++)
                {
                    removedUsers[i] = removedUsersFromWorkspace[i];
                }
            }

            // update workspace access
            if (addedUsers != null || removedUsers != null)
            {
                // Access changes go first, and the public flag is saved only after they succeed;
                // with no pending users the flag is saved directly. Example: added [C] and removed
                // empty send ["C"] and null, then the flag.
                Platform.SpacesPlatformClient.instance.UpdateWorkspaceAccess(msg =>
                    { 
                        SaveWorkspaceSettings();
                    },
                    null, 
                    currentWorkspace.identifier,
                    addedUsers,
                    removedUsers
                );
            }
            else
            {
                SaveWorkspaceSettings();
            }

            // update workspace
            void SaveWorkspaceSettings()
            {
            // Sends only isPublic from the toggle for currentWorkspace; a failure has no handler
            // and leaves the pending lists as they are.
            Platform.SpacesPlatformClient.instance.UpdateWorkspace(
                msg =>
                {
                    // server was updated successfully - also reset local changes
                    addedUsersToWorkspace.Clear();
                    // The lists are cleared before CloseWindow so AreChangesUnsaved returns false
                    // and the window closes without a confirmation dialog.
                    removedUsersFromWorkspace.Clear();
                    
                    CloseWindow();
                },
                null,
                currentWorkspace.identifier,
                isPublic: workspacePublicToggle.isOn
            );
            }
        }

        
        // invite code
        public void Setup_InviteCode(Platform.SpacesPlatformClient.Workspace workspace)
        {
            // Also serves as the success callback of the generate button wired in Awake, which
            // refreshes the field with the new code.
            ShowEditPage(false, EditState.INVITE_CODE);
            currentWorkspace = workspace;

            closeWindow.gameObject.SetActive(true);
            // A null or empty invite code is shown as a single space.
            inviteCodeField.text = (currentWorkspace.invite_code != null && currentWorkspace.invite_code.Length > 0) ? currentWorkspace.invite_code : " ";
        }
        
        /**
         * Request to close the edit workspace window. Asks before closing, if there are
         * unsaved changes in the window.
         */
        public void CloseWindow()
        {
            // Only the access page can hold unsaved changes, and other pages close at once. When
            // there are pending changes, a confirm dialog decides, and cancelling keeps the window
            // open.
            if (editState == EditState.ACCESS)
            {
                if (AreChangesUnsaved())
                {
                    confirmDialog.OpenObjectConfirmDialog("Sie haben ungespeicherte Änderungen. Trotzdem schließen?", "Abbruch", "Schließen",
                        () =>
                        {
                            CloseEditWindow();
                        }, null);
                    return;
                }
                else
                {
                    CloseEditWindow();
                }
            }
            else
            {
                CloseEditWindow();
            }
        }

        /// <summary>
        /// Only the two pending user lists count as unsaved changes.
        /// </summary>
        private bool AreChangesUnsaved()
        {
            if (addedUsersToWorkspace.Count > 0 || removedUsersFromWorkspace.Count > 0)
            {
                return true;
            }
            return false;
        }

        /**
         * Send a delete request.
         */
        private void DeleteWorksapce(string id)
        {
            // On success the edit window closes, the room popup closes, and the workspace page
            // reopens filtered to PRIVATE; failures have no handler.
            Platform.SpacesPlatformClient.instance.DeleteWorkspace(msg =>
            {
                CloseWindow();
                RoomEnteringPopup.Instance.Close();
                workspaceUIController.OpenWorkspacePage(WorkspaceUIController.FilterType.PRIVATE);
            }, null, id);
        }

        private void CloseEditWindow()
        {
            // Access cleanup destroys the user list, drops pending changes and empties the
            // suggestions and search field, so a later Setup_AccessWorkspace starts from an empty
            // list. CREATE and EDIT need nothing extra because OnDisable resets them.
            switch (editState)
            {
                case EditState.ACCESS:
                    foreach (UserUIElement e in currentWorkspaceUsers)
                    {
                        DeleteUserUIElement(e);
                    }
                    currentWorkspaceUsers.Clear();
                    addedUsersToWorkspace.Clear();
                    removedUsersFromWorkspace.Clear();
                    PopulateUserSuggestions(null);
                    userNameSearch.text = "";
                    break;
                case EditState.CREATE:
                    break;
                case EditState.EDIT:
                    break;
            }
            // Deactivation runs OnDisable, which resets the page state and the stored workspace.
            gameObject.SetActive(false);
        }
    }
}
