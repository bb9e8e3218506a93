// Stand-in for Photon Fusion's session members the room start uses: the session's player count, the player objects, scene objects registered after the start.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fusion
{
    public partial class SessionInfo
    {
        /// <summary>The local peer is the session's only player.</summary>
        public int PlayerCount => IsValid ? 1 : 0;
    }

    [Flags]
    public enum NetworkObjectFlags { None = 0, V1 = 1, IsSceneObject = 2, ActivatedByUser = 4 }

    public static class NetworkObjectFlagsExtensions
    {
        public static bool IsSceneObject(this NetworkObjectFlags flags) => (flags & NetworkObjectFlags.IsSceneObject) != 0;
        public static bool IsActivatedByUser(this NetworkObjectFlags flags) => (flags & NetworkObjectFlags.ActivatedByUser) != 0;
    }

    public partial class NetworkObject
    {
        [NonSerialized] Guid networkGuid;

        /// <summary>Every object counts as placed in a scene; one that is already attached is left as it is.</summary>
        public NetworkObjectFlags Flags => NetworkObjectFlags.V1 | NetworkObjectFlags.IsSceneObject;

        /// <summary>An identity of its own per object.</summary>
        public Guid NetworkGuid
        {
            get
            {
                if (networkGuid == Guid.Empty) networkGuid = Guid.NewGuid();
                return networkGuid;
            }
        }
    }

    public partial class NetworkRunner
    {
        /// <summary>Attaches the scene's objects that were loaded after the start, as StartGame attaches those already there.</summary>
        public void RegisterSceneObjects(IEnumerable<NetworkObject> sceneObjects)
        {
            if (!IsRunning) return;
            foreach (var o in sceneObjects) if (o != null && o.runner == null) Attach(o, null, null);
        }
    }
}
