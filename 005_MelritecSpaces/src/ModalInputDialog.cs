using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// One-line text input shown over the UI: a prompt as placeholder, an optional initial text,
    /// confirm (or Enter) and cancel. The component stays active so callers find it; only its
    /// dialog panel is shown and hidden. Opening it again replaces the pending callbacks.
    /// </summary>
    public class ModalInputDialog : MonoBehaviour
    {
        [SerializeField] private GameObject dialog;
        [SerializeField] private TMP_InputField inputField;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelButton;

        private Action<string> onConfirm;
        private Action onCancel;

        public bool IsOpen => dialog.activeSelf;

        private void Awake()
        {
            confirmButton.onClick.AddListener(Confirm);
            cancelButton.onClick.AddListener(Cancel);
            inputField.onSubmit.AddListener(_ => Confirm());
            dialog.SetActive(false);
        }

        public void OpenInputDialog(string placeholder, Action<string> onConfirm, Action onCancel = null, string initialText = null, bool allowCancel = true)
        {
            this.onConfirm = onConfirm;
            this.onCancel = onCancel;

            if (inputField.placeholder is TMP_Text placeholderText)
                placeholderText.text = placeholder;
            inputField.text = initialText ?? "";
            cancelButton.gameObject.SetActive(allowCancel);

            dialog.SetActive(true);
            inputField.ActivateInputField();
        }

        public void Confirm()
        {
            if (!IsOpen)
                return;
            var callback = onConfirm;
            Close();
            callback?.Invoke(inputField.text);
        }

        public void Cancel()
        {
            if (!IsOpen)
                return;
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
