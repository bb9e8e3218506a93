using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Hand-off from the start room to the user: the welcome (login) screen until the user has
    /// logged in, then the main menu. Reaching the main menu is what marks the user as logged in
    /// for the session.
    /// </summary>
    public class StartMenuUI : MonoBehaviour
    {
        [SerializeField] private WelcomeUI welcomeUI;
        [SerializeField] private MainMenuUI mainMenu;

        private WelcomeUI Welcome => welcomeUI != null ? welcomeUI : welcomeUI = FindObjectOfType<WelcomeUI>(true);
        private MainMenuUI MainMenu => mainMenu != null ? mainMenu : mainMenu = FindObjectOfType<MainMenuUI>(true);

        /// <summary>
        /// A user who logged in before (this session) gets the main menu again; otherwise the
        /// welcome screen shows, which decides between its login screen and the main menu.
        /// </summary>
        public IEnumerator ShowStartOrMainMenu()
        {
            if (LocalPlayer.HasLoggedIn)
            {
                SwitchToMainMenu();
                yield break;
            }

            Welcome.gameObject.SetActive(true);
            // The welcome screen's Start runs in the next frame.
            yield return null;
        }

        public void SwitchToMainMenu()
        {
            LocalPlayer.HasLoggedIn = true;
            Welcome.Hide();
            MainMenu.OpenMenu();
        }

        /// <summary>Hides the menus when a room is entered.</summary>
        public void CloseMainMenu()
        {
            Welcome.Hide();
            MainMenu.CloseMenu();
        }
    }
}
