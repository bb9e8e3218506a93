/*
 * Keeps one conversational NPC's state in step across a Fusion session and relays the conversation
 * between peers. Any peer submits a user message by RPC to the state authority, which checks the
 * busy flags, records the sender as AuthorityPlayer and rebroadcasts the message to every peer.
 * Later RPCs from the state authority carry stream tokens, the finished response and errors to all
 * peers. Every networked property change, and every RPC received, is turned into a plain C# event
 * for local listeners. The state authority also clears AuthorityPlayer once that player is no
 * longer valid and the NPC is idle.
 */
using Fusion;
using System;
using Melritec.Spaces.SDK.NPC;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC.Networking
{
    /// <summary>
    /// Networked object for a Clara NPC.
    /// Manages network state and RPCs for NPC interactions across clients.
    ///
    /// Authority is acquired by whoever sends the first message. While the NPC
    /// is busy (IsResponding or IsSpeaking is true), new incoming messages from
    /// *any* client are rejected.
    /// </summary>
    public class SpacesNPCNetworkObject : NetworkBehaviour, IStateAuthorityChanged
    {
        #region Networked Properties
        /// <summary>
        /// Fixed-capacity networked string of 32 characters, so any id assigned here must fit that
        /// size.
        /// </summary>
        [Networked(OnChanged = nameof(OnNpcIdChanged))] public NetworkString<_32> NpcId { get; set; }
        [Networked(OnChanged = nameof(OnAuthorityPlayerChanged))] public PlayerRef AuthorityPlayer { get; set; }
        [Networked(OnChanged = nameof(OnIsRespondingChanged))] public NetworkBool IsResponding { get; set; }
        [Networked(OnChanged = nameof(OnIsSpeakingChanged))] public NetworkBool IsSpeaking { get; set; }
        /// <summary>
        /// Holds at most 128 characters, so it can only carry a bounded slice of the streamed text
        /// rather than a whole long response.
        /// </summary>
        [Networked(OnChanged = nameof(OnCurrentStreamTextChanged))] public NetworkString<_128> CurrentStreamText { get; set; }
        [Networked(OnChanged = nameof(OnStreamVersionChanged))] public int StreamVersion { get; set; }
        [Networked] public int MessageCounter { get; set; }
        #endregion

        #region Callbacks
        /// <summary>
        /// Each event is raised only on the local peer; the change callbacks and RPC handlers below
        /// are what fire them.
        /// </summary>
        public event Action OnNpcIdUpdated;
        public event Action OnAuthorityPlayerUpdated;
        public event Action<bool> OnIsRespondingUpdated;
        public event Action<bool> OnIsSpeakingUpdated;
        public event Action<string> OnCurrentStreamTextUpdated;
        public event Action OnStreamVersionUpdated;
        public event Action<string, int, string> OnUserMessageReceived;
        public event Action<string> OnStreamTokenReceived;
        public event Action<string> OnResponseCompleted;
        public event Action<string> OnNPCErrorReceived;
        public event Action OnAuthorityChanged;
        #endregion

        private const float AuthorityClaimInterval = 0.5f;
        private float authorityClaimTimer;

        #region Lifecycle
        /// <summary>
        /// Runs on every peer when the object spawns, so registration happens locally on each
        /// client as well as on the state authority.
        /// </summary>
        public override void Spawned()
        {
            // Only the state authority may write networked properties, so only it resets the owner
            // to none.
            if (HasStateAuthority)
            {
                AuthorityPlayer = PlayerRef.None;
            }

            // If no manager instance exists yet at spawn time the object is simply not registered.
            if (SpacesNPCManager.Instance != null)
            {
                SpacesNPCManager.Instance.RegisterNetworkObject(this);
            }
        }
        #endregion

        #region Change Callbacks
        /// <summary>
        /// Fusion finds these static handlers by the names given in the Networked attributes, and
        /// Preserve stops Unity's code stripping from removing them.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        public static void OnNpcIdChanged(Changed<SpacesNPCNetworkObject> changed)
        {
            changed.Behaviour.OnNpcIdUpdated?.Invoke();
        }

        [UnityEngine.Scripting.Preserve]
        public static void OnAuthorityPlayerChanged(Changed<SpacesNPCNetworkObject> changed)
        {
            changed.Behaviour.OnAuthorityPlayerUpdated?.Invoke();
        }

        [UnityEngine.Scripting.Preserve]
        public static void OnIsRespondingChanged(Changed<SpacesNPCNetworkObject> changed)
        {
            // Reads the property after the change, so listeners receive the new value.
            changed.Behaviour.OnIsRespondingUpdated?.Invoke(changed.Behaviour.IsResponding);
        }

        [UnityEngine.Scripting.Preserve]
        public static void OnIsSpeakingChanged(Changed<SpacesNPCNetworkObject> changed)
        {
            changed.Behaviour.OnIsSpeakingUpdated?.Invoke(changed.Behaviour.IsSpeaking);
        }

        [UnityEngine.Scripting.Preserve]
        public static void OnCurrentStreamTextChanged(Changed<SpacesNPCNetworkObject> changed)
        {
            changed.Behaviour.OnCurrentStreamTextUpdated?.Invoke(changed.Behaviour.CurrentStreamText.ToString());
        }

        [UnityEngine.Scripting.Preserve]
        public static void OnStreamVersionChanged(Changed<SpacesNPCNetworkObject> changed)
        {
            changed.Behaviour.OnStreamVersionUpdated?.Invoke();
        }
        #endregion

        #region RPCs - Server (StateAuthority) Side
        /// <summary>
        ///     Submits a user message to the state authority.
        ///
        ///     While IsResponding or IsSpeaking is true the message is ignored.
        ///     Otherwise the sender becomes the AuthorityPlayer and the message
        ///     is broadcast to all clients.
        /// </summary>
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_SubmitUserMessage(string senderName, string message, RpcInfo info = default)
        {
            // info.Source identifies the peer that sent the RPC; its PlayerId is what gets
            // forwarded to listeners.
            int senderPlayerId = info.Source.PlayerId;
            PlayerRef senderPlayerRef = info.Source;

            // The check does not compare the sender with AuthorityPlayer, so even the current
            // owner is turned away while a response or speech is under way.
            if (this.IsResponding || this.IsSpeaking)
            {
                Debug.Log($"[SpacesNPCNetworkObject] Rejecting message from {senderName} — NPC is busy (authority: {AuthorityPlayer})");
                return;
            }

            // When the NPC is idle, each accepted message overwrites the owner, so a second player
            // speaking after a finished reply takes over authority.
            AuthorityPlayer = senderPlayerRef;
            Debug.Log($"[SpacesNPCNetworkObject] Authority granted to player {senderPlayerId} ({senderName})");

            // Relays the accepted message to every peer so all clients see the same conversation.
            RPC_UserMessageBroadcast(senderName, senderPlayerId, message);

            // The state authority raises the event directly here, which is why the broadcast
            // handler skips it.
            OnUserMessageReceived?.Invoke(senderName, senderPlayerId, message);
        }
        #endregion

        #region RPCs - Client Side
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_UserMessageBroadcast(string senderName, int senderPlayerId, string message, RpcInfo info = default)
        {
            // Targets include the state authority itself; without this guard it would raise
            // OnUserMessageReceived a second time.
            if (!this.HasStateAuthority)
            {
                OnUserMessageReceived?.Invoke(senderName, senderPlayerId, message);
            }
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_StreamToken(string token, RpcInfo info = default)
        {
            OnStreamTokenReceived?.Invoke(token);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_ResponseComplete(string fullCleanResponse, RpcInfo info = default)
        {
            // Logs only the length, not the text, so long responses do not flood the console.
            Debug.Log($"[SpacesNPCNetworkObject] RPC_ResponseComplete: {fullCleanResponse.Length} chars");
            OnResponseCompleted?.Invoke(fullCleanResponse);
        }

        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_NPCError(string error, RpcInfo info = default)
        {
            Debug.LogWarning($"[SpacesNPCNetworkObject] RPC_NPCError: {error}");
            OnNPCErrorReceived?.Invoke(error);
        }
        #endregion

        /// <summary>
        /// Hands authority back so that the NPC has no owning player.
        /// Only has an effect on the state authority.
        /// </summary>
        public void ReleaseAuthority()
        {
            // Writes from a peer without state authority would not be replicated, so the call does
            // nothing there.
            if (!this.HasStateAuthority) return;
            Debug.Log($"[SpacesNPCNetworkObject] Releasing authority (was: {AuthorityPlayer})");
            AuthorityPlayer = PlayerRef.None;
        }

        #region Helper Methods
        /// <summary>Returns true while the NPC is generating a response or playing back speech.</summary>
        public bool IsBusy => this.IsResponding || this.IsSpeaking;

        /// <summary>Returns true if the local player currently owns authority over this NPC.</summary>
        public bool IsLocalPlayerAuthority
        {
            get
            {
                if (Runner == null) return false;
                // Both conditions are needed: a client that sent the accepted message is
                // AuthorityPlayer but returns false unless it also holds state authority on this
                // object.
                return AuthorityPlayer == Runner.LocalPlayer && this.HasStateAuthority;
            }
        }

        /// <summary>
        /// Called by Fusion through IStateAuthorityChanged when this peer gains or loses state
        /// authority; it only logs and forwards the event.
        /// </summary>
        public void StateAuthorityChanged()
        {
            Debug.Log($"[SpacesNPCNetworkObject] StateAuthorityChanged. HasAuthority: {this.HasStateAuthority}");
            OnAuthorityChanged?.Invoke();
        }

        // Releases authority once the owning player is no longer valid and the NPC is idle.
        public override void FixedUpdateNetwork()
        {
            if (!this.HasStateAuthority) return;

            // Release waits until both busy flags are false, so if the owner disconnects
            // mid-response AuthorityPlayer keeps its stale value until the NPC goes idle, and then
            // clears on the next network tick.
            if (AuthorityPlayer != PlayerRef.None &&
                !Runner.IsPlayerValid(AuthorityPlayer) &&
                !this.IsResponding &&
                !this.IsSpeaking)
            {
                Debug.Log($"[SpacesNPCNetworkObject] Authority player {AuthorityPlayer} disconnected, releasing authority");
                AuthorityPlayer = PlayerRef.None;
            }
        }
        #endregion
    }
}
