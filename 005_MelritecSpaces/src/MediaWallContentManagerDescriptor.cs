/*
 * Tells the runtime inspector which members of MediaWallContentManager to show: the activation
 * radius and the media list as editable fields, plus buttons that open the content browser and
 * remove all content. Inspector edits go through the component's setters, so radius and URL
 * changes take the debounced update path. The Remove All Content button calls ResetMediaList.
 */
using System.Linq.Expressions;
using Battlehub.RTEditor;
using Battlehub.Utils;

namespace Melritec.Spaces
{
    public class MediaWallContentManagerDescriptor : Battlehub.RTEditor.ComponentDescriptorBase<MediaWallContentManager>
    {
        public override PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter)
        {
            var activationRadiusProperty = Strong.MemberInfo((MediaWallContentManager x) => x.ActivationRadius);
            var mediaItemsProperty = Strong.PropertyInfo((MediaWallContentManager x) => x.MediaItemsDisplay);
            var openContentBrowserMethod = Strong.MethodInfo((MediaWallContentManager x) => x.OpenContentBrowser());
            var resetMediaListMethod = Strong.MethodInfo((MediaWallContentManager x) => x.ResetMediaList());

            return new[]
            {
                new PropertyDescriptor("Activation Radius", editor.Components, activationRadiusProperty, "Distance at which media content becomes active."),
                new PropertyDescriptor("Media Items", editor.Components, mediaItemsProperty, "List of media items. Display Name is read-only. URL is optional website link (must start with https://, http://, or www.)."),
                new PropertyDescriptor("Open Content Browser", editor.Components, openContentBrowserMethod, "Open the content browser to select images for the media wall."),
                new PropertyDescriptor("Remove All Content", editor.Components, resetMediaListMethod, "Clear all media items from the media wall.")
            };
        }
    }
}
