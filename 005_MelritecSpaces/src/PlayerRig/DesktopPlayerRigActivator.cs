/*
 * Switches the desktop player rig on or off in coroutines that finish within one frame. Activation
 * copies the previous rig's pose, enables the rig, hides the local hands, moves
 * screen-space-camera canvases from the old camera to the new one, sets the field of view and
 * fades the screen in. The activation state steps through Activating to Active, and through
 * Deactivating to Inactive when switching off.
 */
using System.Collections;
using System.Linq;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;
using Input = UnityEngine.Input;

namespace Melritec.Spaces.PlayerRig
{
    public class DesktopPlayerRigActivator : PlayerRigActivator
    {
        [SerializeField] private LocalPlayerHandsController _localHandsController;
        [SerializeField] public UnityEvent activated;
        [SerializeField] public UnityEvent deactivated;


        public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Activating;

            if (previousRig != null)
            {
                rig.transform.position = previousRig.transform.position;
                rig.transform.rotation = previousRig.transform.rotation;
            }

            rig.gameObject.SetActive(true);
            _localHandsController.SetHideHandsForLocalPlayer(true);


            if (previousRig != null)
            {
                // Inactive canvases are included so hidden menus also follow the new camera;
                // canvases bound to any other camera are left alone.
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

            _activationState = RigActivationState.Inactive;
            yield break;
        }
    }
}
