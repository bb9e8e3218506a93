using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The controls overlay of the desktop player, shown and hidden with the help hotkey and
    /// hidden when a room is left.
    /// </summary>
    public class OnScreenHelp : MonoBehaviour
    {
        [SerializeField] private GameObject helpPanel;

        private HotkeyManager hotkeys;

        private void Start()
        {
            hotkeys = Singleton<HotkeyManager>.Instance;
            if (hotkeys != null)
                hotkeys.OnToggleHelpDown += ToggleHelp;
        }

        private void OnDestroy()
        {
            if (hotkeys != null)
                hotkeys.OnToggleHelpDown -= ToggleHelp;
        }

        public void ToggleHelp()
        {
            helpPanel.SetActive(!helpPanel.activeSelf);
        }

        public void HideHelp()
        {
            helpPanel.SetActive(false);
        }
    }
}
