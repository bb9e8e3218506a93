using Fusion;
using UnityEngine;
using Melritec.Spaces.Clara.Avatar;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Per-player singleton that gates Personal Clara ghost visibility. When the local user's
    /// Personal Clara becomes visible, a single networked <see cref="ClaraGhost"/> is spawned
    /// with this user as input authority; when Clara hides, that ghost is despawned.
    /// Driven by <see cref="ClaraVisibilityController"/>.
    /// </summary>
    public class PersonalClaraGhostSync : NetworkBehaviour
    {

        [Header("Ghost Prefab")]
        [Tooltip("The Clara_Avatar_Ghost prefab variant to spawn when Personal Clara becomes visible. Must contain NetworkObject + NetworkTransform + ClaraGhost components.")]
        [SerializeField]
        private NetworkObject claraGhostPrefab = null;

        [Header("Debug")]
        [SerializeField]
        private bool debugMode = false;

        // ===== Local instance state =====

        private NetworkObject spawnedGhost = null;
        private ClaraVisibilityController subscribedVisibility = null;

        // ===== NetworkBehaviour Lifecycle =====

        public override void Spawned()
        {
            // Every player has one of these singletons, but only the owner's copy subscribes and
            // spawns.
            if (!HasInputAuthority)
            {
                // Proxy instance of someone else's singleton — nothing to do locally.
                if (debugMode) Debug.Log($"[PersonalClaraGhostSync] Spawned (proxy) — no-op");
                return;
            }

            if (debugMode) Debug.Log($"[PersonalClaraGhostSync] Spawned (auth) — waiting for local Clara");

            TryResolveLocalClara();
        }

        public override void FixedUpdateNetwork()
        {
            if (!HasInputAuthority) return;

            // Poll for late avatar load. The avatar may finish loading after Spawned().
            if (subscribedVisibility == null)
            {
                TryResolveLocalClara();
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            UnsubscribeLocalClara();

            // If we're the authority despawning, clean up any ghost we spawned that is still valid.
            if (HasInputAuthority && spawnedGhost != null && spawnedGhost.IsValid)
            {
                if (debugMode) Debug.Log($"[PersonalClaraGhostSync] Despawned — cleaning up ghost");
                Runner.Despawn(spawnedGhost);
                spawnedGhost = null;
            }
        }

        // ===== Local Clara resolution =====

        private void TryResolveLocalClara()
        {
            ClaraAvatar localAvatar = ClaraAvatar.LocalInstance;
            if (localAvatar == null) return;

            ClaraVisibilityController visibility = localAvatar.GetComponent<ClaraVisibilityController>();
            if (visibility == null)
            {
                // Avatar has no visibility controller — nothing to mirror. Polling continues in
                // case the component is added at runtime.
                return;
            }

            // This line runs only while subscribedVisibility is null, so the handler is attached
            // at most once per subscription.
            visibility.OnVisibilityChanged += OnLocalVisibilityChanged;
            subscribedVisibility = visibility;
            if (debugMode) Debug.Log($"[PersonalClaraGhostSync] Resolved local Clara: {localAvatar.name}");

            // If Clara is already visible when the subscription is made, the ghost is spawned now,
            // because no visibility event would fire for that state.
            if (visibility.IsVisible) SpawnGhost();
        }

        private void UnsubscribeLocalClara()
        {
            if (subscribedVisibility != null)
            {
                subscribedVisibility.OnVisibilityChanged -= OnLocalVisibilityChanged;
                subscribedVisibility = null;
            }
        }

        // ===== Visibility handling =====

        private void OnLocalVisibilityChanged(bool visible)
        {
            if (visible) SpawnGhost();
            else DespawnGhost();
        }

        private void SpawnGhost()
        {
            // The IsValid check makes spawning idempotent, so repeated visible=true events produce
            // one ghost.
            if (spawnedGhost != null && spawnedGhost.IsValid) return;
            if (claraGhostPrefab == null)
            {
                Debug.LogWarning($"[PersonalClaraGhostSync] claraGhostPrefab is not assigned — cannot spawn ghost");
                return;
            }

            ClaraAvatar localAvatar = ClaraAvatar.LocalInstance;
            // If the avatar is missing, the spawn position falls back to this object's position;
            // the ghost moves to the avatar on the authority's next tick.
            Vector3 initialPosition = (localAvatar != null) ? localAvatar.transform.position : transform.position;
            Quaternion initialRotation = (localAvatar != null) ? localAvatar.transform.rotation : transform.rotation;

            // The local player becomes input authority, which is what ClaraGhost uses to hide its
            // renderers on the owner's own client.
            spawnedGhost = Runner.Spawn(
                prefab: claraGhostPrefab,
                position: initialPosition,
                rotation: initialRotation,
                inputAuthority: Runner.LocalPlayer
            );

            if (debugMode) Debug.Log($"[PersonalClaraGhostSync] OnVisibilityChanged(true) → spawned ghost at {initialPosition}");
        }

        private void DespawnGhost()
        {
            if (spawnedGhost == null || !spawnedGhost.IsValid)
            {
                // Ghost was already despawned. Just drop the stale reference.
                spawnedGhost = null;
                return;
            }
            if (debugMode) Debug.Log($"[PersonalClaraGhostSync] OnVisibilityChanged(false) → despawning ghost");
            Runner.Despawn(spawnedGhost);
            spawnedGhost = null;
        }
    }
}
