/*
 * Starts a Fusion network session from three on-screen buttons, spawns one networked player object
 * per joined player on the server side, and sends keyboard movement as network input. OnGUI calls
 * StartGame, which adds a NetworkRunner and a NetworkSceneManagerDefault to this GameObject. The
 * runner then calls back into OnPlayerJoined, OnPlayerLeft and OnInput. The join and leave
 * callbacks share the _spawnedCharacters map. The remaining interface callbacks are empty.
 */
using System;
using System.Collections.Generic;
using Fusion;
using Fusion.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces
{
  public class BasicSpawner : MonoBehaviour, INetworkRunnerCallbacks
  {

    /// <summary>
    /// Stays null until a button is pressed. OnGUI draws the buttons only while it is null, so once
    /// any mode starts the buttons disappear.
    /// </summary>
    private NetworkRunner _runner;
    [SerializeField] private NetworkPrefabRef _playerPrefab;
    /// <summary>
    /// Filled only on the server in OnPlayerJoined and emptied in OnPlayerLeft, so on pure clients
    /// it stays empty.
    /// </summary>
    private Dictionary<PlayerRef, NetworkObject> _spawnedCharacters = new Dictionary<PlayerRef, NetworkObject>();

    public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input)  {}
    public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) {}
    public void OnConnectedToServer(NetworkRunner runner) {}
    public void OnDisconnectedFromServer(NetworkRunner runner) {}
    public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) {}
    public void OnConnectFailed(NetworkRunner runner, Fusion.Sockets.NetAddress remoteAddress, NetConnectFailedReason reason) {}
    public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) {}
    public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) {}
    public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) {}
    public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) {}
    public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data) { }
    public void OnSceneLoadDone(NetworkRunner runner) { }
    public void OnSceneLoadStart(NetworkRunner runner) { }

    /// <summary>
    /// Is async void, so OnGUI fires it and returns at once. _runner is assigned before the first
    /// await, which hides the buttons on the next GUI pass even while the session is still
    /// starting.
    /// </summary>
    async void StartGame(GameMode mode)
    {
      // Create the Fusion runner and let it know that we will be providing user input
      _runner = gameObject.AddComponent<NetworkRunner>();
      // With ProvideInput set, the runner asks this component for input each tick through OnInput.
      _runner.ProvideInput = true;

      // Start or join (depends on gamemode) a session with a specific name
      await _runner.StartGame(new StartGameArgs()
      {
        GameMode = mode,
        SessionName = "TestRoom",
        Scene = SceneManager.GetActiveScene().buildIndex,
        SceneManager = gameObject.AddComponent<NetworkSceneManagerDefault>()
      });
    }

      /// <summary>
      /// Draws three 200x40 buttons stacked at the top left, at y 0, 40 and 80.
      /// </summary>
      void OnGUI()
      {
          if (_runner == null)
          {
              if (GUI.Button(new Rect(0, 0, 200, 40), "Host"))
              {
                  StartGame(GameMode.Host);
              }
              if (GUI.Button(new Rect(0, 40, 200, 40), "Join"))
              {
                  StartGame(GameMode.Client);
              }
          
              if (GUI.Button(new Rect(0, 80, 200, 40), "Shared"))
              {
                  StartGame(GameMode.Shared);
              }
          }
      }

      public void OnPlayerJoined(NetworkRunner runner, PlayerRef player)
      {
          // Only the server or host spawns. Spawn x is (RawEncoded % DefaultPlayers) * 3: for
          // example, raw value 5 with 4 default players gives x = 3, y = 1. Players therefore sit
          // 3 units apart and positions repeat after DefaultPlayers players.
          if (runner.IsServer)
          {
              // Create a unique position for the player
              Vector3 spawnPosition = new Vector3((player.RawEncoded % runner.Config.Simulation.DefaultPlayers) * 3, 1, 0);
              // Passing player as the input authority lets that client's OnInput data drive this
              // object.
              NetworkObject networkPlayerObject = runner.Spawn(_playerPrefab, position: spawnPosition, rotation: Quaternion.identity, player);
              // Dictionary.Add throws if the same PlayerRef is added again before OnPlayerLeft
              // removes it.
              _spawnedCharacters.Add(player, networkPlayerObject);
          }
      }

      public void OnPlayerLeft(NetworkRunner runner, PlayerRef player)
      {
          // Despawns only objects this instance spawned; players with no entry are ignored.
          if (_spawnedCharacters.TryGetValue(player, out NetworkObject networkObject))
          {
              runner.Despawn(networkObject);
              _spawnedCharacters.Remove(player);
          }
      }

      public void OnInput(NetworkRunner runner, NetworkInput input)
      {
          // Direction starts at zero every tick, and keys add unit vectors without normalizing. W
          // and D together give (1, 0, 1), about 1.41 long, while W and S cancel to zero.
          NetworkInputData data = new NetworkInputData();

          if (Input.GetKey(KeyCode.W))
          {
              Debug.Log("Forward!");
              data.direction += Vector3.forward;
          }
              
          if (Input.GetKey(KeyCode.S))
              data.direction += Vector3.back;
          if (Input.GetKey(KeyCode.A))
              data.direction += Vector3.left;
          if (Input.GetKey(KeyCode.D))
              data.direction += Vector3.right;

          // Hands the assembled struct to Fusion for this tick.
          input.Set(data);
      }
  }
}
