using System;

namespace Melritec.Spaces
{
    /// <summary>
    /// Object that handle update of a object in a network context. 
    /// </summary>
    public interface ISpacesNetworkUpdateSender
    {
        /// <summary>
        /// Network identity the updates belong to; sendUpdateDelegate is set externally and called
        /// to send.
        /// </summary>
        public SpacesNetworkIdentity identity { get; }
        public Action sendUpdateDelegate { get; set; }
    }
}
