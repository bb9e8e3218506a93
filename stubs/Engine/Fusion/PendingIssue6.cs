// Temporary stand-in, to be replaced by the full Photon Fusion stand-in (issue 6): the networked rigidbody and the authority request that part 016's TransformResetter names.
using UnityEngine;

namespace Fusion
{
    public partial class NetworkObject
    {
        public void RequestStateAuthority() { }
    }

    public partial class NetworkRigidbody : MonoBehaviour
    {
        public NetworkObject Object => GetComponent<NetworkObject>();

        public void TeleportToPositionRotation(Vector3 position, Quaternion rotation)
        {
            transform.position = position;
            transform.rotation = rotation;
        }
    }
}
