using TMPro;
using UnityEngine;
using VRKB;

namespace Melritec.Spaces
{
  [RequireComponent(typeof(TMP_InputField))]

  public class SpacesInputFieldSettings : MonoBehaviour
  {

    private TMP_InputField _inputField;
    public TMP_InputField InputField
    {
      get
      {
        if (_inputField == null)
        {
          _inputField = GetComponent<TMP_InputField>();
        }
        return _inputField;
      }
    }

    private KeyboardBehaviour _vrKeyboard;
    public KeyboardBehaviour VRKeyboard
    {
      get
      {
        if (_vrKeyboard == null)
        {
          // All fields share the first keyboard found, including an inactive one.
          _vrKeyboard = Object.FindObjectOfType<KeyboardBehaviour>(true);
        }
        return _vrKeyboard;
      }
    }

    private bool _editing = false;
    private bool _vrKeyboardActive = false;

    /// <summary>Captured at StartEditing so EndEditing restores exactly the prior hotkey/movement state.</summary>
    private bool _playerLocked = false;
    private bool _hotkeysWereEnabled = true;
    private bool _movementWasEnabled = true;

    [SerializeField]
    private bool _autoEnableXRKeyboard = true;
    [SerializeField]
    private bool _lockPlayer = true;

    private void OnEnable()
    {
      InputField.onSelect.AddListener(OnInputFieldSelected);
      InputField.onDeselect.AddListener(OnInputFieldDeselect);
    }

    private void OnDisable()
    {
      // Defensive: if the field is disabled while editing, release the lock immediately.
      if (_editing)
      {
        // Ends the session so the lock and keyboard listeners are released before the field
        // listeners go.
        EndEditing();
      }
      InputField.onSelect.RemoveListener(OnInputFieldSelected);
      InputField.onDeselect.RemoveListener(OnInputFieldDeselect);
    }

    private void OnInputFieldSelected(string arg0)
    {
      StartEditing();
    }

    private void OnInputFieldDeselect(string arg0)
    {
      // While the VR keyboard is open, deselect is ignored; only confirm, cancel or disable end
      // the session.
      if (!_vrKeyboardActive)
      {
        EndEditing();
      }
    }

    /// <summary>
    /// Begin text-edit session. Captures the current hotkey/movement state, then locks both
    /// (when <see cref="_lockPlayer"/> is enabled) so single-key shortcuts and WASD don't
    /// fire while the user is typing into the input field.
    /// </summary>
    private void StartEditing()
    {
      // Repeated selects must not capture the already-locked state as the prior one.
      if (_editing)
      {
        return;
      }
      _editing = true;

      // _playerLocked records whether a lock was taken, so EndEditing stays balanced
      // even when _lockPlayer is changed mid-session.
      if (_lockPlayer)
      {
        _playerLocked = true;
        // Captured before disabling; otherwise the saved flags would always read false.
        _hotkeysWereEnabled = Utils.Singleton<HotkeyManager>.Instance.HotkeysEnabled;
        _movementWasEnabled = Utils.Singleton<HotkeyManager>.Instance.PlayerMovementEnabled;
        Utils.Singleton<HotkeyManager>.Instance.DisableHotkeysAndRig();
      }

      if (_autoEnableXRKeyboard)
      {
        if (UnityEngine.XR.XRSettings.isDeviceActive)
        {
          // DelayedKBOpen checks _editing, so a session ended within the delay never opens the
          // keyboard.
          Invoke(nameof(DelayedKBOpen), 0.01f);
          _vrKeyboardActive = true;
          VRKeyboard.OnConfirm.AddListener(OnKBConfirm);
          VRKeyboard.OnCancel.AddListener(OnKBCancel);
        }
      }
    }

    /// <summary>
    /// End text-edit session. Restores exactly the hotkey/movement flags captured at StartEditing.
    /// </summary>
    private void EndEditing()
    {
      if (!_editing)
      {
        return;
      }
      _editing = false;

      if (_playerLocked)
      {
        _playerLocked = false;
        // Only what was on before editing comes back on. With hotkeys on and movement off, only
        // hotkeys are re-enabled.
        if (_hotkeysWereEnabled && _movementWasEnabled)
        {
          Utils.Singleton<HotkeyManager>.Instance.EnableHotkeysAndRig();
        }
        else if (_hotkeysWereEnabled)
        {
          Utils.Singleton<HotkeyManager>.Instance.EnableHotkeys();
        }
        else if (_movementWasEnabled)
        {
          Utils.Singleton<HotkeyManager>.Instance.EnablePlayerMovement();
        }
        // else: both flags were already disabled pre-edit — leave them off.
      }

      if (_vrKeyboardActive)
      {
        _vrKeyboardActive = false;
        VRKeyboard.gameObject.SetActive(false);
        VRKeyboard.OnConfirm.RemoveListener(OnKBConfirm);
        VRKeyboard.OnCancel.RemoveListener(OnKBCancel);
      }
    }

    private void OnKBConfirm(string str)
    {
      // Confirm replaces the field text with the keyboard text.
      InputField.text = str;
      EndEditing();
    }

    private void OnKBCancel(string str)
    {
      EndEditing();
    }


    private void DelayedKBOpen()
    {
      if (!_editing)
      {
        return;
      }
      VRKeyboard.gameObject.SetActive(true);
      // Start is called explicitly right after activating the keyboard object.
      VRKeyboard.Start();
      VRKeyboard.PlaceholderText = "";
      if (string.IsNullOrEmpty(InputField.text))
      {
        VRKeyboard.Text = "";
      }
      else
      {
        // Seeds the keyboard with the field's current text so editing continues from it.
        VRKeyboard.Text = InputField.text;
      }
    }
  }
}
