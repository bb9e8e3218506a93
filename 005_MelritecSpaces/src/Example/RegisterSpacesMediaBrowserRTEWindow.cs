/*
 * Registers a dockable editor window under the key "SpacesMediaBrowserRTE" when the extension
 * initializes, and adds a Window menu command that opens it. Both steps resolve the window manager
 * from IOC, and Open relies on OnInit having registered the same key first.
 */
using UnityEngine;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.UIControls.DockPanels;
using Battlehub.UIControls.MenuControl;

namespace Example
{
    [MenuDefinition]
    public class RegisterSpacesMediaBrowserRTEWindow : EditorExtension
    {
        [SerializeField]
        private string m_header = "SpacesMediaBrowserRTE";
        [SerializeField]
        private GameObject m_prefab;
        [SerializeField]
        private Sprite m_icon;
        [SerializeField]
        private bool m_isDialog;
        [SerializeField]
        private int m_maxWindows = -1;

        protected override void OnInit()
        {
            base.OnInit();

            // The header, icon, prefab, dialog flag and window limit all come from the serialized
            // fields, so they are set in the Inspector.
            IWindowManagerExt.RegisterWindow(IOC.Resolve<IWindowManager>(), "SpacesMediaBrowserRTE", m_header, m_icon, m_prefab, m_isDialog, m_maxWindows);

        }

        [MenuCommand("MenuWindow/SpacesMediaBrowserRTE")]
        public void Open()
        {
            IOC.Resolve<IWindowManager>().CreateWindow("SpacesMediaBrowserRTE", true, RegionSplitType.None, 0.3f);
        }
    }


}
