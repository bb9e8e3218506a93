/*
 * Links a child Portal to a platform workspace and copies its title, workspace identifier and
 * public-access flag into the WorkspaceObject on the same GameObject so they are saved with it.
 * Start waits one frame, applies the stored access flag, and when a workspace identifier is stored
 * it restores the title and identifier and asks the platform for the workspace name.
 * OpenWorkspaceBrowser opens a popup and hands this instance to its WorkspaceUIController.
 * SetWorkspace writes the chosen workspace into the Portal and WorkspaceObject, closes that popup
 * and reloads the inspector. Each change of access or identifier asks the child PortalHandler to
 * recheck access.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.UIControls.DockPanels;
using Battlehub.Utils;
using Melritec.Spaces.Platform;
using Melritec.Spaces.Workspaces;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
    public class PortalSettings : MonoBehaviour
    {


        private string portalTitle;
        private string workspaceName;
        public string PortalTitle
        {
            get { return portalTitle; }
            set
            {
                // Only a real change writes through, so assigning the current title updates
                // neither the WorkspaceObject nor any text.
                if (portalTitle != value)
                {
                    portalTitle = value;
                    wo.portalTitle = value;
                    RefresNameVisuals();
                }
            }
        }
        /// <summary>
        /// Looks up every TextMeshProUGUI below this object, inactive ones included. Each one not
        /// tagged "Lock" gets the title stored on the WorkspaceObject, which matches portalTitle
        /// once the setter has run.
        /// </summary>
        public void RefresNameVisuals()
        {
            TextMeshProUGUI[] comps = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var tmp in comps)
            {
                if (tmp.gameObject.tag != "Lock")
                {
                    tmp.text = wo.portalTitle;
                }
            }
        }
        public string WorkspaceName
        {
            get { return workspaceName; }
            // The assigned value is discarded and only the inspector is reloaded. workspaceName
            // changes only in the RefreshIdentifier callback and in SetWorkspace.
            set { RefreshInspector(); }
        }
        
        /// <summary>
        /// Passes straight through to the Portal and does not touch the WorkspaceObject, so
        /// SetWorkspace copies the identifier to wo itself.
        /// </summary>
        public string workspaceIdentifier
        {
            get
            {
                return Portal.workspaceIdentifier;
            }
            set
            {
                Portal.workspaceIdentifier = value;
            }
        }
        public string contentIdentifier
        {
            get
            {
                return Portal.contentIdentifier;
            }
            set
            {
                Portal.contentIdentifier = value;
            }
        }
        
        public bool AllowPublicAccess
        {
            get
            {
                return Portal.allowPublicAccess;
            }
            set
            {
                // Writes both the Portal and the WorkspaceObject so the saved flag always matches
                // what the portal enforces.
                if (Portal.allowPublicAccess != value)
                {
                    Portal.allowPublicAccess = value;
                    wo.portalAllowPublicAccess = value;
                    RefreshPortalAccessCheck();
                }
            }
        }

        private Portal portal;
        private Portal Portal
        {
            get
            {
                // The first child Portal is cached. If there is none, every access logs an error
                // and returns null, and the properties that use it throw NullReferenceException.
                if (portal == null)
                {
                    portal = GetComponentInChildren<Portal>();
                    if (portal == null)
                    {
                        Debug.LogError("PortalSettings: No Portal component found on PortalSettings!");
                    }
                }
                return portal;
            }
        }

        private WorkspaceObject _wo;
        /// <summary>
        /// Lazily caches the WorkspaceObject on this GameObject.
        /// </summary>
        WorkspaceObject wo { get { if(_wo == null) { _wo = GetComponent<WorkspaceObject>(); } return _wo; } }

        

        private IEnumerator Start()
        {
            // Waiting one frame means values put on the WorkspaceObject during the first frame are
            // read here.
            yield return null;
            RefreshAllowPublicAccess();
            // An empty identifier means no workspace is assigned, and only the access flag applied
            // above takes effect. A null identifier is not equal to "" and goes on.
            if (wo.portalWSIdentifier == "") yield break;
            PortalTitle = wo.portalTitle;
            RefreshIdentifier();
        }
        public void RefreshIdentifier()
        {
            workspaceIdentifier = wo.portalWSIdentifier;
            RefreshPortalAccessCheck();
            // The request runs asynchronously and workspaceName is only set when the reply
            // arrives. No error callback is passed, and the inspector is not reloaded here.
            SpacesPlatformClient.instance.GetSingleWorkspaceInfo((SpacesPlatformClient.ApiMessage msg) =>
            {
                workspaceName = msg.workspace.name;
            }, null, workspaceIdentifier);
        }

        public void RefreshAllowPublicAccess()
        {
            // Writes the Portal directly instead of using AllowPublicAccess, because the
            // WorkspaceObject is the source here. The access check then runs even when nothing
            // changed.
            Portal.allowPublicAccess = wo.portalAllowPublicAccess;
            RefreshPortalAccessCheck();
        }
        private void RefreshPortalAccessCheck()
        {
            // Force the portal in this settings to refresh its access state
            PortalHandler handler = GetComponentInChildren<PortalHandler>();
            if (handler != null)
            {
                handler.RefreshAccessCheck();
            }
        }


        private Transform workspaceBrowserWindow;
        private RectTransform popup;

        public void OpenWorkspaceBrowser()
        {
            Debug.Log("Opening Workspace Browser", this);
            IWindowManager windowManager = IOC.Resolve<IWindowManager>();
            // The returned transform is kept so SetWorkspace can destroy this popup later.
            workspaceBrowserWindow = windowManager.CreatePopup("SpacesWorkspaceBrowserRTE", new Vector2(500, -200), false, 10, 10);
            // Takes the first RegionPopupBehaviour found in the scene as the new popup and centres
            // it with pivot 0.5 and local position zero.
            popup = Object.FindObjectOfType<RegionPopupBehaviour>().GetComponent<RectTransform>();
            popup.pivot = new Vector2(0.5f, 0.5f);
            popup.localPosition = new Vector3(00,00,0);

            popup.GetComponentInChildren<WorkspaceUIController>().SetPortalSettings(this);
        }
        public void SetWorkspace(SpacesPlatformClient.Workspace workspace)
        {
            workspaceIdentifier = workspace.identifier;
            RefreshPortalAccessCheck();
            // The title falls back to the workspace name only when it is null or empty, so a
            // custom title survives choosing another workspace. The setter also updates wo and the
            // visible text.
            if (PortalTitle == null || PortalTitle == "") PortalTitle = workspace.name;
            workspaceName = workspace.name;
            wo.portalWSIdentifier = workspaceIdentifier;
            wo.portalTitle = PortalTitle;
            wo.portalAllowPublicAccess = Portal.allowPublicAccess;
            IWindowManager windowManager = IOC.Resolve<IWindowManager>();
            // The window is destroyed only if this instance opened it through
            // OpenWorkspaceBrowser.
            if (workspaceBrowserWindow != null)
            {
                windowManager.DestroyWindow(workspaceBrowserWindow);
                workspaceBrowserWindow = null;
            }
            RefreshInspector();
            Debug.Log("Workspace with ID " + workspaceIdentifier + " assigned to portal.", gameObject);
        }

        /// <summary>
        /// When a runtime editor is registered, this activates the scene window and reloads this
        /// component's editor so the inspector shows the new values.
        /// </summary>
        public void RefreshInspector()
        {
            IRuntimeEditor editor = IOC.Resolve<IRuntimeEditor>();
            if (editor != null)
            {
                editor.ActivateWindow(RuntimeWindowType.Scene);
                GetComponent<ExposeToEditor>().ReloadComponentEditor(this, true);
            }
        }
    }

    /// <summary>
    /// Shows the title, workspace name and access flag in the runtime editor, plus an entry for
    /// OpenWorkspaceBrowser.
    /// </summary>
    public class PortalSettingsDescriptor : ComponentDescriptorBase<PortalSettings>
    {
        public override PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter)
        {
            return new PropertyDescriptor[]
            {
                new PropertyDescriptor("Portal Title", editor.Components, Strong.PropertyInfo((PortalSettings x) => x.PortalTitle, null), "The title of the portal that will be displayed in the UI."),
                new PropertyDescriptor("Workspace Name", editor.Components, Strong.PropertyInfo((PortalSettings x) => x.WorkspaceName, null), "The name of the workspace that this portal will display."),
                new PropertyDescriptor("Allow Public Access", editor.Components, Strong.PropertyInfo((PortalSettings x) => x.AllowPublicAccess, null), "When enabled, any user can use this portal. When disabled, only users with explicit access can use the portal."),
                new PropertyDescriptor("Open Workspace Browser", editor.Components, Strong.MethodInfo((PortalSettings x) => x.OpenWorkspaceBrowser()), "Open the workspace browser to select a workspace for this portal.")
            };
        }
    }
}
