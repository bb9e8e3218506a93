/*
 * Extends the update-sender contract with a name and a NetworkToLocal call.
 */
namespace Melritec.Spaces
{
    public interface ISpacesNetworkEvent : ISpacesNetworkUpdateSender
    {
        public string name { get; }

        public void NetworkToLocal();
    }
}
