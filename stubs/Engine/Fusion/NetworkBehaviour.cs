// Stand-in for Photon Fusion's scripting surface: NetworkBehaviour and its life cycle, [Networked] properties with OnChanged handlers, RPC and weaver attributes.
using System;
using UnityEngine;

namespace Fusion
{
    /// <summary>A script the runner simulates: FixedUpdateNetwork each tick, Render each frame.</summary>
    public abstract partial class SimulationBehaviour : MonoBehaviour
    {
        public virtual void FixedUpdateNetwork() { }
        public virtual void Render() { }
    }

    /// <summary>
    /// A script with networked state. It belongs to the NetworkObject above it; Object (and Runner) are set while the object
    /// is spawned and null otherwise. [Networked] properties are plain storage; after each tick the runner calls the
    /// OnChanged handler of every one whose value changed.
    /// </summary>
    public abstract partial class NetworkBehaviour : SimulationBehaviour
    {
        [NonSerialized] internal NetworkObject networkObject;

        public NetworkObject Object => networkObject;
        public NetworkRunner Runner => networkObject != null ? networkObject.Runner : null;
        public bool HasStateAuthority => networkObject != null && networkObject.HasStateAuthority;
        public bool HasInputAuthority => networkObject != null && networkObject.HasInputAuthority;

        public virtual void Spawned() { }
        public virtual void Despawned(NetworkRunner runner, bool hasState) { }
        /// <summary>Copies the inspector's (serialized) values into the networked state at spawn.</summary>
        public virtual void CopyBackingFieldsToState(bool firstTime) { }
        public virtual void CopyStateToBackingFields() { }

        /// <summary>The weaver's check at the top of each [Rpc] method: one sent to proxies only does not run on the state authority.</summary>
        protected bool RpcRunsHere(System.Reflection.MethodBase rpc)
            => !HasStateAuthority || ((RpcAttribute)Attribute.GetCustomAttribute(rpc, typeof(RpcAttribute))).Targets != RpcTargets.Proxies;
    }

    /// <summary>Called on every NetworkBehaviour of an object whose state authority changed.</summary>
    public interface IStateAuthorityChanged
    {
        void StateAuthorityChanged();
    }

    /// <summary>What an OnChanged handler gets: the behaviour whose property changed (it already holds the new value).</summary>
    public struct Changed<T> where T : NetworkBehaviour
    {
        public T Behaviour { get; }
        internal Changed(T behaviour) { Behaviour = behaviour; }
        public void LoadNew() { }
    }

    public delegate void ChangedDelegate<T>(Changed<T> changed) where T : NetworkBehaviour;
    public class NetworkBehaviourCallbacks<T> where T : NetworkBehaviour { }

    public enum OnChangedTargets { Proxies = 1, InputAuthority = 2, StateAuthority = 4, All = 7 }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetworkedAttribute : Attribute
    {
        /// <summary>Name of a static method taking Changed&lt;T&gt;, called after a tick in which the value changed.</summary>
        public string OnChanged { get; set; }
        public OnChangedTargets OnChangedTargets { get; set; } = OnChangedTargets.All;
    }

    /// <summary>Number of elements of a networked array, dictionary or string.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CapacityAttribute : Attribute
    {
        public int Length { get; }
        public CapacityAttribute(int length) { Length = length; }
    }

    [Flags] public enum RpcSources { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = 7 }
    [Flags] public enum RpcTargets { StateAuthority = 1, InputAuthority = 2, Proxies = 4, All = 7 }
    public enum RpcChannel { Reliable, Unreliable }

    /// <summary>Marks a remote procedure call; with one local peer the method runs here (see NetworkBehaviour.RpcRunsHere).</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcSources Sources { get; }
        public RpcTargets Targets { get; }
        public RpcChannel Channel { get; set; }
        public bool InvokeLocal { get; set; } = true;
        public RpcAttribute(RpcSources sources = RpcSources.All, RpcTargets targets = RpcTargets.All) { Sources = sources; Targets = targets; }
    }

    /// <summary>The player a targeted RPC goes to.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RpcTargetAttribute : Attribute { }

    /// <summary>Who sent an RPC: an RPC runs on the peer that calls it, so the local player here.</summary>
    public struct RpcInfo
    {
        public PlayerRef Source => NetworkRunner.LocalPeer;
    }

    // Attributes the weaver leaves on its output.
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DefaultForPropertyAttribute : Attribute
    {
        public DefaultForPropertyAttribute(string propertyName, int wordOffset, int wordCount) { }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkBehaviourWeavedAttribute : Attribute { public NetworkBehaviourWeavedAttribute(int wordCount) { } }
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NetworkStructWeavedAttribute : Attribute { public NetworkStructWeavedAttribute(int wordCount) { } }
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class NetworkInputWeavedAttribute : Attribute { public NetworkInputWeavedAttribute(int wordCount) { } }
}
