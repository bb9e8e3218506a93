/*
 * Keeps one conversation zone's shared state in a Fusion session: its id, owner, up to eight
 * occupants, busy flags and a capped history of spawned message objects. Peers send requests such
 * as join, leave, user text and speech clips as RPCs to the state authority. The authority updates
 * the networked properties, spawns message objects and rebroadcasts to all peers, where C# events
 * notify local listeners. Authority follows the occupants: a holder outside the zone releases it
 * when Clara is idle, and FixedUpdateNetwork lets only the lowest-id occupant claim an unowned
 * object. When the zone stays empty for 30 seconds, the authority despawns the history and resets
 * the counters.
 */
using System;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.Scripting;

namespace Melritec.Spaces.Clara.Networking
{
    public class StationaryClaraNetworkObject : NetworkBehaviour, IStateAuthorityChanged
    {
        [Header("Message Object")]
        [SerializeField][Tooltip("Prefab with ClaraNetMessageObject (must be registered in Fusion NetworkPrefab table)")] private NetworkObject messageObjectPrefab;
        /// <summary>
        /// Cap on message objects kept per zone; CleanupOldMessages despawns the lowest-indexed
        /// extras once the zone holds more than this.
        /// </summary>
        private const int MaxMessages = 16;
        
        [Header("Avatar Color Targets")]
        [SerializeField][Tooltip("Renderer whose material receives the zone's primary color (e.g. body)")] private Renderer primaryColorRenderer;
        [SerializeField][Tooltip("First renderer whose material receives the zone's secondary color (e.g. eyes)")] private Renderer secondaryColorRenderer1;
        [SerializeField][Tooltip("Second renderer whose material receives the zone's secondary color (e.g. mouth)")] private Renderer secondaryColorRenderer2;

        [Header("Avatar Color Targets - Humanoid")]
        [SerializeField][Tooltip("Renderers receiving the zone's primary color on the Humanoid model (Body, Arm Left, Arm Right, etc.)")] private Renderer[] humanoidPrimaryColorRenderers;
        [SerializeField][Tooltip("First renderer receiving the zone's secondary color on the Humanoid model (eyes)")] private Renderer humanoidSecondaryColorRenderer1;
        [SerializeField][Tooltip("Second renderer receiving the zone's secondary color on the Humanoid model (mouth)")] private Renderer humanoidSecondaryColorRenderer2;

        /// <summary>
        /// Read-only accessors so other components can recolor the avatar; nothing in this class
        /// reads or changes these renderers itself.
        /// </summary>
        public Renderer PrimaryColorRenderer => primaryColorRenderer;
        public Renderer SecondaryColorRenderer1 => secondaryColorRenderer1;
        public Renderer SecondaryColorRenderer2 => secondaryColorRenderer2;
        public Renderer[] HumanoidPrimaryColorRenderers => humanoidPrimaryColorRenderers;
        public Renderer HumanoidSecondaryColorRenderer1 => humanoidSecondaryColorRenderer1;
        public Renderer HumanoidSecondaryColorRenderer2 => humanoidSecondaryColorRenderer2;

        /// <summary>
        /// Each OnChanged handler below runs on a peer when Fusion sees the property change, and
        /// forwards the change to the matching C# event.
        /// </summary>
        [Networked(OnChanged = nameof(OnZoneIdChanged))]
        public NetworkString<_32> ZoneId { get; set; }
        
        /// <summary>
        /// Written by whichever peer gains state authority, in Spawned and StateAuthorityChanged,
        /// so it names the current holder.
        /// </summary>
        [Networked(OnChanged = nameof(OnZoneOwnerChanged))]
        public PlayerRef ZoneOwner { get; set; }
        
        /// <summary>
        /// Mirrors the number of non-empty ZonePlayers slots: join paths increment it and leave
        /// paths recount with CountOccupants. On the authority, a change to zero starts the
        /// conversation reset timer.
        /// </summary>
        [Networked(OnChanged = nameof(OnPlayerCountChanged))]
        public int PlayerCount { get; set; }
        
        /// <summary>
        /// While this or IsSpeaking is true, the join, leave and safety-net paths keep authority
        /// where it is instead of releasing it.
        /// </summary>
        [Networked(OnChanged = nameof(OnIsRespondingChanged))]
        public NetworkBool IsResponding { get; set; }

        [Networked(OnChanged = nameof(OnIsSpeakingChanged))]
        public NetworkBool IsSpeaking { get; set; }
        
        /// <summary>
        /// Next message index: AddMessage post-increments it, so indices start at 0 and rise by one
        /// per message. ResetConversation sets it back to 0.
        /// </summary>
        [Networked]
        public int MessageCounter { get; set; }

        /// <summary>
        /// Eight slots, with PlayerRef.None marking an empty one. Slots are filled first-free, so
        /// order is not join order once gaps exist. Example: slots [A, None, C]; D joins and the
        /// slots become [A, D, C].
        /// </summary>
        [Networked, Capacity(8)]
        public NetworkArray<PlayerRef> ZonePlayers { get; }

        /// <summary>
        /// These events are raised locally on each peer, either from the change callbacks above or
        /// from the RPC bodies below.
        /// </summary>
        public event Action OnZoneIdUpdated;
        public event Action OnZoneOwnerUpdated;
        public event Action OnPlayerCountUpdated;
        public event Action<bool> OnIsRespondingUpdated;
        public event Action<bool> OnIsSpeakingUpdated;
        /// <summary>
        /// Arguments are sender name, sender PlayerId and text. Each peer raises it once: the
        /// authority directly in RPC_SubmitUserMessage, other peers from the broadcast.
        /// </summary>
        public event Action<string, int, string> OnUserMessageReceived;
        public event Action<string> OnStreamTokenReceived;
        public event Action<string> OnResponseCompleted;
        public event Action<string> OnClaraErrorReceived;
        public event Action<string> OnSpeechClipReceived;
        public event Action<PlayerRef> OnPlayerJoinedZone;
        public event Action<PlayerRef> OnPlayerLeftZone;
        public event Action OnAuthorityChanged;

        /// <summary>
        /// Seconds the zone must stay empty before ResetConversation clears its history.
        /// </summary>
        private const float ConversationResetDelay = 30f;
        private Coroutine resetCoroutine;
        /// <summary>
        /// Shared polling period for the claim and release checks in FixedUpdateNetwork, and the
        /// wait after requesting authority in ResetConversation.
        /// </summary>
        private const float AuthorityClaimInterval = 0.5f;
        /// <summary>
        /// Counts down by Runner.DeltaTime. It starts at 0, so the first eligible tick acts at
        /// once, then every 0.5 seconds. Both polling branches share it.
        /// </summary>
        private float authorityClaimTimer;

        /// <summary>
        /// The peer that spawns with authority records itself as owner. Every peer marks its
        /// message list for a rebuild.
        /// </summary>
        public override void Spawned()
        {
            if (HasStateAuthority)
            {
                ZoneOwner = Object.StateAuthority;
            }
            // Forces GetZoneMessages to rebuild from the scene, because message objects that
            // already exist are not yet in this peer's in-memory list.
            messageCacheNeedsReseed = true;
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            // Stops a pending reset so the coroutine does not keep running after the object has
            // left the network.
            CancelConversationResetTimer();
        }

        /// <summary>
        /// Static change callbacks used by the Networked attributes. Preserve keeps Unity's code
        /// stripping from removing them, since they are referenced only by name.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "ParameterHidesMember")]
        [Preserve] public static void OnZoneIdChanged(Changed<StationaryClaraNetworkObject> changed) => changed.Behaviour.OnZoneIdUpdated?.Invoke();
        [Preserve] public static void OnZoneOwnerChanged(Changed<StationaryClaraNetworkObject> changed) => changed.Behaviour.OnZoneOwnerUpdated?.Invoke();
        
        /// <summary>
        /// Every peer raises the event, but only the authority drives the reset timer. Any nonzero
        /// count cancels a pending reset, so a player joining during the 30-second wait keeps the
        /// history.
        /// </summary>
        [Preserve]
        public static void OnPlayerCountChanged(Changed<StationaryClaraNetworkObject> changed)
        {
            var behaviour = changed.Behaviour;
            behaviour.OnPlayerCountUpdated?.Invoke();
            
            if (behaviour.HasStateAuthority)
            {
                if (behaviour.PlayerCount == 0)
                {
                    behaviour.StartConversationResetTimer();
                }
                else
                {
                    behaviour.CancelConversationResetTimer();
                }
            }
        }
        
        [Preserve] public static void OnIsRespondingChanged(Changed<StationaryClaraNetworkObject> changed) => changed.Behaviour.OnIsRespondingUpdated?.Invoke(changed.Behaviour.IsResponding);
        [Preserve] public static void OnIsSpeakingChanged(Changed<StationaryClaraNetworkObject> changed) => changed.Behaviour.OnIsSpeakingUpdated?.Invoke(changed.Behaviour.IsSpeaking);

        /// <summary>
        /// Runs on the state authority. It stores the text as a user message, rebroadcasts it and
        /// raises the event locally. The sender id comes from info.Source, while senderName is
        /// whatever the caller passed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_SubmitUserMessage(string senderName, string message, RpcInfo info = default)
        {
            int senderPlayerId = info.Source.PlayerId;
            Debug.Log($"[StationaryClaraNetworkObject] RPC_SubmitUserMessage from player {senderPlayerId}: {senderName}: {message}");

            AddMessage(true, senderName, message);
            // The broadcast also reaches the authority, which skips its event there. The direct
            // invoke on the next line is what gives the authority its single notification.
            RPC_UserMessageBroadcast(senderName, senderPlayerId, message);
            OnUserMessageReceived?.Invoke(senderName, senderPlayerId, message);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_UserMessageBroadcast(string senderName, int senderPlayerId, string message, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_UserMessageBroadcast received: {senderName} (player {senderPlayerId}): {message}, HasStateAuthority={HasStateAuthority}");
            if (!HasStateAuthority)
                OnUserMessageReceived?.Invoke(senderName, senderPlayerId, message);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_StreamToken(string token, RpcInfo info = default)
        {
            OnStreamTokenReceived?.Invoke(token);
        }

        /// <summary>
        /// Only the authority stores Clara's reply, so each completed response becomes one message
        /// object. Every receiving peer, the authority included, raises OnResponseCompleted.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_ResponseComplete(string fullCleanResponse, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_ResponseComplete: {fullCleanResponse.Length} chars");
            if (Object.HasStateAuthority)
            {
                AddMessage(false, "Clara", fullCleanResponse);
            }
            OnResponseCompleted?.Invoke(fullCleanResponse);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_ClaraError(string error, RpcInfo info = default)
        {
            Debug.LogWarning($"[StationaryClaraNetworkObject] RPC_ClaraError: {error}");
            OnClaraErrorReceived?.Invoke(error);
        }

        /// <summary>
        /// Stores the text as a non-user Clara entry flagged as a speech clip. Unlike user messages
        /// there is no direct event invoke here, so OnSpeechClipReceived fires on each peer only
        /// from the broadcast.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_SubmitSpeechClip(string text, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_SubmitSpeechClip from player {info.Source.PlayerId}: {text.Length} chars");
            AddMessage(false, "Clara", text, isSpeechClip: true);
            RPC_SpeechClipBroadcast(text);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_SpeechClipBroadcast(string text, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_SpeechClipBroadcast: {text.Length} chars");
            OnSpeechClipReceived?.Invoke(text);
        }

        /// <summary>
        /// The animation, pointing and event-trigger RPCs only relay their arguments to local
        /// events; they change no networked state.
        /// </summary>
        public event Action<int> OnBodyAnimationBroadcasted;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_PlayBodyAnimation(int animationIndex, RpcInfo info = default)
        {
            OnBodyAnimationBroadcasted?.Invoke(animationIndex);
        }

        public event Action<string, float> OnPointingBroadcasted;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_PlayPointing(string targetId, float duration, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_PlayPointing received: targetId='{targetId}', duration={duration}, HasStateAuthority={HasStateAuthority}");
            OnPointingBroadcasted?.Invoke(targetId, duration);
        }

        public event Action<string> OnEventTriggerBroadcasted;

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_TriggerEvent(string targetId, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_TriggerEvent received: targetId='{targetId}', HasStateAuthority={HasStateAuthority}");
            OnEventTriggerBroadcasted?.Invoke(targetId);
        }

        public event Action<int> OnBumpBroadcasted;

        /// <summary>
        /// Any peer may send this and all peers receive it without going through the authority, so
        /// the direction value is relayed as is.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.All, RpcTargets.All)]
        public void RPC_BroadcastBump(int direction, RpcInfo info = default)
        {
            OnBumpBroadcasted?.Invoke(direction);
        }

        /// <summary>
        /// Runs on the authority in three steps: ignore a player already in a slot, fill the first
        /// empty slot, then decide whether to hand authority on. When all eight slots are full, it
        /// logs and returns before the authority check.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_RequestJoinZone(PlayerRef player, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_RequestJoinZone: {player}");
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == player)
                {
                    Debug.Log($"[StationaryClaraNetworkObject] Player {player} already in zone, skipping duplicate add");
                    return;
                }
            }
            bool added = false;
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == PlayerRef.None)
                {
                    ZonePlayers.Set(i, player);
                    PlayerCount++;
                    RPC_PlayerJoined(player);
                    added = true;
                    break;
                }
            }
            if (!added)
            {
                Debug.LogWarning($"[StationaryClaraNetworkObject] Zone full, cannot add player {player}");
                return;
            }

            // If the holder is not an occupant itself and Clara is idle, it releases authority so
            // an occupant can claim it. Example: holder 3 is outside the zone and player 5 joins;
            // authority is released, and 5 claims it in FixedUpdateNetwork as the lowest occupant.
            if (!IsPlayerInZone(Runner.LocalPlayer) && !IsResponding && !IsSpeaking)
            {
                Debug.Log($"[StationaryClaraNetworkObject] Authority holder {Runner.LocalPlayer} not in zone, releasing for new occupant {player}");
                TransferAuthorityToLowestPlayer();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_PlayerJoined(PlayerRef player, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_PlayerJoined: {player}");
            OnPlayerJoinedZone?.Invoke(player);
        }

        /// <summary>
        /// Clears every slot holding the player, then recounts rather than decrementing. For a
        /// player not in the zone nothing changes and no PlayerLeft RPC is sent.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
        public void RPC_RequestLeaveZone(PlayerRef player, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_RequestLeaveZone: {player}");
            bool removed = false;
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == player)
                {
                    ZonePlayers.Set(i, PlayerRef.None);
                    removed = true;
                }
            }
            if (removed)
            {
                PlayerCount = CountOccupants();
                RPC_PlayerLeft(player);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
        [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
        public void RPC_PlayerLeft(PlayerRef player, RpcInfo info = default)
        {
            Debug.Log($"[StationaryClaraNetworkObject] RPC_PlayerLeft: {player}");
            OnPlayerLeftZone?.Invoke(player);
        }

        /// <summary>
        /// Cancelling first ensures only one reset coroutine is pending at a time.
        /// </summary>
        private void StartConversationResetTimer()
        {
            CancelConversationResetTimer();
            resetCoroutine = StartCoroutine(ResetConversation());
        }

        private void CancelConversationResetTimer()
        {
            if (resetCoroutine != null)
            {
                StopCoroutine(resetCoroutine);
                resetCoroutine = null;
            }
        }

        /// <summary>
        /// Waits out the empty period, rechecks, and resets only if this peer holds or regains
        /// authority.
        /// </summary>
        private System.Collections.IEnumerator ResetConversation()
        {
            Debug.Log($"[StationaryClaraNetworkObject] Conversation reset timer started ({ConversationResetDelay}s) for zone {ZoneId}");
            yield return new WaitForSeconds(ConversationResetDelay);

            // Rechecked after the wait, because a join during those 30 seconds raises PlayerCount
            // and the reset is skipped.
            if (PlayerCount == 0)
            {
                // If authority was lost during the wait, it requests it and waits one claim
                // interval. If authority is still not held, it only logs a warning.
                if (!HasStateAuthority)
                {
                    Object.RequestStateAuthority();
                    yield return new WaitForSeconds(AuthorityClaimInterval);
                }

                if (HasStateAuthority)
                {
                    Debug.Log($"[StationaryClaraNetworkObject] Resetting conversation for zone {ZoneId} after timeout");
                    DespawnAllMessages();
                    MessageCounter = 0;
                    IsResponding = false;
                }
                else
                {
                    Debug.LogWarning($"[StationaryClaraNetworkObject] Could not reclaim authority to reset zone {ZoneId}");
                }
            }

            // Clearing the handle lets CancelConversationResetTimer see that nothing is pending.
            resetCoroutine = null;
        }

        /// <summary>
        /// Fusion calls this through IStateAuthorityChanged. A new holder records itself as
        /// ZoneOwner and reseeds the message list, since any list built on the previous holder does
        /// not exist on this peer.
        /// </summary>
        public void StateAuthorityChanged()
        {
            Debug.Log($"[StationaryClaraNetworkObject] StateAuthorityChanged. HasAuthority: {HasStateAuthority}");
            if (HasStateAuthority)
            {
                ZoneOwner = Object.StateAuthority;
                messageCacheNeedsReseed = true;
            }
            OnAuthorityChanged?.Invoke();
        }

        /// <summary>
        /// Clears every slot of the departed player and recounts. Unless a response or speech is in
        /// progress, it then releases authority, or starts the reset timer when nobody remains.
        /// </summary>
        public void HandleOwnerLeft(PlayerRef leftPlayer)
        {
            Debug.Log($"[StationaryClaraNetworkObject] HandleOwnerLeft: {leftPlayer}, IsResponding: {IsResponding}, IsSpeaking: {IsSpeaking}");
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == leftPlayer)
                {
                    ZonePlayers.Set(i, PlayerRef.None);
                }
            }
            PlayerCount = CountOccupants();

            if (!IsResponding && !IsSpeaking)
            {
                TransferAuthorityToLowestPlayer();
            }
        }

        /// <summary>
        /// Does nothing without authority. The lowest-id scan only decides whether anyone remains,
        /// because authority is released rather than handed to that player. The lowest occupant
        /// then claims it through TryClaimAuthority. Example: occupants 7 and 4 means a release,
        /// and 4 claims. With no occupants, this peer keeps authority and starts the reset timer.
        /// </summary>
        public void TransferAuthorityToLowestPlayer()
        {
            if (!HasStateAuthority)
            {
                return;
            }

            PlayerRef lowestPlayer = PlayerRef.None;
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                var player = ZonePlayers[i];
                if (player != PlayerRef.None)
                {
                    if (lowestPlayer == PlayerRef.None || player.PlayerId < lowestPlayer.PlayerId)
                    {
                        lowestPlayer = player;
                    }
                }
            }

            if (lowestPlayer != PlayerRef.None)
            {
                Debug.Log($"[StationaryClaraNetworkObject] Transferring authority to {lowestPlayer}");
                Object.ReleaseStateAuthority();
            }
            else
            {
                Debug.Log($"[StationaryClaraNetworkObject] No players remaining, starting conversation reset timer");
                StartConversationResetTimer();
            }
        }

        /// <summary>
        /// Acts only when the object has no authority and this runner has a local player. Every
        /// peer runs the same lowest-id scan over the same slots, so only one peer requests.
        /// Example: occupants 6 and 2, so peer 2 requests and peer 6 does nothing. A peer outside
        /// the zone never claims.
        /// </summary>
        public void TryClaimAuthority()
        {
            if (Object.StateAuthority != PlayerRef.None)
                return;

            if (Runner.LocalPlayer == PlayerRef.None)
                return;

            PlayerRef lowestPlayer = PlayerRef.None;
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                var player = ZonePlayers[i];
                if (player != PlayerRef.None)
                {
                    if (lowestPlayer == PlayerRef.None || player.PlayerId < lowestPlayer.PlayerId)
                    {
                        lowestPlayer = player;
                    }
                }
            }

            if (lowestPlayer == Runner.LocalPlayer)
            {
                Debug.Log($"[StationaryClaraNetworkObject] Local player {Runner.LocalPlayer} claiming authority");
                Object.RequestStateAuthority();
            }
        }

        /// <summary>
        /// Three checks per tick: claim an unowned occupied zone, release authority held from
        /// outside the zone, and drop disconnected occupants.
        /// </summary>
        public override void FixedUpdateNetwork()
        {
            if (Object.StateAuthority == PlayerRef.None && PlayerCount > 0)
            {
                authorityClaimTimer -= Runner.DeltaTime;
                if (authorityClaimTimer <= 0f)
                {
                    authorityClaimTimer = AuthorityClaimInterval;
                    TryClaimAuthority();
                }
            }

            // Safety net for a holder that is outside the zone and idle, covering cases the join
            // path did not release. It is throttled by the same timer.
            if (HasStateAuthority && PlayerCount > 0 && !IsPlayerInZone(Runner.LocalPlayer) && !IsResponding && !IsSpeaking)
            {
                authorityClaimTimer -= Runner.DeltaTime;
                if (authorityClaimTimer <= 0f)
                {
                    authorityClaimTimer = AuthorityClaimInterval;
                    Debug.Log($"[StationaryClaraNetworkObject] Safety net: authority holder not in zone, releasing");
                    TransferAuthorityToLowestPlayer();
                }
            }

            // Runner.IsPlayerValid flags occupants no longer in the session. Each removal sends
            // its own PlayerLeft RPC, and PlayerCount is recounted once after the loop.
            if (HasStateAuthority && PlayerCount > 0)
            {
                bool removedStale = false;
                for (var i = 0; i < ZonePlayers.Length; i++)
                {
                    var occupant = ZonePlayers[i];
                    if (occupant != PlayerRef.None && !Runner.IsPlayerValid(occupant))
                    {
                        Debug.Log($"[StationaryClaraNetworkObject] Removing stale player {occupant} (disconnected)");
                        ZonePlayers.Set(i, PlayerRef.None);
                        removedStale = true;
                        RPC_PlayerLeft(occupant);
                    }
                }
                if (removedStale)
                {
                    PlayerCount = CountOccupants();
                }
            }
        }

        /// <summary>
        /// Used instead of decrementing, so PlayerCount stays equal to the filled slots when one
        /// call clears several slots.
        /// </summary>
        private int CountOccupants()
        {
            int count = 0;
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] != PlayerRef.None)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Authority-side join without an RPC. It has the same duplicate and first-free-slot rules
        /// as RPC_RequestJoinZone, but no authority hand-off check afterwards.
        /// </summary>
        public void RegisterPlayerDirect(PlayerRef player)
        {
            if (!HasStateAuthority)
            {
                Debug.LogWarning("[StationaryClaraNetworkObject] RegisterPlayerDirect called without state authority");
                return;
            }
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == player)
                {
                    Debug.Log($"[StationaryClaraNetworkObject] Player {player} already registered in zone");
                    return;
                }
            }
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == PlayerRef.None)
                {
                    ZonePlayers.Set(i, player);
                    PlayerCount++;
                    RPC_PlayerJoined(player);
                    Debug.Log($"[StationaryClaraNetworkObject] RegisterPlayerDirect: added {player} to zone {ZoneId}");
                    return;
                }
            }
            Debug.LogWarning($"[StationaryClaraNetworkObject] Zone full, cannot register player {player}");
        }

        /// <summary>
        /// Linear scan of the eight slots. Passing PlayerRef.None returns true whenever any slot is
        /// empty.
        /// </summary>
        public bool IsPlayerInZone(PlayerRef player)
        {
            for (var i = 0; i < ZonePlayers.Length; i++)
            {
                if (ZonePlayers[i] == player)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reflects HasStateAuthority directly, so it is correct even before the ZoneOwner change
        /// has been replicated.
        /// </summary>
        public bool IsLocalPlayerZoneOwner => HasStateAuthority;

        /// <summary>
        /// This peer's list of live message objects for this zone, meaningful on the authority. It
        /// is rebuilt from the scene whenever messageCacheNeedsReseed is set.
        /// </summary>
        private readonly List<ClaraNetMessageObject> spawnedMessages = new List<ClaraNetMessageObject>();
        private bool messageCacheNeedsReseed = true;

        /// <summary>
        /// Authority-only. It takes the next index, limits and splits the text, spawns one message
        /// object with those values, then trims the zone back to MaxMessages.
        /// </summary>
        public void AddMessage(bool isFromUser, string senderName, string content, bool isSpeechClip = false)
        {
            if (!HasStateAuthority)
            {
                Debug.LogError("[StationaryClaraNetworkObject] AddMessage called without state authority");
                return;
            }

            if (messageObjectPrefab == null)
            {
                Debug.LogError("[StationaryClaraNetworkObject] messageObjectPrefab not assigned!");
                return;
            }

            // Post-increment: the first message gets index 0 and MessageCounter becomes 1.
            int messageIndex = MessageCounter++;
            string zoneIdStr = ZoneId.ToString();

            // Text is cut to 1024 characters, then split at 512 into two networked strings.
            // Example: 700 characters becomes a 512-character Content and a 188-character
            // ContentOverflow; 300 characters leaves ContentOverflow empty.
            if (content.Length > 1024) {
                Debug.LogWarning($"[StationaryClaraNetworkObject] Message is {content.Length} chars, exceeds the networked limit of 1024 — truncating.");
                content = content.Substring(0, 1024);
            }

            string contentMain = content.Length <= 512
                ? content
                : content.Substring(0, 512);
            string contentOverflow = content.Length > 512
                ? content.Substring(512)
                : "";

            // onBeforeSpawned fills the fields before the spawn completes, so peers receive them
            // with the object. The values are captured locals computed above, and the new object
            // is added to spawnedMessages here.
            var netObj = Runner.Spawn(messageObjectPrefab, Vector3.zero, Quaternion.identity, onBeforeSpawned: (runner, obj) =>
            {
                var msg = obj.GetComponent<ClaraNetMessageObject>();
                if (msg != null)
                {
                    msg.ZoneId = zoneIdStr;
                    msg.MessageIndex = messageIndex;
                    msg.IsFromUser = isFromUser;
                    msg.IsSpeechClip = isSpeechClip;
                    msg.SenderName = senderName;
                    msg.Content = contentMain;
                    msg.ContentOverflow = contentOverflow;
                    TrackSpawnedMessage(msg);
                }
            });

            Debug.Log($"[StationaryClaraNetworkObject] Spawned message {messageIndex} for zone {ZoneId}");

            // Runs after every add, so the zone stays at most one message over the cap before
            // trimming.
            CleanupOldMessages();
        }

        /// <summary>
        /// Returns the cached list itself, so callers that sort or clear it change the cache.
        /// </summary>
        private List<ClaraNetMessageObject> GetZoneMessages()
        {
            if (messageCacheNeedsReseed)
            {
                spawnedMessages.Clear();
                string z = ZoneId.ToString();
                // Scans the scene for active message objects and keeps only valid ones whose
                // ZoneId string matches this zone's.
                var allMessages = FindObjectsOfType<ClaraNetMessageObject>();
                foreach (var msg in allMessages)
                {
                    if (msg.Object != null && msg.Object.IsValid)
                    {
                        if (msg.ZoneId.ToString() == z)
                        {
                            spawnedMessages.Add(msg);
                        }
                    }
                }
                messageCacheNeedsReseed = false;
            }
            else
            {
                // Between reseeds, the list is only pruned of destroyed or despawned entries.
                spawnedMessages.RemoveAll(m => m == null || m.Object == null || !m.Object.IsValid);
            }

            return spawnedMessages;
        }

        private void TrackSpawnedMessage(ClaraNetMessageObject msg)
        {
            if (msg != null)
            {
                spawnedMessages.Add(msg);
            }
        }

        /// <summary>
        /// Example: 18 messages with indices 0 to 17 means toDelete is 2, and indices 0 and 1 are
        /// despawned. Entries this peer has no authority over are skipped and stay in the scene.
        /// </summary>
        private void CleanupOldMessages()
        {
            var zoneMessages = GetZoneMessages();

            if (zoneMessages.Count <= MaxMessages) return;

            zoneMessages.Sort((a, b) => a.MessageIndex.CompareTo(b.MessageIndex));
            int toDelete = zoneMessages.Count - MaxMessages;
            for (int i = 0; i < toDelete; i++)
            {
                var msg = zoneMessages[i];
                if (msg.Object.HasStateAuthority)
                {
                    int despawnedIndex = msg.MessageIndex;
                    Runner.Despawn(msg.Object);
                    Debug.Log($"[StationaryClaraNetworkObject] Despawned old message {despawnedIndex}");
                }
            }

            spawnedMessages.RemoveAll(m => m == null || m.Object == null || !m.Object.IsValid);
        }

        /// <summary>
        /// Despawns every zone message this peer has authority over, then empties the cache. The
        /// cache stays empty until new spawns or the next reseed.
        /// </summary>
        private void DespawnAllMessages()
        {
            var zoneMessages = GetZoneMessages();
            foreach (var msg in zoneMessages)
            {
                if (msg.Object.HasStateAuthority)
                {
                    Runner.Despawn(msg.Object);
                }
            }
            spawnedMessages.Clear();
        }
    }
}
