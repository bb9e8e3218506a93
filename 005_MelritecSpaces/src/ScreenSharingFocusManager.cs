/*
 * Focus manager for screen sharing. Awake takes the Interactable on the same GameObject when none
 * is assigned; every other hook is empty.
 */
using Pritatec;
using UnityEngine;
using Melritec.Spaces.Drawing;
using Melritec.Spaces.DesktopFocus;
using Melritec.Spaces.Utils;

namespace Melritec.Spaces
{
    public class ScreenSharingFocusManager : FocusManager
    {
        public bool isFocusActive = false;
        
        protected override void Awake()
        {
            // base.Awake is not called, so focusManager is not looked up and stays as assigned in
            // the inspector.
            if (interactable == null)
            {
                interactable = GetComponent<Interactable>();
            }
        }

        protected override void Start()
        {
        }

        protected override void OnDestroy()
        {
        }

        protected override void Update()
        {
        }

        public override void OnHover(SYLERIX_Controller controller, Interactable interactable)
        {
        }

        public override void OnNoHover(SYLERIX_Controller controller, Interactable interactable)
        {
        }

        protected override void DisableHover()
        {
        }

        public override void ActivateFocus()
        {
        }

        public override void ResetFocus()
        {
        }
    }
}
