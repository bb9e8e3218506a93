/*
 * Shows and hides the restart confirmation by switching the active flag of one panel object,
 * wiring both buttons once in Awake and unwiring them in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Asks the user to confirm a conversation restart. Confirm hides the popup and raises
    /// OnRestartConfirmed; cancel only hides it.
    /// </summary>
    public class ClaraRestartPopup : MonoBehaviour
    {
        [Tooltip("The popup's panel; this GameObject when empty")]
        [SerializeField] private GameObject popupRoot;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelButton;

        public event Action OnRestartConfirmed;

        /// <summary>
        /// Reads the root's own active flag (activeSelf), so this is true even while an inactive
        /// parent keeps the panel hidden.
        /// </summary>
        public bool IsVisible => Root.activeSelf;

        /// <summary>
        /// With popupRoot unset, Show and Hide switch this component's own GameObject.
        /// </summary>
        private GameObject Root => popupRoot != null ? popupRoot : gameObject;

        private void Awake()
        {
            if (confirmButton != null)
                confirmButton.onClick.AddListener(HandleConfirm);
            if (cancelButton != null)
                cancelButton.onClick.AddListener(Hide);
        }

        /// <summary>
        /// Unregisters the Awake listeners, because the buttons can outlive this component.
        /// </summary>
        private void OnDestroy()
        {
            if (confirmButton != null)
                confirmButton.onClick.RemoveListener(HandleConfirm);
            if (cancelButton != null)
                cancelButton.onClick.RemoveListener(Hide);
        }

        public void Show()
        {
            Root.SetActive(true);
        }

        public void Hide()
        {
            Root.SetActive(false);
        }

        private void HandleConfirm()
        {
            // Hidden before the event is raised, so a handler that calls Show leaves the popup
            // visible.
            Hide();
            OnRestartConfirmed?.Invoke();
        }
    }
}
