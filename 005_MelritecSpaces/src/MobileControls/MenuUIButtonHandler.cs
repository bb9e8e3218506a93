/*
 * Toggles menus from a single button, choosing what to do by whether the player is in the start
 * room. Outside it, the help UI is closed and edit mode is toggled off if its canvas is showing;
 * then an open main menu is closed, or else the player menu is toggled. In the start room only the
 * main menu opens or closes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.MobileControls
{
    public class MenuUIButtonHandler : MonoBehaviour
    {
        [SerializeField]
        private Button _mainMenuButton;

        MainMenuUI _mainMenu;
        /// <summary>
        /// Searches once for a MainMenuUI, inactive ones included, and caches it; a destroyed one
        /// compares equal to null in Unity, so it is searched for again.
        /// </summary>
        MainMenuUI MainMenu
        {
            get
            {
                if (this._mainMenu == null)
                {
                    this._mainMenu = FindObjectOfType<MainMenuUI>(true);
                }
                return this._mainMenu;
            }
        }

        FirstTimeUserHelpUI _helpUI;
        FirstTimeUserHelpUI HelpUI
        {
            get
            {
                if (this._helpUI == null)
                {
                    this._helpUI = FindObjectOfType<FirstTimeUserHelpUI>(true);
                }
                return this._helpUI;
            }
        }

        PlayerMenu _playerMenu;
        PlayerMenu PlayerMenu
        {
            get
            {
                if (this._playerMenu == null)
                {
                    this._playerMenu = FindObjectOfType<PlayerMenu>(true);
                }
                return this._playerMenu;
            }
        }

        private void OnEnable()
        {
            // Pairs with the removal in OnDisable so that re-enabling never adds a second
            // listener.
            this._mainMenuButton.onClick.AddListener(OnMenuClicked);
        }

        private void OnDisable()
        {
            this._mainMenuButton.onClick.RemoveListener(OnMenuClicked);
        }

        void OnMenuClicked()
        {
            this.ToggleMenu();
        }

        void ToggleMenu()
        {
            if (!RoomController.InStartroom)
            {
                this.HelpUI.Close();
                // ToggleEditMode runs only while the edit canvas is active, so here it can only
                // leave edit mode.
                if(Utils.Singleton<EditModeController>.Instance.canvas.activeInHierarchy)
                {
                    Utils.Singleton<GamemodeManager>.Instance.ToggleEditMode();
                }
                // The player menu toggles only when the main menu is not open, and is skipped if
                // no PlayerMenu exists.
                if (this.MainMenu.gameObject.activeInHierarchy)
                {
                    this.MainMenu.CloseMenu();
                }else if(this.PlayerMenu != null)
                {
                    this.PlayerMenu.ToggleMenu();
                }
            }
            else
            {
                if (this.MainMenu.gameObject.activeInHierarchy)
                {
                    this.MainMenu.CloseMenu();
                }
                else
                {
                    this.MainMenu.OpenMenu();
                }
            }
        }
    }
}
