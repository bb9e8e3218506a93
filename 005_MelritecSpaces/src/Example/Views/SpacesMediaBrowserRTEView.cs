/*
 * Media browser view that adds nothing beyond the base View's Start.
 */
using Battlehub.RTEditor.Views;

namespace Example.Views
{
    public class SpacesMediaBrowserRTEView : View
    {
        protected override void Start()
        {
            base.Start();
        }

    }

}
