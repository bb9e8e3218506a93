// Stand-in for Photon Fusion's NetworkRunner: a local session of one peer that spawns objects, runs the ticks (authority requests, input, FixedUpdateNetwork, OnChanged handlers) and Render each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Fusion.Sockets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Fusion
{
    public enum GameMode { Single = 1, Shared, Server, Host, Client, AutoHostOrClient }
    public enum ShutdownReason { Ok, Error, IncompatibleConfiguration, ServerInRoom, DisconnectedByPluginLogic, GameClosed, GameNotFound }

    public class StartGameArgs
    {
        public GameMode GameMode;
        public string SessionName;
        public int Scene;
        public INetworkSceneManager SceneManager;
    }

    public class StartGameResult
    {
        public bool Ok { get; internal set; }
        public ShutdownReason ShutdownReason { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public partial class SessionInfo
    {
        public string Name { get; internal set; }
        public bool IsValid => Name != null;
    }

    public interface INetworkSceneManager { }
    /// <summary>The default scene manager: scenes stay as they are (the session runs in the loaded scene).</summary>
    public class NetworkSceneManagerDefault : MonoBehaviour, INetworkSceneManager { }

    public struct SimulationMessagePtr { }
    public class HostMigrationToken { }
    public static class NetworkRunnerCallbackArgs
    {
        public class ConnectRequest { }
    }

    public interface INetworkRunnerCallbacks
    {
        void OnPlayerJoined(NetworkRunner runner, PlayerRef player);
        void OnPlayerLeft(NetworkRunner runner, PlayerRef player);
        void OnInput(NetworkRunner runner, NetworkInput input);
        void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input);
        void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason);
        void OnConnectedToServer(NetworkRunner runner);
        void OnDisconnectedFromServer(NetworkRunner runner);
        void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token);
        void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason);
        void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message);
        void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList);
        void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data);
        void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken);
        void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data);
        void OnSceneLoadDone(NetworkRunner runner);
        void OnSceneLoadStart(NetworkRunner runner);
    }

    /// <summary>
    /// One local session. StartGame succeeds at once (the local peer is the only player and the shared-mode master);
    /// the NetworkObjects of the loaded scene are attached then. Each fixed step is a tick: requested authority is
    /// granted, input is gathered from the callbacks, FixedUpdateNetwork runs, and the OnChanged handler of each
    /// [Networked] property whose value changed is called.
    /// </summary>
    public partial class NetworkRunner : MonoBehaviour
    {
        public delegate void OnBeforeSpawned(NetworkRunner runner, NetworkObject obj);

        internal static readonly PlayerRef LocalPeer = new PlayerRef(1);
        static readonly List<NetworkRunner> running = new List<NetworkRunner>();

        [NonSerialized] GameMode gameMode;
        [NonSerialized] string sessionName;
        [NonSerialized] int tick;
        [NonSerialized] uint lastId;
        [NonSerialized] bool shutdown;
        [NonSerialized] readonly List<NetworkObject> objects = new List<NetworkObject>();
        [NonSerialized] readonly List<INetworkRunnerCallbacks> callbacks = new List<INetworkRunnerCallbacks>();
        [NonSerialized] readonly Dictionary<NetworkBehaviour, object[]> snapshots = new Dictionary<NetworkBehaviour, object[]>();
        [NonSerialized] NetworkInput input;

        static NetworkRunner()
        {
            // In this stub a tick runs once per Unity fixed step and calls FixedUpdateNetwork once
            // per behaviour, with no rollback or resimulation. Fusion ticks at its own configured
            // rate and resimulates predicted ticks on clients.
            Engine.FixedStep += () => { foreach (var r in running.ToArray()) if (r != null) r.Tick_(); };
            Engine.PreLateUpdate += () => { foreach (var r in running.ToArray()) if (r != null) r.RenderAll(); };
            Engine.Resetting += running.Clear;
        }

        public bool IsRunning { get; private set; }
        public bool IsShutdown => shutdown;
        public bool IsConnectedToServer => IsRunning && gameMode != GameMode.Single;
        public bool IsServer => IsRunning && (gameMode == GameMode.Server || gameMode == GameMode.Host || gameMode == GameMode.Single);
        public bool IsClient => IsRunning && !IsServer;
        /// <summary>
        /// Any Shared-mode run counts as master client here, because the local peer is the only
        /// player. In Fusion only one client of a shared session is the master.
        /// </summary>
        public bool IsSharedModeMasterClient => IsRunning && gameMode == GameMode.Shared;
        public GameMode GameMode => gameMode;
        public PlayerRef LocalPlayer => IsRunning ? LocalPeer : PlayerRef.None;
        /// <summary>
        /// Only the local peer is ever listed here, whereas Fusion lists every player connected to
        /// the session.
        /// </summary>
        public IEnumerable<PlayerRef> ActivePlayers => IsRunning ? new[] { LocalPeer } : new PlayerRef[0];
        public bool ProvideInput { get; set; }
        public int Tick => tick;
        /// <summary>
        /// This is Unity's fixed timestep in this stub, unlike Fusion, where DeltaTime is one over
        /// the tick rate set in the project's network config.
        /// </summary>
        public float DeltaTime => Time.fixedDeltaTime;
        public float SimulationTime => tick * Time.fixedDeltaTime;
        public SessionInfo SessionInfo => new SessionInfo { Name = IsRunning ? sessionName : null };

        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            // StartGame completes at once here, with no connection, matchmaking or scene load.
            // Fusion's StartGame is asynchronous and connects to the Photon Cloud or a server
            // before it reports a result.
            if (IsRunning) return Task.FromResult(new StartGameResult { Ok = false, ShutdownReason = ShutdownReason.Error, ErrorMessage = "already running" });
            gameMode = args.GameMode == 0 ? GameMode.Shared : args.GameMode;
            sessionName = args.SessionName;
            IsRunning = true;
            shutdown = false;
            running.Add(this);
            foreach (var c in GetComponents<INetworkRunnerCallbacks>()) AddCallbacks(c);
            foreach (var o in Object.FindObjectsOfType<NetworkObject>()) if (o.runner == null) Attach(o, null, null);
            foreach (var c in callbacks.ToArray()) c.OnConnectedToServer(this);
            foreach (var c in callbacks.ToArray()) c.OnPlayerJoined(this, LocalPeer);
            return Task.FromResult(new StartGameResult { Ok = true, ShutdownReason = ShutdownReason.Ok });
        }

        public Task Shutdown(bool destroyGameObject = true, ShutdownReason shutdownReason = ShutdownReason.Ok)
        {
            if (!IsRunning) return Task.CompletedTask;
            foreach (var o in objects.ToArray()) if (o != null) Despawn(o);
            IsRunning = false;
            shutdown = true;
            running.Remove(this);
            foreach (var c in callbacks.ToArray()) c.OnShutdown(this, shutdownReason);
            if (destroyGameObject) Destroy(gameObject);
            return Task.CompletedTask;
        }

        public void AddCallbacks(params INetworkRunnerCallbacks[] list) { foreach (var c in list) if (!callbacks.Contains(c)) callbacks.Add(c); }
        public void RemoveCallbacks(params INetworkRunnerCallbacks[] list) { foreach (var c in list) callbacks.Remove(c); }

        /// <summary>Instantiates the prefab, attaches it (onBeforeSpawned runs before Spawned, as Fusion does) and returns it.</summary>
        public NetworkObject Spawn(GameObject prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null,
            OnBeforeSpawned onBeforeSpawned = null, bool isSceneObject = false)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            if (prefab.GetComponent<NetworkObject>() == null) { Debug.LogError($"Prefab {prefab.name} has no NetworkObject."); return null; }
            var go = Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation);
            var no = go.GetComponent<NetworkObject>();
            Attach(no, inputAuthority, onBeforeSpawned);
            return no;
        }

        public NetworkObject Spawn(NetworkObject prefab, Vector3? position = null, Quaternion? rotation = null, PlayerRef? inputAuthority = null,
            OnBeforeSpawned onBeforeSpawned = null, bool isSceneObject = false)
            => Spawn(prefab.gameObject, position, rotation, inputAuthority, onBeforeSpawned, isSceneObject);

        public void Despawn(NetworkObject obj)
        {
            if (obj == null || obj.runner != this) return;
            foreach (var b in obj.Behaviours.ToArray()) { b.Despawned(this, false); snapshots.Remove(b); }
            foreach (var b in obj.Behaviours) b.networkObject = null;
            objects.Remove(obj);
            obj.runner = null;
            Destroy(obj.gameObject);
        }

        public bool TryFindObject(NetworkId id, out NetworkObject obj)
        {
            obj = objects.FirstOrDefault(o => o != null && o.id == id);
            return obj != null;
        }

        void Attach(NetworkObject no, PlayerRef? inputAuthority, OnBeforeSpawned onBeforeSpawned)
        {
            no.runner = this;
            no.id = new NetworkId { Raw = ++lastId };
            no.stateAuthority = LocalPeer;
            no.inputAuthority = inputAuthority ?? LocalPeer;
            objects.Add(no);
            var behaviours = no.Behaviours.ToArray();
            foreach (var b in behaviours)
            {
                b.networkObject = no;
                NetworkedProperties.Allocate(b);
                b.CopyBackingFieldsToState(true);
            }
            // Values set before the spawn (onBeforeSpawned) differ from the inspector's, so their handlers run after the first tick.
            foreach (var b in behaviours) snapshots[b] = NetworkedProperties.Snapshot(b);
            onBeforeSpawned?.Invoke(this, no);
            foreach (var b in behaviours) b.Spawned();
        }

        void Tick_()
        {
            tick++;
            objects.RemoveAll(o => o == null);
            foreach (var o in objects.ToArray())
                if (o.authorityRequested) { o.authorityRequested = false; o.SetStateAuthority(LocalPeer); }
            if (ProvideInput)
            {
                input = new NetworkInput();
                foreach (var c in callbacks.ToArray()) c.OnInput(this, input);
            }
            foreach (var b in LiveBehaviours()) b.FixedUpdateNetwork();
            foreach (var b in LiveBehaviours())
                if (snapshots.TryGetValue(b, out var old)) snapshots[b] = NetworkedProperties.CallChanged(b, old);
        }

        void RenderAll()
        {
            foreach (var b in LiveBehaviours()) b.Render();
        }

        IEnumerable<NetworkBehaviour> LiveBehaviours() =>
            objects.ToArray().Where(o => o != null).SelectMany(o => o.Behaviours).Where(b => b.isActiveAndEnabled && b.networkObject != null).ToArray();
    }

    /// <summary>
    /// Does the weaver's part for the [Networked] properties: gives networked collections their storage, keeps a copy of
    /// the values and calls the OnChanged handlers (static methods taking Changed&lt;T&gt;) of those that changed.
    /// </summary>
    static class NetworkedProperties
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, (PropertyInfo prop, MethodInfo handler)[]> cache = new Dictionary<Type, (PropertyInfo, MethodInfo)[]>();

        static (PropertyInfo prop, MethodInfo handler)[] For(Type type)
        {
            if (cache.TryGetValue(type, out var list)) return list;
            var found = new List<(PropertyInfo, MethodInfo)>();
            for (var t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (var p in t.GetProperties(Flags))
                {
                    var attr = p.GetCustomAttribute<NetworkedAttribute>();
                    if (attr == null) continue;
                    MethodInfo handler = null;
                    if (!string.IsNullOrEmpty(attr.OnChanged))
                        for (var h = t; h != null && handler == null; h = h.BaseType)
                            handler = h.GetMethods(Flags).FirstOrDefault(m => m.Name == attr.OnChanged && m.IsStatic && m.GetParameters().Length == 1);
                    found.Add((p, handler));
                }
            return cache[type] = found.ToArray();
        }

        /// <summary>Networked arrays and dictionaries are get-only properties: their storage is set on the backing field.</summary>
        public static void Allocate(NetworkBehaviour b)
        {
            foreach (var (p, _) in For(b.GetType()))
            {
                var t = p.PropertyType;
                if (!t.IsGenericType) continue;
                var def = t.GetGenericTypeDefinition();
                if (def != typeof(NetworkArray<>) && def != typeof(NetworkDictionary<,>)) continue;
                int capacity = p.GetCustomAttribute<CapacityAttribute>()?.Length ?? 1;
                var value = Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { capacity }, null);
                var field = p.DeclaringType.GetField($"<{p.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) field.SetValue(b, value);
                else if (p.CanWrite) p.SetValue(b, value);
            }
        }

        public static object[] Snapshot(NetworkBehaviour b) =>
            For(b.GetType()).Select(e => { var v = e.prop.GetValue(b); return v is INetworkCollection c ? c.Snapshot() : v; }).ToArray();

        public static object[] CallChanged(NetworkBehaviour b, object[] old)
        {
            var props = For(b.GetType());
            var now = Snapshot(b);
            for (int i = 0; i < props.Length; i++)
            {
                var current = props[i].prop.GetValue(b);
                bool same = current is INetworkCollection c ? c.SameAs(old[i]) : Equals(current, old[i]);
                if (same || props[i].handler == null) continue;
                var changedType = props[i].handler.GetParameters()[0].ParameterType;
                var changed = Activator.CreateInstance(changedType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { b }, null);
                try { props[i].handler.Invoke(null, new[] { changed }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, b); }
            }
            return now;
        }
    }
}

namespace Fusion.Sockets
{
    public struct NetAddress { }
    public enum NetConnectFailedReason { Timeout = 1, ServerFull, ServerRefused }
}
