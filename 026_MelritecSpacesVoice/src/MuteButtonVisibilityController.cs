/*
 * Switches a serialized root GameObject on or off, applying the configured start value in Start
 * and any later value passed to SetVisibility.
 */
using UnityEngine;

namespace Melritec.Spaces.Voice {
    public class MuteButtonVisibilityController : MonoBehaviour
    {
        [SerializeField] GameObject visibleRoot;
        [SerializeField] bool isVisibleAtStart;

        void Start()
        {
            SetVisibility(isVisibleAtStart);
        }

        public void SetVisibility(bool isVisible)
        {
            // An unassigned root makes the call a no-op.
            if (visibleRoot != null)
            {
                visibleRoot.SetActive(isVisible);
            }
        }
    }
}
