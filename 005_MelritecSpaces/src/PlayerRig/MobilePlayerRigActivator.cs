/*
 * Switches the mobile player rig on or off within one frame. On activation the rig takes the
 * previous rig's position and rotation, local hands are hidden, screen-space-camera canvases bound
 * to the old camera move to the new one, and the screen fades in. Touches stop producing simulated
 * mouse events while this rig is active and produce them again once it is deactivated.
 */
using System.Collections;
using System.Linq;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;
using Input = UnityEngine.Input;

namespace Melritec.Spaces.PlayerRig
{
    public class MobilePlayerRigActivator : PlayerRigActivator
    {
        [SerializeField] private LocalPlayerHandsController _localHandsController;
        public UnityEvent activated;
        public UnityEvent deactivated;


        public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Activating;

            // Turned off first so touches reach the rig only as touches, not also as mouse input.
            Input.simulateMouseWithTouches = false;
            
            if (previousRig != null)
            {
                CurrentTargetRig.transform.position = previousRig.transform.position;
                CurrentTargetRig.transform.rotation = previousRig.transform.rotation;
            }

            CurrentTargetRig.gameObject.SetActive(true);
            _localHandsController.SetHideHandsForLocalPlayer(true);


            if (previousRig != null)
            {
                foreach (var canvas in FindObjectsOfType<Canvas>(true)
                             .Where(c => c.renderMode == RenderMode.ScreenSpaceCamera))
                {
                    if (canvas.worldCamera == previousRig.MainCamera)
                    {
                        canvas.worldCamera = rig.MainCamera;
                    }
                }
            }
            
            rig.MainCamera.fieldOfView = 60;

            CurrentTargetRig.GetComponentInChildren<SYLERIX_ScreenFader>().FadeIn();
            _activationState = RigActivationState.Active;
            yield break;
        }

        public override IEnumerator DeactivateRig(SpacesPlayerRig rig)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Deactivating;


            CurrentTargetRig.gameObject.SetActive(false);
            
            // Restored after the rig is hidden, so other rigs and UI receive touch-generated mouse
            // input again.
            Input.simulateMouseWithTouches = true;

            _activationState = RigActivationState.Inactive;
            yield break;
        }
    }
}
