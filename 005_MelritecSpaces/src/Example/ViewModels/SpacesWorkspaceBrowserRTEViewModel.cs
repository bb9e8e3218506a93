/*
 * Bindable view model for the workspace browser window, whose Start does nothing beyond the base
 * ViewModel's Start.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.RTEditor.ViewModels;
using UnityWeld.Binding;

namespace Example.ViewModels
{
    [Binding]
    public class SpacesWorkspaceBrowserRTEViewModel : ViewModel
    {
        protected override void Start()
        {
            base.Start();
        }
    }

}
