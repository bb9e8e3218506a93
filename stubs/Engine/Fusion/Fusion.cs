// Stand-in for Photon Fusion's NetworkObject (one local peer: it holds state and input authority, can release and request state authority) and the XR hardware rig.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fusion
{
    public partial class NetworkObject : MonoBehaviour
    {
        [NonSerialized] internal NetworkRunner runner;
        [NonSerialized] internal NetworkId id;
        [NonSerialized] internal PlayerRef stateAuthority = NetworkRunner.LocalPeer;
        [NonSerialized] internal PlayerRef inputAuthority = NetworkRunner.LocalPeer;
        [NonSerialized] internal bool authorityRequested;

        public NetworkRunner Runner => runner;
        public NetworkId Id => id;
        public bool IsValid => runner != null;
        public PlayerRef StateAuthority => stateAuthority;
        public PlayerRef InputAuthority => inputAuthority;
        /// <summary>Offline (not spawned) the one local peer owns the state.</summary>
        public bool HasStateAuthority => stateAuthority == NetworkRunner.LocalPeer;
        public bool HasInputAuthority => inputAuthority == NetworkRunner.LocalPeer;

        /// <summary>Asks for state authority: nobody else holds it, so it is granted at the next tick (at once when not spawned).</summary>
        public void RequestStateAuthority()
        {
            if (HasStateAuthority) return;
            if (runner != null && runner.IsRunning) authorityRequested = true;
            else SetStateAuthority(NetworkRunner.LocalPeer);
        }

        /// <summary>Gives up state authority: the object then has none until someone requests it.</summary>
        public void ReleaseStateAuthority()
        {
            authorityRequested = false;
            if (HasStateAuthority) SetStateAuthority(PlayerRef.None);
        }

        internal void SetStateAuthority(PlayerRef player)
        {
            if (stateAuthority == player) return;
            stateAuthority = player;
            foreach (var listener in GetComponentsInChildren<IStateAuthorityChanged>(true)) listener.StateAuthorityChanged();
        }

        internal IEnumerable<NetworkBehaviour> Behaviours => GetComponentsInChildren<NetworkBehaviour>(true);
    }
}

namespace Fusion.XR.Shared.Rig
{
    public partial class HardwareRig : MonoBehaviour { }
}
