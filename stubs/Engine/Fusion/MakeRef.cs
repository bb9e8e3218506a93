// Stand-in for Photon Fusion's NetworkBehaviour.MakeRef: the storage of a [Networked] ref property of a network struct (one per property).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Fusion
{
    public abstract partial class NetworkBehaviour
    {
        [System.NonSerialized] Dictionary<string, object> refStorage;

        /// <summary>A reference to the networked struct held for the property calling it.</summary>
        protected ref T MakeRef<T>([CallerMemberName] string property = null) where T : struct, INetworkStruct
        {
            refStorage ??= new Dictionary<string, object>();
            if (!refStorage.TryGetValue(property, out var box)) refStorage[property] = box = new StrongBox<T>();
            return ref ((StrongBox<T>)box).Value;
        }
    }
}
