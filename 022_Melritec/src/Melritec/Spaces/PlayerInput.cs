/*
 * Sends this peer's WASD movement to a Photon Fusion NetworkRunner as NetworkInputData. Start
 * turns on input for the runner on the same GameObject, and OnInput fills a fresh struct each time
 * the runner asks for input; every other runner callback is left empty.
 */
using Fusion;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Melritec.Spaces {
    public class PlayerInput : MonoBehaviour, INetworkRunnerCallbacks {

        /// <summary>
        /// Set in Start from the same GameObject; if that GameObject has no NetworkRunner,
        /// GetComponent returns null and the next line in Start throws.
        /// </summary>
        NetworkRunner _runner;
        /// <summary>
        /// The empty callbacks only satisfy INetworkRunnerCallbacks, so those runner events are
        /// ignored here.
        /// </summary>
        public void OnInputMissing(NetworkRunner runner, PlayerRef player, NetworkInput input) { }

        public void OnShutdown(NetworkRunner runner, ShutdownReason shutdownReason) { }

        public void OnConnectedToServer(NetworkRunner runner) { }

        public void OnDisconnectedFromServer(NetworkRunner runner) { }

        public void OnConnectRequest(NetworkRunner runner, NetworkRunnerCallbackArgs.ConnectRequest request, byte[] token) { }

        public void OnConnectFailed(NetworkRunner runner, Fusion.Sockets.NetAddress remoteAddress, Fusion.Sockets.NetConnectFailedReason reason) { }

        public void OnUserSimulationMessage(NetworkRunner runner, SimulationMessagePtr message) { }

        public void OnSessionListUpdated(NetworkRunner runner, List<SessionInfo> sessionList) { }

        public void OnCustomAuthenticationResponse(NetworkRunner runner, Dictionary<string, object> data) { }

        public void OnHostMigration(NetworkRunner runner, HostMigrationToken hostMigrationToken) { }

        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ArraySegment<byte> data) { }

        public void OnSceneLoadDone(NetworkRunner runner) { }

        public void OnSceneLoadStart(NetworkRunner runner) { }
        void Start() {
            _runner = GetComponent<NetworkRunner>();
            // Without this flag the runner does not collect input from this peer, and OnInput is
            // not called.
            _runner.ProvideInput = true;
        }

        public void OnPlayerJoined(NetworkRunner runner, PlayerRef player) {

        }

        public void OnPlayerLeft(NetworkRunner runner, PlayerRef player) {

        }

        /// <summary>
        /// A new struct is built on each call, so no key state carries over between calls. Held
        /// keys are summed: W and S together cancel to zero, while W and D give (1, 0, 1), about
        /// 1.41 long, because nothing here normalizes it.
        /// </summary>
        public void OnInput(NetworkRunner runner, NetworkInput input) {
            var data = new NetworkInputData();

            if (Input.GetKey(KeyCode.W)) {
                Debug.Log("Forward!");
                data.direction += Vector3.forward;
            }

            if (Input.GetKey(KeyCode.S))
                data.direction += Vector3.back;

            if (Input.GetKey(KeyCode.A))
                data.direction += Vector3.left;

            if (Input.GetKey(KeyCode.D))
                data.direction += Vector3.right;

            // Hands this call's struct to the runner as this peer's input.
            input.Set(data);
        }
    }

}
