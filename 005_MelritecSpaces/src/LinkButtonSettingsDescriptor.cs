/*
 * Tells the runtime inspector how to show LinkButtonSettings: two editable text properties and one
 * button that calls OpenLink. Edits made there go through the component's setters, so URL
 * validation and WorkspaceObject write-back still apply.
 */
using System.Linq.Expressions;
using Battlehub.RTEditor;
using Battlehub.Utils;

namespace Melritec.Spaces
{
    public class LinkButtonSettingsDescriptor : Battlehub.RTEditor.ComponentDescriptorBase<LinkButtonSettings>
    {
        public override PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter)
        {
            // Members are taken from lambda expressions, so renaming them in LinkButtonSettings
            // breaks compilation here instead of failing at runtime.
            var buttonTextProperty = Strong.PropertyInfo((LinkButtonSettings x) => x.ButtonText);
            var linkUrlProperty = Strong.PropertyInfo((LinkButtonSettings x) => x.LinkUrl);
            var openLinkMethod = Strong.MethodInfo((LinkButtonSettings x) => x.OpenLink());

            return new[]
            {
                new PropertyDescriptor("Button Text", editor.Components, buttonTextProperty, "The text displayed on the button."),
                new PropertyDescriptor("Link URL", editor.Components, linkUrlProperty, "The URL that will open when the button is clicked."),
                new PropertyDescriptor("Open Link", editor.Components, openLinkMethod, "Click to test the link and open it in the default browser.")
            };
        }
    }
}
