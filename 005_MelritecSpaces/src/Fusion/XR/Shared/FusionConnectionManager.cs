using UnityEngine;
using UnityEngine.SceneManagement;
using System.Threading.Tasks;
using Fusion.XR.Shared.Rig;
using Melritec.Spaces;
using Spaces.Common;
using System.Collections.Generic;
using Fusion.Sockets;

namespace Fusion.XR.Shared
{
    /// <summary>
    /// Component launching all the necessary steps when using Fusion :
    /// - initialize Fusion`s Runner and Scene Manager
    /// - connect to a session
    /// In addition, it will spawn the local user prefab when the local player joins
    /// </summary>
    public class FusionConnectionManager : MonoBehaviour, INetworkRunnerCallbacks
    {
        public bool connectOnStart = false;
        /// <summary>
        /// Runner used for connection. Automatically created if unset.
        /// </summary>
        [Header("Fusion settings")]
        [Tooltip("Fusion runner. Automatically created if not set")]
        static public NetworkRunner runner;
        /// <summary>
        /// SceneManage used to load scenes using Fusion. Created from the current GameObject if unset.
        /// </summary>
        public INetworkSceneManager sceneManager;

        [Header("Room configuration")]
        public GameMode mode = GameMode.Shared;
        public string roomName = "SampleFusionVR";

        // Events
        public event System.Action OnConnectionStatusChanged;
        [Header("Event")]
        public UnityEngine.Events.UnityEvent onWillConnect = new UnityEngine.Events.UnityEvent();

        [Header("Message texts")]
        [SerializeField] private string disconnectMsg = "Disconnected";
        [SerializeField] private string connectMsg = "Connected";

        // Public property to check connection status
        public static bool IsConnectedToServer
        {
            get
            {
                if (runner == null)
                {
                    // Lazy lookup for callers that query before any Awake has run. If no runner
                    // exists, this returns false and searches again on the next call.
                    runner = FindObjectOfType<NetworkRunner>();
                }
                return runner != null && runner.IsConnectedToServer;
            }
        }

        [Header("Local user spawner")]
        public NetworkObject userPrefab;

        private void Awake()
        {
            if (runner == null)
            {
                runner = GetComponent<NetworkRunner>();
            }

            if (runner == null)
            {
                runner = gameObject.AddComponent<NetworkRunner>();
            }

            // Required for this runner to collect local input for simulation.
            runner.ProvideInput = true;
        }

        private async void Start()
        {
            if (connectOnStart)
            {
                await Connect();
            }
        }

        /// <summary>
        /// Launch Fusion connection with the provided room name and mode.
        /// </summary>
        /// <returns></returns>
        public async Task Connect()
        {
            // Added only once. Repeated Connect calls reuse the same scene manager.
            if (sceneManager == null)
            {
                // Create the Scene Manager component if not set previously
                sceneManager = gameObject.AddComponent<NetworkSceneManagerDefault>();
            }

            // Listeners are notified before StartGame. They are notified even when the start then
            // fails.
            onWillConnect?.Invoke();

            // Use the configured mode in multi-user rooms, single mode otherwise
            GameMode connectionMode = RoomController.instance.IsMultiUser ? mode : GameMode.Single;

            // Start or join (depends on gamemode) a session with a specific name
            StartGameResult result = await runner.StartGame(new StartGameArgs()
            {
                GameMode = connectionMode,
                SessionName = roomName,
                Scene = SceneManager.GetActiveScene().buildIndex,
                SceneManager = sceneManager
            });

            if (result.Ok)
            {
                Debug.Log($"[FusionConnection] StartGame succeeded. Session: {roomName}, Mode: {connectionMode}");
            }
            else
            {
                // A failed start is only logged. Nothing is retried or thrown, so callers awaiting
                // Connect cannot tell success from failure.
                Debug.LogError($"[FusionConnection] StartGame FAILED: {result.ShutdownReason} | {result.ErrorMessage}");
            }
        }

        /// <summary>
        /// Disconnect from the current game
        /// </summary>
        public void Disconnect()
        {
            // Does nothing when no runner exists.
            if (runner != null)
            {
                runner.Shutdown();
            }
        }

        #region INetworkRunnerCallbacks (depending on your need you don't need to override all these callbacks, please remove the ones you don't use for better performances)

        public void OnPlayerJoined(NetworkRunner runner, PlayerRef player)
        {
            // Spawn local user associated with the connecting player
            if (player == runner.LocalPlayer)
            {
                // Only the local player's join spawns an avatar, so each client creates just its
                // own. The spawn uses this component's pose and gives input authority to the
                // joining player.
                var playerObject = runner.Spawn(
                   userPrefab,
                   transform.position,
                   transform.rotation,
                   player);

                // The avatar is registered as the player object only when the spawn gave this
                // client input authority.
                if (playerObject.HasInputAuthority)
                {
                    runner.SetPlayerObject(player, playerObject);
                }
            }
        }

        // callback from INetworkRunnerCallbacks interface
        public void OnConnectedToServer(NetworkRunner runner)
        {
            InfoPopup info = FindObjectOfType<InfoPopup>();
            if (info != null)
            {
                info.ShowText(connectMsg, 3);
            }

            UpdateConnectionState();
        }

        // callback from INetworkRunnerCallbacks interface
        public void OnDisconnectedFromServer(NetworkRunner runner)
        {
            InfoPopup info = FindObjectOfType<InfoPopup>();
            if (info != null)
            {
                info.ShowText(disconnectMsg, 10);
            }

            UpdateConnectionState();

            RoomController roomController = FindObjectOfType<RoomController>();
            if (roomController != null)
            {
                // Runs after the state update, so indicators show "disconnected" before the room
                // changes.
                roomController.GotoStartroom(keepTargetRoom: false);
            }
        }

        private void UpdateConnectionState()
        {
            // Toggle UI components to ensure newly spawned items reflect the latest connection state
            ConnectionStateDisplay[] stateDisplays = FindObjectsOfType<ConnectionStateDisplay>(true);
            // The search above includes inactive objects, so hidden indicators are also updated
            // and show the right state once enabled.
            foreach (var display in stateDisplays)
            {
                display.ToggleImage(IsConnectedToServer);
            }
            
            // Specifically update the MediaListManager if it exists
            MediaListManager mediaManager = FindObjectOfType<MediaListManager>(true);
            // The value is read at call time. After a disconnect it is false, so content creation
            // is turned off.
            if (mediaManager != null) mediaManager.ToggleContentCreation(IsConnectedToServer);

            // Notify all local listeners (e.g. area interactables)
            OnConnectionStatusChanged?.Invoke();
        }

        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }

        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason)
        {
            Debug.LogWarning($"[FusionConnection] OnShutdown: {shutdownReason}");
        }

        public void OnConnectFailed(NetworkRunner runner, NetAddress remoteAddress, NetConnectFailedReason reason)
        {
            Debug.LogError($"[FusionConnection] OnConnectFailed: {reason} | Address: {remoteAddress}");
        }

        public void OnSceneLoadDone(NetworkRunner runner) { }

        public void OnInput(NetworkRunner runner, NetworkInput input) { }

        public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }

        public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }

        public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }

        public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) { }

        public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }

        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }

        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, System.ArraySegment<byte> data) { }

        public void OnSceneLoadStart(NetworkRunner runner) { }
        #endregion
    }

}
