using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// Help panel shown when a user enters a room for the first time (RoomController decides
    /// when); closed by its button, the menu button or the menu hotkey.
    /// </summary>
    public class FirstTimeUserHelpUI : MonoBehaviour
    {
        [SerializeField] private Button closeButton;

        private void Awake()
        {
            closeButton.onClick.AddListener(Close);
        }

        public void Open()
        {
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }
    }
}
