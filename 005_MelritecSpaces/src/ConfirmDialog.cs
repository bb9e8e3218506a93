using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// Question with confirm and cancel buttons, in three forms: plain (optionally with a toggle
    /// whose value the toggle form passes on), with a toggle, and with a dropdown whose chosen
    /// index the confirm callback receives. The dialog panel is shown until a button is pressed.
    /// </summary>
    public class ConfirmDialog : MonoBehaviour
    {
        [SerializeField] private GameObject dialog;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private Toggle toggle;
        [SerializeField] private TMP_Text toggleText;
        [SerializeField] private TMP_Dropdown dropdown;
        [SerializeField] private Button confirmButton;
        [SerializeField] private TMP_Text confirmButtonText;
        [SerializeField] private Button cancelButton;
        [SerializeField] private TMP_Text cancelButtonText;

        private Action onConfirm;
        private Action onCancel;

        private void Awake()
        {
            confirmButton.onClick.AddListener(Confirm);
            cancelButton.onClick.AddListener(Cancel);
            dialog.SetActive(false);
        }

        /// <summary>Asks about an object in the room (e.g. before deleting it).</summary>
        public void OpenObjectConfirmDialog(string text, string cancelText, string confirmText, Action onConfirm, Action onCancel, bool showToggle = false, string toggleLabel = "", bool toggleValue = false)
        {
            Open(null, text, cancelText, confirmText, onConfirm, onCancel, true);
            ShowToggle(showToggle, toggleLabel, toggleValue);
        }

        /// <summary>Asks the player about the app (e.g. before opening a link).</summary>
        public void OpenPlayerConfirmDialog(string text, string cancelText, string confirmText, Action onConfirm, Action onCancel, bool showToggle = false, string toggleLabel = "")
        {
            Open(null, text, cancelText, confirmText, onConfirm, onCancel, true);
            ShowToggle(showToggle, toggleLabel, false);
        }

        /// <summary>The confirm callback receives the toggle's value.</summary>
        public void OpenToggleConfirmDialog(Action<bool> onConfirm, Action onCancel, bool toggleValue, bool canCancel, string title, string text, string toggleLabel, string confirmText, string cancelText)
        {
            Open(title, text, cancelText, confirmText, () => onConfirm?.Invoke(toggle.isOn), onCancel, canCancel);
            ShowToggle(true, toggleLabel, toggleValue);
        }

        /// <summary>The confirm callback receives the chosen option's index; the help text is not shown.</summary>
        public void OpenDropdownDialog(string helpText, string cancelBtn, string confirmBtn, Action<int> confirm, Action cancel, string[] labels, int preselected, bool canCancel = true, string dialogTitle = null)
        {
            Open(dialogTitle, null, cancelBtn, confirmBtn, () => confirm?.Invoke(dropdown.value), cancel, canCancel);
            ShowToggle(false, null, false);
            dropdown.gameObject.SetActive(true);
            dropdown.ClearOptions();
            dropdown.AddOptions((labels ?? new string[0]).ToList());
            dropdown.SetValueWithoutNotify(Mathf.Max(0, preselected));
        }

        /// <summary>The dropdown form whose title line (dynamicText) shows only when isTextBlockActive.</summary>
        public void OpenDropdownDialog(string helpText, string cancelBtn, string confirmBtn, Action<int> confirm, string dynamicText = null, string[] dropdownOptions = null, int dropdownInitialSelection = 0, bool isTextBlockActive = false)
        {
            OpenDropdownDialog(helpText, cancelBtn, confirmBtn, confirm, null, dropdownOptions, dropdownInitialSelection, true, isTextBlockActive ? dynamicText : null);
        }

        private void Open(string title, string text, string cancelText, string confirmText, Action onConfirm, Action onCancel, bool canCancel)
        {
            this.onConfirm = onConfirm;
            this.onCancel = onCancel;

            titleText.gameObject.SetActive(!string.IsNullOrEmpty(title));
            titleText.text = title ?? "";
            messageText.gameObject.SetActive(text != null);
            messageText.text = text ?? "";
            confirmButtonText.text = confirmText;
            cancelButtonText.text = cancelText;
            cancelButton.gameObject.SetActive(canCancel);
            dropdown.gameObject.SetActive(false);

            dialog.SetActive(true);
        }

        private void ShowToggle(bool show, string label, bool value)
        {
            toggle.gameObject.SetActive(show);
            toggleText.text = label ?? "";
            toggle.SetIsOnWithoutNotify(value);
        }

        public void Confirm()
        {
            var callback = onConfirm;
            Close();
            callback?.Invoke();
        }

        public void Cancel()
        {
            var callback = onCancel;
            Close();
            callback?.Invoke();
        }

        private void Close()
        {
            onConfirm = null;
            onCancel = null;
            dialog.SetActive(false);
        }
    }
}
