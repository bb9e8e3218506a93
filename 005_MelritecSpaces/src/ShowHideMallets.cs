/*
 * Keeps both mallet objects active exactly while this component is enabled, turning them on in
 * OnEnable and off in OnDisable.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    public class ShowHideMallets : MonoBehaviour
    {
        public GameObject malletLeft;

        public GameObject malletRight;

        public void OnEnable()
        {
            malletLeft.SetActive(true);
            malletRight.SetActive(true);
        }

        public void OnDisable()
        {
            malletLeft.SetActive(false);
            malletRight.SetActive(false);
        }
    }
}
