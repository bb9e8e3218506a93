using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.Context;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Syncs movement settings (IsMovementActive, active speaker) across the network.
    /// Attach to the same object that has StationaryClaraNetworkObject; the controllers are found on the ClaraAvatar child.
    /// Syncs movementActive state and references the active speaker by player ID.
    /// </summary>
    public class StationaryClaraMovementSync : NetworkBehaviour, IStateAuthorityChanged
    {
        [Networked] private NetworkBool IsMovementActive { get; set; }
        [Networked] private PlayerRef ActiveSpeakerPlayer { get; set; }

        private StationaryClaraNetworkObject networkObject;
        private ClaraAvatar claraAvatar;
        private ClaraFollowBehavior followBehavior;
        private ClaraAttentionController attentionController;
        private ClaraAnimationController animationController;
        private ClaraExpressionController expressionController;
        private ClaraSpeechDriver speechDriver;
        private ClaraPointingController pointingController;

        /// <summary>
        /// Tracks whether the component is settling after a state authority change.
        /// When the timer expires, player targets are refreshed and the follow anchor
        /// is reset to the current pose.
        /// </summary>
        private bool isSettling;
        private float settleTimer;
        private const float SettleDuration = 0.3f; // Brief pause before resuming full control

        private bool isLocalPlayerInZone;
        bool lastNetworkedSpeakingState;

        // Cached avatar transform to keep localPosition/rotation zeroed
        // (animator root motion can displace the avatar's local transform)
        private Transform avatarTransform;

        // Cached LocalPlayerHead transform
        private Transform cachedLocalPlayerHead;

        // Local bump detection state (for receiving clients without authority)
        private bool localWasInBumpZone = false;
        private float localLastBumpTime = 0f;
        private const float LocalBumpCooldown = 1.5f;
        private const float LocalBumpRadius = 0.5f;

        // Reusable list for resolving player transforms (avoids per-call allocation)
        private readonly List<Transform> resolvedPlayerTransforms = new List<Transform>();

        public override void Spawned()
        {
            networkObject = GetComponent<StationaryClaraNetworkObject>();

            // Find the avatar child with all its controllers
            claraAvatar = GetComponentInChildren<ClaraAvatar>();
            if (claraAvatar != null)
            {
                avatarTransform = claraAvatar.transform;
                followBehavior = claraAvatar.GetComponent<ClaraFollowBehavior>();
                attentionController = claraAvatar.GetComponent<ClaraAttentionController>();
                animationController = claraAvatar.GetComponent<ClaraAnimationController>();
                expressionController = claraAvatar.GetComponent<ClaraExpressionController>();
                speechDriver = claraAvatar.GetComponent<ClaraSpeechDriver>();
            }

            pointingController = GetComponentInChildren<ClaraPointingController>();

            if (animationController == null)
            {
                Debug.LogWarning("[StationaryClaraMovementSync] AnimationController not found - animations won't sync!");
            }

            // Controllers are configured before events are subscribed, matching the order used on
            // authority changes.
            ConfigureForAuthority();
            SubscribeToNetworkEvents();
        }

        private void SubscribeToNetworkEvents()
        {
            // Subscribe to zone join/leave events
            if (networkObject != null)
            {
                // Each handler is removed before it is added because this method runs again on
                // every authority change. Without the removal, handlers would stack and each
                // broadcast would play several times.
                networkObject.OnPlayerJoinedZone -= OnPlayerJoinedZone;
                networkObject.OnPlayerLeftZone -= OnPlayerLeftZone;
                networkObject.OnPlayerJoinedZone += OnPlayerJoinedZone;
                networkObject.OnPlayerLeftZone += OnPlayerLeftZone;
            }

            // Subscribe to RPC bump broadcasts
            if (networkObject != null)
            {
                networkObject.OnBumpBroadcasted -= HandleBumpBroadcasted;
                networkObject.OnBumpBroadcasted += HandleBumpBroadcasted;
            }

            // Subscribe to follow behavior for bump events
            if (followBehavior != null)
            {
                followBehavior.OnBumpTriggered -= HandleBumpTriggered;
                followBehavior.OnBumpTriggered += HandleBumpTriggered;
            }

            // Subscribe to body animation broadcast from the network object
            if (networkObject != null)
            {
                networkObject.OnBodyAnimationBroadcasted -= HandleBodyAnimationBroadcasted;
                networkObject.OnBodyAnimationBroadcasted += HandleBodyAnimationBroadcasted;
            }

            // Subscribe to animation controller events (for authority client)
            if (animationController != null && HasStateAuthority)
            {
                animationController.OnBodyAnimationTriggered -= HandleBodyAnimationTriggered;
                animationController.OnBodyAnimationTriggered += HandleBodyAnimationTriggered;
            }

            // Subscribe to speaking state changes from the network object
            if (networkObject != null)
            {
                networkObject.OnIsSpeakingUpdated -= HandleSpeakingStateChanged;
                networkObject.OnIsSpeakingUpdated += HandleSpeakingStateChanged;
            }

            // Subscribe to pointing broadcast from the network object
            if (networkObject != null)
            {
                networkObject.OnPointingBroadcasted -= HandlePointingBroadcasted;
                networkObject.OnPointingBroadcasted += HandlePointingBroadcasted;
            }

            // Subscribe to pointing controller events (for authority client)
            if (pointingController != null && HasStateAuthority)
            {
                Debug.Log($"[StationaryClaraMovementSync] Subscribing to OnPointingQueued on pointingController instanceId: {pointingController.GetInstanceID()}");
                pointingController.OnPointingQueued -= HandlePointingQueued;
                pointingController.OnPointingQueued += HandlePointingQueued;
            }
            else
            {
                Debug.Log($"[StationaryClaraMovementSync] NOT subscribing to OnPointingQueued: pointingController={pointingController != null}, HasStateAuthority={HasStateAuthority}");
            }

            // Subscribe to event triggers broadcast from the network object
            if (networkObject != null)
            {
                networkObject.OnEventTriggerBroadcasted -= HandleEventTriggerBroadcasted;
                networkObject.OnEventTriggerBroadcasted += HandleEventTriggerBroadcasted;
            }

            // Subscribe to event trigger fires (for authority client) - static event, no network object needed
            if (HasStateAuthority)
            {
                ClaraEventTrigger.OnEventTriggered -= HandleEventTriggered;
                ClaraEventTrigger.OnEventTriggered += HandleEventTriggered;
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            // Unsubscribe from network object events
            if (networkObject != null)
            {
                networkObject.OnPlayerJoinedZone -= OnPlayerJoinedZone;
                networkObject.OnPlayerLeftZone -= OnPlayerLeftZone;
                networkObject.OnBumpBroadcasted -= HandleBumpBroadcasted;
                networkObject.OnBodyAnimationBroadcasted -= HandleBodyAnimationBroadcasted;
                networkObject.OnIsSpeakingUpdated -= HandleSpeakingStateChanged;
                networkObject.OnPointingBroadcasted -= HandlePointingBroadcasted;
                networkObject.OnEventTriggerBroadcasted -= HandleEventTriggerBroadcasted;
            }

            // Unsubscribe from follow behavior events
            if (followBehavior != null)
            {
                followBehavior.OnBumpTriggered -= HandleBumpTriggered;
            }

            // Unsubscribe from animation controller events
            if (animationController != null)
            {
                animationController.OnBodyAnimationTriggered -= HandleBodyAnimationTriggered;
            }

            // Unsubscribe from pointing controller events
            if (pointingController != null)
            {
                pointingController.OnPointingQueued -= HandlePointingQueued;
            }

            // Unsubscribe from event trigger fires
            ClaraEventTrigger.OnEventTriggered -= HandleEventTriggered;
        }

        public void StateAuthorityChanged()
        {
            Debug.Log($"[StationaryClaraMovementSync] StateAuthorityChanged called! HasAuthority: {HasStateAuthority}, stackTrace: {UnityEngine.StackTraceUtility.ExtractStackTrace()}");
            // Authority changes start a short settle period. FixedUpdateNetwork does nothing else
            // until it ends, then re-reads the players and re-anchors the follow behavior.
            isSettling = true;
            settleTimer = SettleDuration;

            // Controllers are reconfigured before resubscribing, so authority-only subscriptions
            // see the new HasStateAuthority value.
            ConfigureForAuthority();
            SubscribeToNetworkEvents();
        }

        private void ConfigureForAuthority()
        {
            if (followBehavior == null)
            {
                return;
            }

            if (HasStateAuthority)
            {
                followBehavior.enabled = true;
                // Only the authority moves the avatar. The move target is this object's own
                // transform.
                followBehavior.SetMoveTarget(transform);

                IsMovementActive = true;

                RefreshPlayerTransforms();
            }
            else
            {
                // Proxies turn off following so only replayed, networked actions drive the avatar.
                followBehavior.enabled = false;
                followBehavior.SetMoveTarget(null);
            }

            if (attentionController != null)
            {
                // Attention stays enabled on every client, so each client faces the players
                // locally. Only the authority gets a move target.
                attentionController.enabled = true;

                if (HasStateAuthority)
                {
                    attentionController.SetMoveTarget(transform);
                }
                else
                {
                    attentionController.SetMoveTarget(null);
                }

                RefreshAttentionTargets();
            }

            if (animationController != null)
            {
                // Proxies suppress their own idle animations so that only animations broadcast by
                // the authority play there.
                animationController.SuppressIdleAnimations = !HasStateAuthority;
            }
        }

        public override void FixedUpdateNetwork()
        {
            // Guard: only authority processes movement
            if (!HasStateAuthority)
            {
                return;
            }

            // Handle settle timer after an authority change
            if (isSettling)
            {
                settleTimer -= Runner.DeltaTime;
                if (settleTimer <= 0)
                {
                    isSettling = false;
                    RefreshPlayerTransforms();
                    if (followBehavior != null)
                    {
                        followBehavior.ResetAnchorToCurrent();
                    }
                }
                // While settling, this returns every tick, including the tick the timer expires.
                return;
            }
        }

        // Update runs every frame for local bump detection on non-authority clients
        private void Update()
        {
            // Only clients without authority check for bumps here. On the authority, bumps come
            // from ClaraFollowBehavior.OnBumpTriggered.
            if (!HasStateAuthority)
            {
                CheckLocalBump();
            }
        }

        // LateUpdate runs after the animator updates, so animator root motion
        // cannot override the zeroing below.
        private void LateUpdate()
        {
            // Every client re-zeroes the avatar's local position; the authority its rotation too.
            if (avatarTransform == null)
            {
                return;
            }

            // Keep the avatar's local transform zeroed (position and rotation)
            // Animator root motion can displace both, causing the avatar to slide away or spin
            avatarTransform.localPosition = Vector3.zero;
            // A proxy's attention turns the avatar itself (it has no move target), so its
            // rotation is left to the attention controller, which steers it back to the players.
            if (HasStateAuthority)
                avatarTransform.localRotation = Quaternion.identity;
        }

        private void OnPlayerJoinedZone(PlayerRef player)
        {
            Debug.Log($"[StationaryClaraMovementSync] Player joined: {player}");

            // Only the authority feeds the follow behavior. Attention targets below are refreshed
            // on every client.
            if (HasStateAuthority)
            {
                ResolvePlayerTransforms();

                if (followBehavior != null)
                {
                    // Smoothly update the player list so the avatar doesn't snap
                    // to the center player on every zone join
                    followBehavior.SmoothPlayerListChange(resolvedPlayerTransforms);
                }
            }

            RefreshAttentionTargets();
        }

        private void OnPlayerLeftZone(PlayerRef player)
        {
            Debug.Log($"[StationaryClaraMovementSync] Player left: {player}");

            if (HasStateAuthority)
            {
                ResolvePlayerTransforms();

                if (followBehavior != null)
                {
                    // Smoothly update the player list so the avatar doesn't snap
                    // to the center player on every zone leave
                    followBehavior.SmoothPlayerListChange(resolvedPlayerTransforms);
                }
            }

            RefreshAttentionTargets();
        }

        private void RefreshPlayerTransforms()
        {
            ResolvePlayerTransforms();
            if (followBehavior != null)
            {
                followBehavior.SetPlayerTargets(resolvedPlayerTransforms);
            }
        }

        private void ResolvePlayerTransforms()
        {
            // The reused list is cleared first, so an early return leaves it empty rather than
            // holding stale players.
            resolvedPlayerTransforms.Clear();

            if (networkObject == null || Runner == null)
            {
                return;
            }

            for (int i = 0; i < networkObject.ZonePlayers.Length; i++)
            {
                PlayerRef player = networkObject.ZonePlayers[i];
                // Empty slots in ZonePlayers hold PlayerRef.None and are skipped. Players whose
                // transform cannot be resolved are dropped silently.
                if (player == PlayerRef.None) continue;

                Transform t = ResolvePlayerTransform(player);
                if (t != null)
                {
                    resolvedPlayerTransforms.Add(t);
                }
            }

            Debug.Log($"[StationaryClaraMovementSync] Resolved {resolvedPlayerTransforms.Count} player transform(s)");
        }

        /// <summary>
        /// Called when authority client triggers an animation locally.
        /// Broadcasts to all clients via RPC.
        /// </summary>
        private void HandleBodyAnimationTriggered(int animationIndex)
        {
            if (HasStateAuthority && networkObject != null)
            {
                networkObject.RPC_PlayBodyAnimation(animationIndex);
            }
        }

        /// <summary>
        /// Called when proxy client receives animation broadcast.
        /// Routes the call through the animationController.
        /// </summary>
        private void HandleBodyAnimationBroadcasted(int animationIndex)
        {
            if (HasStateAuthority)
            {
                // The authority already played this animation when it raised
                // OnBodyAnimationTriggered, so it skips the echoed RPC.
                return; // Authority already triggered it locally
            }

            if (animationController == null)
            {
                Debug.LogWarning($"[StationaryClaraMovementSync] Cannot play animation {animationIndex}: animationController is null");
                return;
            }

            // The index is sent as an int and cast back, so it must match a ClaraBodyAnimation
            // value on every client.
            animationController.PlayBodyAnimationDirect((ClaraBodyAnimation)animationIndex);
        }

        /// <summary>
        /// Called when authority client triggers pointing locally.
        /// Broadcasts to all clients via RPC.
        /// </summary>
        private void HandlePointingQueued(string targetId, float duration)
        {
            if (HasStateAuthority && networkObject != null)
            {
                Debug.Log($"[StationaryClaraMovementSync] Broadcasting pointing at '{targetId}' for {duration}s");
                networkObject.RPC_PlayPointing(targetId, duration);
            }
        }

        /// <summary>
        /// Called when proxy client receives pointing broadcast.
        /// Routes the call through the pointingController.
        /// </summary>
        private void HandlePointingBroadcasted(string targetId, float duration)
        {
            Debug.Log($"[StationaryClaraMovementSync] HandlePointingBroadcasted received: targetId='{targetId}', duration={duration}, HasStateAuthority={HasStateAuthority}");

            if (HasStateAuthority)
            {
                // The authority already queued this pointing locally, so it skips the echoed RPC.
                return; // Authority already triggered it locally
            }

            if (pointingController == null)
            {
                Debug.LogError($"[StationaryClaraMovementSync] Cannot point at '{targetId}': pointingController is null. claraAvatar={claraAvatar != null}");
                return;
            }

            Debug.Log($"[StationaryClaraMovementSync] Proxy executing pointing at '{targetId}' for {duration}s");
            bool result = pointingController.QueuePointAt(targetId, duration);
            Debug.Log($"[StationaryClaraMovementSync] Proxy QueuePointAt result: {result}");
        }

        /// <summary>
        /// Called when authority client fires an event trigger locally.
        /// Broadcasts to all clients via RPC.
        /// </summary>
        private void HandleEventTriggered(string targetId)
        {
            if (HasStateAuthority && networkObject != null)
            {
                Debug.Log($"[StationaryClaraMovementSync] Broadcasting event trigger '{targetId}'");
                networkObject.RPC_TriggerEvent(targetId);
            }
        }

        /// <summary>
        /// Called when proxy client receives event trigger broadcast.
        /// Executes the event trigger on the proxy client locally.
        /// </summary>
        private void HandleEventTriggerBroadcasted(string targetId)
        {
            if (HasStateAuthority)
            {
                return; // Authority already triggered it locally
            }

            // Find the matching event trigger on this client
            var trigger = ClaraEventTrigger.ActiveTriggers.FirstOrDefault(t => t != null && t.TargetId == targetId);
            if (trigger == null)
            {
                Debug.LogWarning($"[StationaryClaraMovementSync] Event trigger '{targetId}' not found on proxy client");
                return;
            }

            Debug.Log($"[StationaryClaraMovementSync] Proxy executing event trigger '{targetId}'");
            trigger.Trigger();
        }

        public void SetLocalPlayerInZone(bool inZone)
        {
            isLocalPlayerInZone = inZone;
            if (inZone)
            {
                // Allow drivers to play animations when local player is nearby
                if (speechDriver != null)
                {
                    speechDriver.SetDriveAnimations(true);
                }
            }
            else
            {
                // Disable drivers when back away
                if (speechDriver != null)
                {
                    speechDriver.SetDriveAnimations(false);
                }

                if (networkObject != null)
                {
                    // On leaving the zone the local speech driver stops animating, so the
                    // networked speaking state takes over at once instead of waiting for the next
                    // change.
                    ApplySpeakingState(networkObject.IsSpeaking);
                }
            }
        }

        /// <summary>
        /// Called when networked IsSpeaking changes.
        /// Applied only while the local player is not in the zone.
        /// </summary>
        private void HandleSpeakingStateChanged(bool isSpeaking)
        {
            // The last networked value is stored even while the local player is in the zone, where
            // it is not applied.
            lastNetworkedSpeakingState = isSpeaking;
            // While the local player is nearby, the local speech driver owns the talking
            // animations and the networked state is ignored.
            if (!isLocalPlayerInZone)
            {
                ApplySpeakingState(isSpeaking);
            }
        }

        private void ApplySpeakingState(bool isSpeaking)
        {
            if (animationController != null)
            {
                animationController.SetTalking(isSpeaking);
            }

            if (expressionController != null)
            {
                if (isSpeaking)
                {
                    expressionController.StartTalking();
                }
                else
                {
                    expressionController.StopTalking();
                }
            }
        }

        /// <summary>
        /// Called by ClaraFollowBehavior when a bump is detected.
        /// Broadcasts to all clients via RPC.
        /// </summary>
        private void HandleBumpTriggered(int direction)
        {
            if (HasStateAuthority && networkObject != null)
            {
                networkObject.RPC_BroadcastBump(direction);
            }
        }

        /// <summary>
        /// Called when bump is broadcast from authority.
        /// Only call PlayBumpEffects here to avoid duplicate animation triggers.
        /// </summary>
        private void HandleBumpBroadcasted(int direction)
        {
            // This runs on every client, the authority included. Bump effects are played only
            // here, so each bump plays once per client.
            followBehavior?.PlayBumpEffects(direction);
        }

        /// <summary>
        /// Local bump detection for receiving clients (no authority).
        /// Checks if the local player has entered the bump zone and broadcasts a bump.
        /// </summary>
        private void CheckLocalBump()
        {
            if (networkObject == null || Runner == null)
            {
                return;
            }

            PlayerRef localPlayer = Runner.LocalPlayer;
            if (localPlayer == PlayerRef.None)
            {
                return;
            }

            // Check whether the local player is in the zone
            Transform localPlayerTransform = null;
            bool localInZone = false;
            for (int i = 0; i < networkObject.ZonePlayers.Length; i++)
            {
                if (networkObject.ZonePlayers[i] == localPlayer)
                {
                    localInZone = true;
                    break;
                }
            }

            // A local player outside the zone never bumps, however close it stands.
            if (!localInZone)
            {
                return;
            }

            localPlayerTransform = ResolvePlayerTransform(localPlayer);
            if (localPlayerTransform == null)
            {
                return;
            }

            // Calculate horizontal distance to player
            Vector3 toPlayer = (avatarTransform != null ? avatarTransform.position : transform.position) - localPlayerTransform.position;
            toPlayer.y = 0;
            float distToPlayer = toPlayer.magnitude;

            bool isInBumpZone = distToPlayer < LocalBumpRadius;

            // Detect entry into bump zone
            if (isInBumpZone && !localWasInBumpZone && Time.time - localLastBumpTime >= LocalBumpCooldown)
            {
                localLastBumpTime = Time.time;
                // Unity's integer Random.Range excludes the upper bound, so the direction is 0, 1
                // or 2.
                int direction = UnityEngine.Random.Range(0, 3);
                // Non-authority clients send the bump through the same RPC as the authority, so
                // every client plays it through HandleBumpBroadcasted.
                networkObject.RPC_BroadcastBump(direction);
            }

            // This is updated on every check, including during the cooldown, so staying inside the
            // radius after a blocked entry does not bump later.
            localWasInBumpZone = isInBumpZone;
        }

        private void RefreshAttentionTargets()
        {
            if (attentionController == null || networkObject == null || Runner == null)
            {
                return;
            }

            // A fresh list is used here so attention targets never share the reused
            // resolvedPlayerTransforms buffer.
            var transforms = new List<Transform>();
            for (int i = 0; i < networkObject.ZonePlayers.Length; i++)
            {
                PlayerRef player = networkObject.ZonePlayers[i];
                if (player == PlayerRef.None) continue;

                Transform t = ResolvePlayerTransform(player);
                if (t != null)
                {
                    transforms.Add(t);
                }
            }

            attentionController.SetPlayerTargets(transforms);
        }

        /// <summary>
        /// Resolve a PlayerRef to its head Transform.
        /// The local player uses the LocalPlayerHead object when present; other players
        /// go through Fusion's player-object lookup, preferring the avatar's head anchor.
        /// </summary>
        private Transform ResolvePlayerTransform(PlayerRef playerRef)
        {
            if (Runner == null) return null;

            // The local player's own head object is preferred. If it is not found, lookup falls
            // through to the player-object path like any other player.
            if (playerRef == Runner.LocalPlayer)
            {
                // GameObject.Find runs only while nothing is cached. Unity's null check also
                // treats a destroyed cached head as null, so it is found again.
                if (cachedLocalPlayerHead == null)
                {
                    GameObject obj = GameObject.Find("LocalPlayerHead");
                    if (obj != null) cachedLocalPlayerHead = obj.transform;
                }
                if (cachedLocalPlayerHead != null)
                {
                    return cachedLocalPlayerHead;
                }
            }

            NetworkObject playerObj = Runner.GetPlayerObject(playerRef);
            if (playerObj == null)
            {
                return null;
            }

            // Destroyed NetworkObjects can linger in the dictionary one frame and
            // throw MissingReferenceException immediately on .transform. Just bail.
            try
            {
                if (playerObj.transform == null) return null;
            }
            catch (MissingReferenceException)
            {
                return null;
            }

            var syncFusion = playerObj.GetComponent<SpacesAvatarSyncFusion>();
            if (syncFusion != null && syncFusion.HeadAnchor != null)
            {
                return syncFusion.HeadAnchor;
            }

            // Child names are tried in this order. Only direct children are searched. If none
            // match, the player object's root transform is used.
            string[] candidates = { "HeadsetVisuals", "LocalPlayerHead", "Head" };
            for (int i = 0; i < candidates.Length; i++)
            {
                Transform found = playerObj.transform.Find(candidates[i]);
                if (found != null)
                {
                    return found;
                }
            }

            return playerObj.transform;
        }

        public void SetActiveSpeaker(PlayerRef player)
        {
            // Only the authority writes the networked speaker. Every caller still applies the
            // speaker to its local avatar.
            if (HasStateAuthority)
            {
                ActiveSpeakerPlayer = player;
            }
            Transform target = ResolvePlayerTransform(player);
            if (target != null && claraAvatar != null)
            {
                try
                {
                    // The avatar can be destroyed between the resolve and this call. In that case
                    // the speaker update is skipped.
                    claraAvatar.SetActiveSpeaker(target);
                }
                catch (MissingReferenceException)
                {
                    // ClaraAvatar despawned between resolve and use — just skip
                }
            }
        }

        public void ClearActiveSpeaker()
        {
            if (HasStateAuthority)
            {
                // Only the authority clears the networked speaker, but the local avatar is cleared
                // on any client.
                ActiveSpeakerPlayer = PlayerRef.None;
            }
            if (claraAvatar != null)
            {
                claraAvatar.ClearActiveSpeaker();
            }
        }
    }
}
