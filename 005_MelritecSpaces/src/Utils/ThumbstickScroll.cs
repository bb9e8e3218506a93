/*
 * Feeds the axis of an SYLERIX_Controller found among the parents into the ScrollRect's velocity
 * every frame.
 */
using UnityEngine;
using Pritatec;
using UnityEngine.UI;

namespace Melritec.Spaces.Utils
{
    [RequireComponent(typeof(ScrollRect))]
    public class ThumbstickScroll : MonoBehaviour
    {
        private ScrollRect scrollView;
        private SYLERIX_Controller pritatec_controller;

        public Interactable hoveredInteractable;

        private void Awake()
        {
            // Looked up once, so a controller added above this object later is not found.
            pritatec_controller = GetComponentInParent<SYLERIX_Controller>();
            scrollView = GetComponent<ScrollRect>();
        }

        private void Update()
        {
            // Without an SYLERIX_Controller among the parents, the list never scrolls.
            if (pritatec_controller == null) return;

            // Assigned every frame, which replaces any velocity left by dragging or inertia.
            scrollView.velocity = pritatec_controller.GetAxis;
        }
    }
}
