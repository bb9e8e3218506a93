// Stand-in for Fusion's player lookups on the runner: the object each player registered.
using System.Collections.Generic;
using UnityEngine;

namespace Fusion
{
    public partial class NetworkRunner
    {
        [System.NonSerialized] readonly Dictionary<PlayerRef, NetworkObject> playerObjects = new Dictionary<PlayerRef, NetworkObject>();

        public void SetPlayerObject(PlayerRef player, NetworkObject obj) => playerObjects[player] = obj;

        public NetworkObject GetPlayerObject(PlayerRef player) =>
            playerObjects.TryGetValue(player, out var obj) && obj != null ? obj : null;
    }
}
