using Melritec.Spaces.PlayerMovement;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Moves the local player to a target: for RoomController's spawn locations and for content
    /// that asks through TeleportHelper. The active rig's teleporter moves it if it has one,
    /// else the rig is placed on the target.
    /// </summary>
    public class TeleportController : MonoBehaviour
    {
        private void OnEnable()
        {
            TeleportHelper.OnTeleportPlayerTo += TeleportPlayerTo;
        }

        private void OnDisable()
        {
            TeleportHelper.OnTeleportPlayerTo -= TeleportPlayerTo;
        }

        public static void TeleportPlayerTo(Transform target)
        {
            SpacesPlayerRig rig = SpacesRigManager.Instance != null && SpacesRigManager.Instance.CurrentRig != null
                ? SpacesRigManager.Instance.CurrentRig
                : SceneSingleton<SpacesPlayerRig>.Instance;
            if (rig == null)
            {
                Debug.LogWarning("TeleportController: no player rig to teleport to " + target.name);
                return;
            }

            var teleporter = rig.GetComponentInChildren<Pritatec.Teleporter.Teleporter>();
            if (teleporter != null)
            {
                teleporter.MoveToPos(target.position, target.rotation * Vector3.forward);
                return;
            }

            rig.PositionOnGround = target.position;
            rig.Rotation = target.rotation;
            Physics.SyncTransforms();
            rig.GetComponentInChildren<SpacesDesktopPlayerController>()?.InitMouseLook();
        }
    }
}
