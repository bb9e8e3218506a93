/*
 * Forwards main-menu open and close events to the Clara visibility controller. Start looks for the
 * controller, including inactive objects, and disables the bridge with a warning if there is none.
 * OnDestroy removes both handlers from the static MainMenuUI events.
 */
using Melritec.Spaces.Clara.Avatar;
using UnityEngine;

namespace Melritec.Spaces
{
    public class ClaraMenuBridge : MonoBehaviour
    {
        private ClaraVisibilityController visibilityController;

        private void Start()
        {
            visibilityController = FindObjectOfType<ClaraVisibilityController>(true);
            if (visibilityController == null)
            {
                Debug.LogWarning("[ClaraMenuBridge] ClaraVisibilityController not found - disabling bridge.");
                enabled = false;
                return;
            }

            // Subscribing only after the null check lets both handlers call the controller without
            // checking it.
            MainMenuUI.OnMainMenuOpened += OnMainMenuOpened;
            MainMenuUI.OnMainMenuClosed += OnMainMenuClosed;
        }

        private void OnDestroy()
        {
            MainMenuUI.OnMainMenuOpened -= OnMainMenuOpened;
            MainMenuUI.OnMainMenuClosed -= OnMainMenuClosed;
        }

        private void OnMainMenuOpened()
        {
            visibilityController.NotifyMenuOpened();
        }

        private void OnMainMenuClosed()
        {
            visibilityController.NotifyMenuClosed();
        }
    }
}
