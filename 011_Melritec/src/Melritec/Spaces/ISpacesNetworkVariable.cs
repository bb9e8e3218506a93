/*
 * Extends the update-sender contract with a read-only name and nothing more.
 */
namespace Melritec.Spaces
{
    public interface ISpacesNetworkVariable : ISpacesNetworkUpdateSender
    {
        public string name { get; }
    }
}
