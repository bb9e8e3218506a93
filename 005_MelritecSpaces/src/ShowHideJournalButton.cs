/*
 * Shows this button only while LocalPlayer.IsEventUser is true, checking on each enable and on
 * OnAppUserUpated. The event stays subscribed from Awake to OnDestroy, so an inactive button can
 * reappear.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class ShowHideJournalButton : MonoBehaviour
    {
        private void Awake()
        {
            LocalPlayer.OnAppUserUpated += ShowHideButton;
        }
        
        public void OnDestroy()
        {
            LocalPlayer.OnAppUserUpated -= ShowHideButton;
        }


        public void OnEnable()
        {
            ShowHideButton();
        }

        public void ShowHideButton()
        {
            gameObject.SetActive(LocalPlayer.IsEventUser);
        }
        
    }
}
