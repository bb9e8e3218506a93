using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Shows whether the session is connected: one object while connected, the other while not.
    /// </summary>
    public class ConnectionStateDisplay : MonoBehaviour
    {
        [SerializeField] private GameObject connectedImage;
        [SerializeField] private GameObject disconnectedImage;

        public void ToggleImage(bool connected)
        {
            if (connectedImage != null)
                connectedImage.SetActive(connected);
            if (disconnectedImage != null)
                disconnectedImage.SetActive(!connected);
        }
    }
}
