using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>Shared settings of the app's UI: the audio source for sounds of the screen-space UI.</summary>
    public class Spaces_UI_Settings : MonoBehaviour
    {
        public static Spaces_UI_Settings instance;

        public AudioSource audioSource_canvasSpace;

        private void Awake()
        {
            instance = this;
        }
    }
}
