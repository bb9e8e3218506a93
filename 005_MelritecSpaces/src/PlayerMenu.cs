using Melritec.Spaces.Utils;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The in-world menu of the VR player, opened with a controller's menu button: it registers
    /// itself with the HotkeyManager, which toggles it in rooms. It holds the chat panel and the
    /// assistant's tab.
    /// </summary>
    public class PlayerMenu : MonoBehaviour
    {
        private static PlayerMenu instance;

        public static PlayerMenu Instance
        {
            get
            {
                if (instance == null)
                    instance = FindObjectOfType<PlayerMenu>(true);
                return instance;
            }
        }

        [SerializeField] private GameObject menuPanel;
        [SerializeField] private GameObject chatPanel;
        [SerializeField] private GameObject claraTab;
        [SerializeField] private GameObject claraPanel;

        private SYLERIX_XR_Controller[] controllers;

        /// <summary>True in the frame a controller's menu button went down.</summary>
        public bool GetPlayerMenuDown
        {
            get
            {
                foreach (var controller in controllers)
                {
                    if (controller != null && controller.MenuButtonDown)
                        return true;
                }
                return false;
            }
        }

        private void Awake()
        {
            instance = this;
            controllers = FindObjectsOfType<SYLERIX_XR_Controller>(true);
        }

        private void Start()
        {
            Singleton<HotkeyManager>.Instance?.InitPlayerMenu(this);
        }

        public void ToggleMenu()
        {
            menuPanel.SetActive(!menuPanel.activeSelf);
        }

        public void Close()
        {
            menuPanel.SetActive(false);
        }

        public void OpenChatPanel()
        {
            menuPanel.SetActive(true);
            chatPanel.SetActive(true);
            claraPanel.SetActive(false);
        }

        public void SetClaraTabEnabled(bool enabled)
        {
            claraTab.SetActive(enabled);
            if (!enabled)
                claraPanel.SetActive(false);
        }
    }
}
