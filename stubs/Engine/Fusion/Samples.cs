// Stand-in for Photon Fusion's sample and inspector pieces: NetworkPrefabRef, NetworkCharacterControllerPrototype, [UnitySerializeField], the runner's input and config, PlayerRef.RawEncoded.
using System;
using UnityEngine;

namespace Fusion
{
    /// <summary>A reference to a network prefab (here the prefab itself).</summary>
    [Serializable]
    public partial struct NetworkPrefabRef
    {
        [SerializeField] GameObject prefab;
        public NetworkPrefabRef(GameObject prefab) { this.prefab = prefab; }
        public GameObject Prefab => prefab;
        public bool IsValid => prefab != null;
    }

    /// <summary>Shows a [Networked] property in the inspector (no effect here).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class UnitySerializeFieldAttribute : Attribute { }

    /// <summary>The project settings a session runs with.</summary>
    public partial class NetworkProjectConfig
    {
        public partial class SimulationConfig { public int DefaultPlayers = 10; }
        public SimulationConfig Simulation = new SimulationConfig();
    }

    public partial struct PlayerRef
    {
        /// <summary>The player's encoded value: PlayerId + 1, 0 for none.</summary>
        public int RawEncoded => raw;
    }

    public partial class NetworkRunner
    {
        [NonSerialized] NetworkProjectConfig config;
        public NetworkProjectConfig Config => config ??= new NetworkProjectConfig();

        /// <summary>The input the local player provided for this tick, if it is of type T.</summary>
        internal bool TryGetInput<T>(out T data) where T : struct, INetworkInput
        {
            data = default;
            return input != null && input.TryGet(out data);
        }

        public NetworkObject Spawn(NetworkPrefabRef prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null,
            OnBeforeSpawned onBeforeSpawned = null)
            => Spawn(prefab.Prefab, position, rotation, inputAuthority, onBeforeSpawned);
    }

    public abstract partial class NetworkBehaviour
    {
        /// <summary>This tick's input, on the object whose input authority provided it.</summary>
        protected bool GetInput<T>(out T input) where T : struct, INetworkInput
        {
            input = default;
            return HasInputAuthority && Runner != null && Runner.TryGetInput(out input);
        }
    }

    /// <summary>Moves the CharacterController beside it as the networked character's body.</summary>
    [RequireComponent(typeof(CharacterController))]
    public partial class NetworkCharacterControllerPrototype : NetworkBehaviour
    {
        public void Move(Vector3 direction) => GetComponent<CharacterController>().Move(direction);
    }
}
