// Stand-in for the runtime editor's UI controls (Battlehub.UIControls): the dock panels' split side and popup region, and the menu attributes.
using System;
using UnityEngine;

namespace Battlehub.UIControls.DockPanels
{
    public enum RegionSplitType { None, Left, Top, Right, Bottom }

    /// <summary>The region a popup window sits in.</summary>
    public partial class RegionPopupBehaviour : MonoBehaviour { }
}

namespace Battlehub.UIControls.MenuControl
{
    /// <summary>Marks a class that adds menu commands.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MenuDefinitionAttribute : Attribute { }

    /// <summary>A menu item (its path) that runs the method.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MenuCommandAttribute : Attribute
    {
        public string Path { get; }
        public MenuCommandAttribute(string path) { Path = path; }
    }
}
