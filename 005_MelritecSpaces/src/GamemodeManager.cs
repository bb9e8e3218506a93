/*
 * Holds the current game mode and announces every change through OnGamemodeChanged. ChangeGamemode
 * sets any mode without checks, ToggleEditMode flips between Edit and Default only after hotkey,
 * network connection and role permission checks, and DisableEditMode forces Default whenever the
 * runner is connected. The network runner and main menu are looked up in Start, and the runner is
 * looked up again whenever it is missing.
 */
using Fusion;
using Melritec.Spaces.Customization;
using Melritec.Spaces.Utils;
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces
{
    public class GamemodeManager : Singleton<GamemodeManager>
    {
        public enum Gamemode {Default, Edit, Draw}

        private NetworkRunner runner;
        private MainMenuUI mainMenu;

        public Gamemode gameMode;

        /// <summary>
        /// Public delegate field, invoked with the new mode only after gameMode has been stored.
        /// </summary>
        public System.Action<Gamemode> OnGamemodeChanged;
        
        private void Start()
        {
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }

            if (!mainMenu)
            {
                mainMenu = FindObjectOfType<MainMenuUI>(true);
            }
        }

        public void ChangeGamemode(Gamemode newMode)
        {
            gameMode = newMode;
            OnGamemodeChanged?.Invoke(gameMode);
        }
        
        
        /// <summary>
        /// Each early return leaves the mode unchanged and raises no event; from Draw a toggle goes
        /// to Edit.
        /// </summary>
        public void ToggleEditMode()
        {
            if (!HotkeyManager.Instance.HotkeysEnabled)
            {
                return;
            }
            
            if (!HotkeyManager.Instance.EditmodeHotkeyEnabled)
            {
                return;
            }
            
            // runner is looked up again here if no NetworkRunner existed in Start.
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }

            if (!runner || !runner.IsConnectedToServer)
            {
                return;
            }

            // A player holding several roles is blocked if any one of those roles is disallowed.
            if (LocalPlayer.IsGuest && CustomizationLoader.Instance.customizationSetting.allowEditModeForGuests == false)
            {
                return;
            }

            if (LocalPlayer.IsEventParticipant && CustomizationLoader.Instance.customizationSetting.allowEditModeForParticipants == false)
            {
                return;
            }
            
            if (LocalPlayer.IsEventModerator && CustomizationLoader.Instance.customizationSetting.allowEditModeForModerators == false)
            {
                return;
            }
            

            if (gameMode == Gamemode.Edit)
            {
                gameMode = Gamemode.Default;
            }
            else
            {
                gameMode = Gamemode.Edit;
                // The main menu is hidden only when entering Edit, not when leaving it.
                if (mainMenu.gameObject.activeInHierarchy)
                {
                    mainMenu.gameObject.SetActive(false);
                }
            }
            OnGamemodeChanged?.Invoke(gameMode);
            Debug.Log($"changed gameMode to {gameMode}");
        }

        /// <summary>
        /// Skips the hotkey and role checks that ToggleEditMode applies; the event fires even if
        /// the mode was already Default.
        /// </summary>
        public void DisableEditMode()
        {
            if (!runner)
            {
                runner = FindObjectOfType<NetworkRunner>();
            }

            if (!runner || !runner.IsConnectedToServer)
            {
                return;
            }
            
            gameMode = Gamemode.Default;
            OnGamemodeChanged?.Invoke(gameMode);
            Debug.Log("disable editMode");
        }
    }
}
