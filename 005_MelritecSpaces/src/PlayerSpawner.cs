/*
 * Returns the local player to a spawn point, both on demand and every frame the rig sits at or
 * below a height threshold. A reset finds every PlayerSpawnLocation in the scene and picks one at
 * random; if none exist it uses the last recorded pose, or the origin if none was ever recorded.
 * The pose is applied through the current rig's Teleporter when it has one, otherwise by moving
 * the rig or the serialized local player directly, and the pose is then remembered. Every path
 * ends by clearing the motion of the first 2D player controller found.
 */
using Melritec.Spaces.MobileControls;
using Melritec.Spaces.PlayerMovement;
using Melritec.Spaces.PlayerRig;
using Melritec.Spaces.Utils;
using Pritatec.Teleporter;
using UnityEngine;
using Spaces.Common;

namespace Melritec.Spaces
{
    public class PlayerSpawner : MonoBehaviour
    {
        #region Fields
        /// <summary>
        /// Refilled on each SetPlayerToStartPosition call; GetRandomStartPose indexes it, so it
        /// must be filled and non-empty before that is called.
        /// </summary>
        private PlayerSpawnLocation[] startPoses;
        [SerializeField] private Transform localPlayer;
        [Tooltip("Move player back to start position when fallen below this height.")]
        [SerializeField] private float _respawnHeightThreshold = -100f;
        private Pose lastPlayerSpawnPose;
        /// <summary>
        /// Lets the no-spawn-location fallback tell a recorded pose apart from the default Pose
        /// field value.
        /// </summary>
        private bool hasSpawnPose;

        public Pose LastPlayerSpawnPose => lastPlayerSpawnPose;

        public void RecordSpawnPose(Pose pose)
        {
            lastPlayerSpawnPose = pose;
            hasSpawnPose = true;
        }
        #endregion

        #region Tick

        private void LateUpdate()
        {
            // The comparison is inclusive, so with the default of -100 a rig at exactly y = -100
            // is reset; this check repeats every frame while the rig stays that low.
            if (SceneSingleton<SpacesPlayerRig>.Instance != null &&
                SceneSingleton<SpacesPlayerRig>.Instance.transform.position.y <= _respawnHeightThreshold)
            {
                // Spaces client fell through the floor, set back to start position.
                Debug.LogWarning("Player fell below respawn height threshold, moving back to start position.", gameObject);
                SetPlayerToStartPosition();
            }
        }

        #endregion

        #region Methods

        public void SetPlayerToStartPosition()
        {
            startPoses = UnityEngine.Object.FindObjectsOfType<PlayerSpawnLocation>();
            if (startPoses == null || startPoses.Length == 0)
            {
                Pose fallback = hasSpawnPose ? lastPlayerSpawnPose : new Pose(Vector3.zero, Quaternion.identity);
                Debug.LogWarning("Could not find any PlayerSpawnLocations. Falling back to " +
                                 (hasSpawnPose ? "last known spawn pose." : "origin."));

                if (SceneSingleton<SpacesPlayerRig>.Instance != null)
                {
                    SceneSingleton<SpacesPlayerRig>.Instance.PositionOnGround = fallback.position;
                    SceneSingleton<SpacesPlayerRig>.Instance.Rotation = fallback.rotation;
                    // Pushes the new transform into the physics scene at once, so colliders are
                    // not evaluated at the old position before the next simulation step.
                    Physics.SyncTransforms();

                    var ctrl = SceneSingleton<SpacesPlayerRig>.Instance.GetComponentInChildren<SpacesDesktopPlayerController>();
                    if (ctrl != null)
                    {
                        ctrl.InitMouseLook();
                    }
                }

                ResetPlayerMotion();
                return;
            }

            if (SpacesRigManager.Instance != null)
                // Find the Teleporter in the currently active rig and use that to teleport the Player
            {
                var teleporter = SpacesRigManager.Instance.CurrentRig.GetComponentInChildren<Teleporter>();
                if (teleporter != null)
                {
                    var pose = GetRandomStartPose();
                    // The teleporter takes a facing direction rather than a rotation, so the pose
                    // rotation is turned into its forward vector.
                    teleporter.MoveToPos(pose.position, pose.rotation * Vector3.forward);
                    lastPlayerSpawnPose = pose;
                    hasSpawnPose = true;
                }
                else
                {
                    // A rig without a Teleporter is moved directly, using its root transform.
                    SetToStartPosition(SpacesRigManager.Instance.CurrentRig.transform);
                }
            }
            else
            {
                SetToStartPosition(localPlayer);
            }

            ResetPlayerMotion();
        }

        private void ResetPlayerMotion()
        {
            ISpaces2DPlayerController controller = null;

            // The rig manager's current rig takes priority; the scene rig and then localPlayer are
            // only searched when there is no manager or no current rig.
            if (SpacesRigManager.Instance != null && SpacesRigManager.Instance.CurrentRig != null)
            {
                controller = SpacesRigManager.Instance.CurrentRig.GetComponentInChildren<ISpaces2DPlayerController>();
            }
            else if (SceneSingleton<SpacesPlayerRig>.Instance != null)
            {
                controller = SceneSingleton<SpacesPlayerRig>.Instance.GetComponentInChildren<ISpaces2DPlayerController>();
            }
            else if (localPlayer != null)
            {
                controller = localPlayer.GetComponentInChildren<ISpaces2DPlayerController>();
            }

            controller?.ResetMotion();
        }

        /// <summary>
        /// Sets given transforms position and rotation to random start pose.
        /// </summary>
        /// <param name="trans"></param>
        private void SetToStartPosition(Transform trans)
        {
            if (trans == null)
            {
                return;
            }

            Pose pose = GetRandomStartPose();

            var controller = trans.GetComponent<CharacterController>();
            if (controller != null)
            {
                // The controller is disabled around the move because an enabled
                // CharacterController can overwrite a direct transform change with its own
                // position.
                controller.enabled = false;
                controller.transform.position = pose.position;
                controller.transform.rotation = pose.rotation;
                controller.enabled = true;
                if (controller.GetComponent<SpacesDesktopPlayerController>() != null)
                {
                    controller.GetComponent<SpacesDesktopPlayerController>().InitMouseLook();
                }
            }
            else
            {
                trans.position = pose.position;
                trans.rotation = pose.rotation;
            }

            lastPlayerSpawnPose = pose;
            hasSpawnPose = true;
        }

        private Pose GetRandomStartPose()
        {
            // The integer overload of Random.Range excludes the upper bound, so with 3 spawn
            // locations the index is 0, 1 or 2.
            return startPoses[UnityEngine.Random.Range(0, startPoses.Length)].GetStartPose();
        }
        #endregion

    }
}
