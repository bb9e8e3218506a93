// Stand-in for Photon Realtime's client (Photon.Realtime): its connection state with the change event, and the interest groups it listens to.
using System;
using System.Collections.Generic;

namespace Photon.Realtime
{
    public enum ClientState { Disconnected, Joined }

    public partial class LoadBalancingClient
    {
        readonly HashSet<byte> groups = new HashSet<byte>();
        ClientState state = ClientState.Disconnected;

        /// <summary>Raised with the previous and the new state.</summary>
        public event Action<ClientState, ClientState> StateChanged;

        public ClientState State
        {
            get => state;
            set
            {
                if (state == value) return;
                var previous = state;
                state = value;
                if (value != ClientState.Joined) groups.Clear();
                StateChanged?.Invoke(previous, value);
            }
        }

        /// <summary>The interest groups this client receives voices of (besides the default group 0).</summary>
        public IReadOnlyCollection<byte> Groups => groups;

        /// <summary>Leaves the groups to remove, then joins the groups to add; only possible while joined.</summary>
        public bool OpChangeGroups(byte[] groupsToRemove, byte[] groupsToAdd)
        {
            if (state != ClientState.Joined) return false;
            if (groupsToRemove != null) foreach (var g in groupsToRemove) groups.Remove(g);
            if (groupsToAdd != null) foreach (var g in groupsToAdd) groups.Add(g);
            return true;
        }
    }
}
