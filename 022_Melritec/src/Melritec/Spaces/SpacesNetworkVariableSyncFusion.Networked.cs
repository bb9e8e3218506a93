using Fusion;

namespace Melritec.Spaces
{
    public partial class SpacesNetworkVariableSyncFusion
    {
        // One networked value per variable type; the OnChanged handlers hand them to the local variable components.
        [Networked(OnChanged = nameof(OnNetworkFloatChanged))]
        public float networkFloatSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkIntChanged))]
        public int networkIntSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkBoolChanged))]
        public NetworkBool networkBoolSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkStringChanged))]
        public NetworkString<_128> networkStringSync { get; set; }
    }
}
