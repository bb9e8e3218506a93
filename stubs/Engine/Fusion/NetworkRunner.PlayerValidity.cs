// Stand-in for Fusion's runner, the member the NPC network object calls: whether a player is in the session.
using System.Linq;

namespace Fusion
{
    public partial class NetworkRunner
    {
        /// <summary>True for a player of the running session (here only the local peer).</summary>
        public bool IsPlayerValid(PlayerRef player) => ActivePlayers.Contains(player);
    }
}
