using Fusion;

namespace Melritec.Spaces
{
    public abstract partial class SpacesNetworkSyncFusion<T>
    {
        /// <summary>
        /// netId of the linked SpacesNetworkIdentity, set by InitNetId before spawning; 0 means not yet assigned.
        /// </summary>
        [Networked(OnChanged = nameof(OnNetworkIdChanged))]
        public uint SpacesNetworkId { get; set; }
    }
}
