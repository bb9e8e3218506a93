using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>The app's button: a UI button of its own type, so its list entries and menus can be styled as one.</summary>
    public class Spaces_UI_Button : Button
    {
    }
}
