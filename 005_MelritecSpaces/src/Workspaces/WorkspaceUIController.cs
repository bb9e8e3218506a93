/*
 * This drives the workspace browser, which has a filtered, sortable list of workspaces, a template
 * page for creating a workspace, and an optional edit window. Enabling it picks a filter from the
 * player's role and opens the workspace page. Each filter tab sets activeFilter, updates the tab
 * visuals and asks SpacesPlatformClient for the list. The asynchronous response then rebuilds the
 * entries: old entries are destroyed, the list is sorted, the filter is applied on the client, and
 * new entries are instantiated. The template page and the edit actions use the same pattern: a
 * platform query, then a callback that fills the UI or hands the data to
 * EditWorkspaceWindowController.
 */
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Platform;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Melritec.Spaces.Workspaces
{
    public class WorkspaceUIController : MonoBehaviour
    {
        /// <summary>
        /// Chooses which workspaces are listed. SHARED also changes the platform query itself.
        /// </summary>
        public enum FilterType {
            PUBLIC,
            SHARED,
            PRIVATE
        }

        [System.Serializable]
        public class FilterButton
        {
            public Button filterButton;
            public GameObject buttonUnderscore;
            public FilterType filterType = FilterType.PRIVATE;
        }

        public enum WorkspaceSortingProperty
        {
            DateOfChange,
            Name,
        }


        [Header("General")]
        [SerializeField] GameObject workspacePage;

        [SerializeField] GameObject templatePage;

        [SerializeField] GameObject editWindow;

        /// <summary>
        /// Looked up with GetComponent on every access. It is null when no edit window is assigned,
        /// and every caller checks for that.
        /// </summary>
        public EditWorkspaceWindowController EditController => editWindow != null ? editWindow.GetComponent<EditWorkspaceWindowController>() : null;

        [Header("Workspace Page")]
        #region FilterButtons
        [SerializeField] FilterButton publicFilter;
        [SerializeField] FilterButton sharedFilter;
        [SerializeField] FilterButton privateFilter;

        List<FilterButton> filterButtons;

        /// <summary>
        /// Built on first access, in the order public, shared, private. UpdateFilterButtons uses it
        /// to walk all three tabs.
        /// </summary>
        List<FilterButton> FilterButtons
        {
            get
            {
                if (filterButtons == null)
                {
                    filterButtons = new List<FilterButton>() {
                        publicFilter,
                        sharedFilter,
                        privateFilter,
                    };
                }
                return filterButtons;
            }
        }

        /// <summary>
        /// Remembered between page openings. OpenWorkspacePage() reuses it, and
        /// CreateWorkspaceButtons reads it when the server response arrives, not when the request
        /// was sent.
        /// </summary>
        FilterType activeFilter;

        #endregion

        #region Sorting
        [SerializeField, Space]
        bool sortDescending = true;

        [SerializeField]
        WorkspaceSortingProperty sortingProperty;
        [SerializeField]
        TMP_Dropdown sortingDropdown;
        [SerializeField]
        Toggle sortOrderToggle;

        #endregion

        #region Buttons

        [Space]
        [SerializeField]
        Button createWorkspaceButton;
        #endregion

        [Space]
        [SerializeField]
        GameObject workspaceListEntryPrefab;
        [SerializeField]
        Transform workspacesHolder;

        List<WorkspaceListEntry> workspaceListEntries = new List<WorkspaceListEntry>();

        [Space]
        [SerializeField]
        GameObject templateButtonPrefab;
        [SerializeField]
        GameObject templateButtonPrefabCustomWorkspace;
        [SerializeField]
        Transform templatesHolder;

        List<TemplateButton> templateButtons = new List<TemplateButton>();

        TemplateButton selectedTemplateButton;

        PortalSettings portalSettings;

        /// <summary>
        /// The listeners added here are removed again in OnDestroy.
        /// </summary>
        public void Awake()
        {
            if(sortingDropdown){
                sortingDropdown.onValueChanged.AddListener(OnPropertyFilterChanged);
            }
            if(sortOrderToggle){
                sortOrderToggle.onValueChanged.AddListener(OnSortOrderChanged);
            }
            if (EditController != null)
                EditController.InitCreateWorkspaceButton();
        }

        public void OnDestroy()
        {
            if(sortingDropdown){
                sortingDropdown.onValueChanged.RemoveListener(OnPropertyFilterChanged);
            }
            if(sortOrderToggle){
                sortOrderToggle.onValueChanged.RemoveListener(OnSortOrderChanged);
            }
        }

        void OnEnable()
        {
            // Guests start on the public list and everyone else on their private list. Guests and
            // event participants cannot create workspaces.
            if (LocalPlayer.IsGuest)
            {
                activeFilter = FilterType.PUBLIC;
            }
            else
            {
                activeFilter = FilterType.PRIVATE;
            }
            createWorkspaceButton.interactable = !LocalPlayer.IsGuest && !LocalPlayer.IsEventParticipant;
            OpenWorkspacePage(activeFilter);
        }

        public void OpenWorkspacePage()
        {
            OpenWorkspacePage(activeFilter);
        }

        public void OpenWorkspacePage(FilterType filter)
        {
            workspacePage.SetActive(true);
            templatePage.SetActive(false);

            if (editWindow != null)
            {
                editWindow.SetActive(false);
            }

            // Every FilterType value has its own case, so the default branch refreshes nothing.
            switch (filter)
            {
                default:
                    break;
                case FilterType.PUBLIC:
                    ShowPublicWorkspaces();
                    break;
                case FilterType.SHARED:
                    ShowSharedWorkspaces();
                    break;
                case FilterType.PRIVATE:
                    ShowPrivateWorkspaces();
                    break;
            }
        }

        /// <summary>
        /// The previous selection is cleared before the list is rebuilt, because FillTemplateList
        /// destroys the old buttons.
        /// </summary>
        public void OpenTemplatePage()
        {
            workspacePage.SetActive(false);
            templatePage.SetActive(true);

            if (editWindow != null)
            {
                editWindow.SetActive(true);
            }

            if (EditController != null)
                EditController.ShowPrompt();

            // Deselect template
            selectedTemplateButton = null;

            // update template page
            FillTemplateList();
        }

        public void ShowPublicWorkspaces()
        {
            activeFilter = FilterType.PUBLIC;

            UpdateFilterButtons(publicFilter);

            FillWorkspaceList();
        }

        public void ShowSharedWorkspaces()
        {
            activeFilter = FilterType.SHARED;

            UpdateFilterButtons(sharedFilter);

            FillWorkspaceList();
        }

        public void ShowPrivateWorkspaces()
        {
            activeFilter = FilterType.PRIVATE;

            UpdateFilterButtons(privateFilter);

            FillWorkspaceList();
        }

        /// <summary>
        /// Tabs are compared by reference. The selected tab is made non-interactable and shows its
        /// underscore, while the others become clickable again with the underscore hidden.
        /// </summary>
        private void UpdateFilterButtons(FilterButton selectedButton)
        {
            foreach(FilterButton button in FilterButtons)
            {
                if (button != selectedButton)
                {
                    button.filterButton.interactable = true;
                    button.buttonUnderscore.SetActive(false);
                }
                else
                {
                    button.filterButton.interactable = false;
                    button.buttonUnderscore.SetActive(true);
                }
            }
        }

        void FillWorkspaceList()
        {
            if (SpacesPlatformClient.instance == null)
            {
                Debug.LogError("SpacesPlatformClient not initialized, abort query FillWorkspaceList.");
                return;
            }

            // The last argument asks for shared workspaces only while the SHARED tab is active. No
            // error callback is passed, so a failed query leaves the old entries in place.
            SpacesPlatformClient.instance.GetWorkspaceList(
                msg => { CreateWorkspaceButtons(msg.workspaces); }, null,
                activeFilter == FilterType.SHARED);
        }

        void FillTemplateList()
        {
            if (SpacesPlatformClient.instance == null)
            {
                Debug.LogError("SpacesPlatformClient not initialized, abort query FillTemplateList.");
                return;
            }

            SpacesPlatformClient.instance.GetTemplateList(
                msg => { CreateTemplateButtons(msg.templates); }, null);
        }

        /// <summary>
        /// The previously selected button is deselected before the new one is marked, so at most
        /// one template is shown as selected. The chosen template is then passed to the edit window
        /// for workspace creation.
        /// </summary>
        private void SelectTemplate(TemplateButton selectedButton)
        {
            // Set button state
            selectedTemplateButton?.Select(false);
            selectedTemplateButton = selectedButton;
            selectedTemplateButton?.Select(true);

            if (EditController != null)
                EditController.Setup_CreateWorkspace(selectedButton.Template);
        }

        /// <summary>
        /// The public Edit* methods share one fetch of the single workspace and differ only in
        /// which setup method of the edit window receives the result.
        /// </summary>
        public void EditWorkspace(string workspaceID)
        {
           
            if (EditController != null)
                EditWorkspace(workspaceID, msg =>
                 {
                     EditController.Setup_EditWorkspace(msg.workspace);
                 });
        }

        public void EditAccessWorkspace(string workspaceID)
        {
            if (EditController != null)

                EditWorkspace(workspaceID, msg =>
                {
                    EditController.Setup_AccessWorkspace(msg.workspace, msg.app_users);
                });
        }

        public void EditInviteCodeWorkspace(string workspaceID)
        {
            if(EditController != null)
                EditWorkspace(workspaceID, msg => {
                    EditController.Setup_InviteCode(msg.workspace);
                });
        }

        /// <summary>
        /// When the response arrives, this opens the edit window and sets its title to the
        /// workspace name before it runs the caller's setup. When the client is missing, the error
        /// names the callback's method.
        /// </summary>
        void EditWorkspace(string workspaceID, System.Action<SpacesPlatformClient.ApiMessage> editCallback)
        {
            if (SpacesPlatformClient.instance == null)
            {
                Debug.LogError($"SpacesPlatformClient not initialized, abort query {editCallback.Method.Name}.");
                return;
            }

            SpacesPlatformClient.instance.GetSingleWorkspaceInfo(msg => {
                if (editWindow != null)
                {
                    editWindow.SetActive(true);
                }

                if (EditController != null)
                    EditController.TitleText.text = msg.workspace.name;

                editCallback(msg);
            }, null, workspaceID);
        }

        /// <summary>
        /// Old entries are destroyed before new ones are added, so repeated refreshes never stack
        /// entries.
        /// </summary>
        void CreateWorkspaceButtons(Workspace[] workspaces)
        {
            // delete all old buttons
            if (workspaceListEntries.Count > 0)
            {
                foreach (WorkspaceListEntry entry in workspaceListEntries)
                {
                    Destroy(entry.gameObject);
                }

                workspaceListEntries.Clear();
            }

            if(workspaces.Length>0)
            {
                Workspace[] workspaceArray = SortWorkspaces(workspaces);

                foreach (Workspace workspace in workspaceArray)
                {
                    // The client-side filter works like this: PUBLIC keeps only workspaces with
                    // is_public set, PRIVATE keeps only those owned by the local user, and SHARED
                    // keeps everything the query returned. For example, with one public workspace
                    // owned by someone else and one private workspace owned by the local user,
                    // PUBLIC shows only the first and PRIVATE only the second.
                    if ((activeFilter == FilterType.PUBLIC && workspace.is_public == true) ||
                        (activeFilter == FilterType.PRIVATE && workspace.owner_uuid == LocalPlayer.LocalUserUuid) ||
                        activeFilter == FilterType.SHARED)
                    {

                        WorkspaceListEntry entry =  Instantiate(workspaceListEntryPrefab,
                            workspacesHolder).GetComponent<WorkspaceListEntry>();

                        // The click action is fixed when the entry is created. With portal
                        // settings, clicking assigns the workspace to the portal. Without them,
                        // clicking opens the room-entering popup. The lambda reads entry.Workspace
                        // when it is clicked.
                        if (portalSettings != null)
                        {
                            entry.Setup(workspace,
                                () => { portalSettings.SetWorkspace(entry.Workspace); });
                        }
                        else
                        {
                            entry.Setup(workspace,
                                () => { RoomEnteringPopup.Instance.Show(entry.Workspace, entry.WorkspaceThumbnail); });
                        }

                        workspaceListEntries.Add(entry);
                    }
                }
            }

            LayoutRebuilder.MarkLayoutForRebuild(workspacesHolder.GetComponent<RectTransform>());
        }


        void CreateTemplateButtons(Template[] templates)
        {
            // delete all old buttons
            if (templateButtons.Count > 0)
            {
                foreach (TemplateButton button in templateButtons)
                {
                    Destroy(button.gameObject);
                }

                templateButtons.Clear();
            }

            // create all new buttons
            if(templates.Length>0)
            {
                foreach (Template template in templates)
                {
                    TemplateButton button = Instantiate(templateButtonPrefab, templatesHolder).GetComponent<TemplateButton>();
                    button.SetupTemplateButtons(template, () => { SelectTemplate(button); });
                    button.GetComponentInChildren<AssetBundlePreview>().SetIdentifier(template.asset_bundle_identifier);
                    templateButtons.Add(button);
                }
            }

            // A "Custom" template button is always added last, even when the server returns no
            // templates.
            TemplateButton cbutton = Instantiate(templateButtonPrefabCustomWorkspace, templatesHolder).GetComponent<TemplateButton>();
            Template template_custom = new Template();
            template_custom.name = "Custom";
            template_custom.asset_bundle_identifier = "custom";
            template_custom.description = "Upload your own Unity scene";
            cbutton.SetupTemplateButtons(template_custom, () => { SelectTemplate(cbutton); });
            cbutton.GetComponentInChildren<AssetBundlePreview>().SetIdentifier(template_custom.asset_bundle_identifier);
            templateButtons.Add(cbutton);

            LayoutRebuilder.MarkLayoutForRebuild(workspacesHolder.GetComponent<RectTransform>());
        }

        /// <summary>
        /// The dropdown index is cast straight to the enum, so the dropdown options must follow the
        /// enum order: 0 is DateOfChange and 1 is Name. Switching to a different property resets
        /// the order to descending. For example, going from DateOfChange (0) to Name (1) gives 0 !=
        /// 1, which is true, so the list is descending. Reselecting the same property gives
        /// ascending. The page is then reopened, which queries the list again and sorts it again.
        /// </summary>
        void OnPropertyFilterChanged(int filterValue)
        {
            sortDescending = sortingProperty != (WorkspaceSortingProperty)filterValue;
            sortingProperty = (WorkspaceSortingProperty)filterValue;
            OpenWorkspacePage();
        }

        void OnSortOrderChanged(bool state)
        {
            // A toggle that is on means descending order. Reopening the page fetches and sorts the
            // list again.
            sortDescending = state;
            OpenWorkspacePage();
        }

        /// <summary>
        /// Returns a new sorted array. DateOfChange, and any other value, falls to the default
        /// branch and sorts by updated_at. Name sorts by the name string using the default
        /// comparer.
        /// </summary>
        public Workspace[] SortWorkspaces(Workspace[] workspaceList)
        {
            switch (sortingProperty)
            {
                default:
                    return sortDescending ? 
                        workspaceList.OrderByDescending(w=> w.updated_at).ToArray() : 
                        workspaceList.OrderBy(w=> w.updated_at).ToArray();
                
                case WorkspaceSortingProperty.Name:
                    return sortDescending ?
                        workspaceList.OrderByDescending(w=> w.name).ToArray() : 
                        workspaceList.OrderBy(w => w.name).ToArray();
            }
        }
        
        /// <summary>
        /// Only entries created after this call use the portal action, because each entry's click
        /// action is chosen when it is built.
        /// </summary>
        public void SetPortalSettings(PortalSettings portalSettings)
        {
            this.portalSettings = portalSettings;
        }
    }
}
