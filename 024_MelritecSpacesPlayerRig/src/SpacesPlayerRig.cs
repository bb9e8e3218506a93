using Fusion.XR.Shared.Rig;
using Melritec.Spaces.Utils;
using UnityEngine;

namespace Melritec.Spaces.PlayerRig
{
    /// <summary>
    /// Player Rigs are basically camera rigs for context-specific cameras. The workflow is:
    /// 
    /// 1. Copy a rig prefab to the Lobby (or another entry point Scene).
    /// 2. When loading a new scene, the player Rig can be passed to the <see cref="SpacesRigManager.ActivateRig(SpacesPlayerRig)"/> function and it will persist between scene loads
    /// 3. Each rig will track where the player is by storing position and rotation of the rig, so to move the player in the world, move the rig.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public abstract class SpacesPlayerRig : SceneSingleton<SpacesPlayerRig>
    {
        /// <summary>
        /// Type of this Rig
        /// </summary>
        public abstract SpacesPlayerRigType RigType { get; }

        /// <summary>
        /// A reference to the transform that serves as root for the related player rig.
        /// </summary>
        public Transform Root => _root;
        [SerializeField] private Transform _root;

        /// <summary>
        /// Reference to the head of the player rig, which is either the
        /// VR headset, or a camera in a fixed location relative to the
        /// view on desktop or mobile platforms.
        /// </summary>
        public Transform Head => _head;
        [Tooltip("Either VR Headset position, or a fixed position on 2D platforms")]
        [SerializeField] private Transform _head;

        /// <summary>
        /// Reference to the Camera of the player rig.
        /// </summary>
        public Camera MainCamera => _camera;
        [SerializeField] private Camera _camera;

        /// <summary>
        /// Reference to the HardwareRig used by the player rig,
        /// </summary>
        public HardwareRig HardwareRig => _hardwareRig;
        [SerializeField] private HardwareRig _hardwareRig;

        /// <summary>
        /// Access to the player rigs rotation in world coordinates.
        /// </summary>
        public Quaternion Rotation
        {
            get => _root.rotation;
            set
            {
                var currentHeadPosition = HeadPosition;
                _root.rotation = value;
                // Moving the root by the head's shift makes the rotation pivot around the head
                // instead of the root origin. For example, with the head one unit in front of the
                // root, a 180 degree turn would swing the head two units without this correction.
                _root.position += currentHeadPosition - HeadPosition;
            }
        }

        /// <summary>
        /// Position of the head of the player rig in world space.
        /// </summary>
        public Vector3 HeadPosition => _camera.transform.position;

        /// <summary>
        /// Position of the player rig on the ground.
        /// </summary>
        public Vector3 PositionOnGround
        {
            get
            {
                // Working in root space drops only the height above the root's plane, so this
                // stays correct when the root is tilted.
                var rootSpaceHeadPosition = _root.InverseTransformPoint(HeadPosition);
                rootSpaceHeadPosition.y = 0;
                return _root.TransformPoint(rootSpaceHeadPosition);
            }
            set
            {
                // Moves the whole rig so the head's ground point lands on the value; the head's
                // offset from the root is kept.
                _root.position += value - PositionOnGround;
            }
        }
    }
}
