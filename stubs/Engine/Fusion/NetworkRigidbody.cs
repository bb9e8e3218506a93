// Stand-in for Photon Fusion's NetworkRigidbody: a network behaviour beside a Rigidbody; a teleport moves the body at once.
using UnityEngine;

namespace Fusion
{
    [RequireComponent(typeof(Rigidbody))]
    public partial class NetworkRigidbody : NetworkBehaviour
    {
        /// <summary>Moves the body to the pose without interpolation.</summary>
        public void TeleportToPositionRotation(Vector3 position, Quaternion rotation)
        {
            var rb = GetComponent<Rigidbody>();
            transform.position = position;
            transform.rotation = rotation;
            rb.position = position;
            rb.rotation = rotation;
        }
    }
}
