/*
 * Shows a button only to the local event user, as reported by LocalPlayer.IsEventUser, and a click
 * toggles the journal through JournalController. Visibility is checked in Awake and on every
 * OnAppUserUpated event.
 */
using Melritec.Spaces.SDK.NPC;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    public class JournalToggleButton : MonoBehaviour
    {
        [SerializeField] Button _button;

        /// <summary>
        /// Subscribing here rather than in OnEnable keeps the handler active while the object is
        /// hidden, so it can show itself again.
        /// </summary>
        private void Awake()
        {
            LocalPlayer.OnAppUserUpated += OnAppUserUpdated;
            OnAppUserUpdated();
        }

        private void OnEnable()
        {
            _button.onClick.AddListener(OnClick);
        }

        private void OnDisable()
        {
            _button.onClick.RemoveListener(OnClick);
        }

        private void OnDestroy()
        {
            LocalPlayer.OnAppUserUpated -= OnAppUserUpdated;
        }

        private void OnAppUserUpdated()
        {
            // only owner should see the button
            gameObject.SetActive(LocalPlayer.IsEventUser);
        }

        private void OnClick()
        {
            if (!LocalPlayer.IsEventUser)
                return;

            JournalController.Instance.ToggleJournal();
        }
    }
}
