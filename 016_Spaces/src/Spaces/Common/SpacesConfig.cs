using UnityEngine;

namespace Spaces.Common
{
    public class SpacesConfig : MonoBehaviour
    {
        public bool offlineMode = false;

        /// <summary>
        /// The instance's value, or the saved setting while there is no instance.
        /// </summary>
        public static bool OfflineMode { get => instance != null ? instance.offlineMode : PlayerPrefs.GetInt("Spaces.OfflineMode", 0) == 1; }


        // If available, use this setter instead of OfflineMode=.
        // it will automatically also update playerrefs.
        public void SetOfflineMode(bool value)
        {
            Debug.Log("SetOfflineMode to: " + value);

            // The value is still saved to PlayerPrefs when there is no instance.
            if (instance != null)
            {
                instance.offlineMode = value;
            }

            PlayerPrefs.SetInt(
                "Spaces.OfflineMode",
                value ? 1 : 0
            );

            PlayerPrefs.Save();
        }

        private void Awake()
        {
            // The first instance is kept and later ones are destroyed. Even so, a destroyed
            // duplicate still runs the load below this frame.
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(this.gameObject);
            }

            // let's load the values again! (setting offlineMode = true doesn't
            // update the playerprefsvalues, so values can be different here.)
            offlineMode = PlayerPrefs.GetInt(
                "Spaces.OfflineMode",
                /* default = */ 
                0
            ) == 1;
        }

        public static SpacesConfig instance = null;
    }

}
