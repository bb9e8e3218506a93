/*
 * Asks the user to confirm through the scene's ConfirmDialog, then opens the stored url
 * externally.
 */
using Melritec.Spaces.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces
{
    public class OpenLink : MonoBehaviour
    {
        public string confirmText = "Möchten Sie den folgenden Link extern öffnen?\n";

        public string url = "";

        public void OpenConfirmDialog()
        {
            var dialog = FindObjectOfType<ConfirmDialog>(true);

            // The prompt is confirmText followed by the url; OpenUrl runs on confirmation.
            dialog.OpenPlayerConfirmDialog(confirmText + url, "Abbrechen", "Öffnen", OpenUrl, null);
        }

        public void OpenUrl()
        {
            // An empty url is only logged.
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError("No url was assigned to open", this);
                return;
            }

            Application.OpenURL(url);
        }
    }
}
