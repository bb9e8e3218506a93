using Fusion;
using UnityEngine;
using UnityEngine.Scripting;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.Avatar;

namespace Melritec.Spaces.Clara.Networking
{
    /// <summary>
    /// Networked ghost of Personal Clara. Spawned only by the local user's
    /// <see cref="PersonalClaraGhostSync"/>; visible to everyone else when the local Clara is
    /// visible. Authority side reads from <see cref="ClaraAvatar.LocalInstance"/>; proxy side
    /// applies networked state to a clone of the prefab.
    /// </summary>
    public class ClaraGhost : NetworkBehaviour
    {

        /// <summary>
        /// Cached hash so the per-frame Speed writes on proxies skip the string lookup.
        /// </summary>
        static readonly int SpeedAnimatorParam = Animator.StringToHash("Speed");

        [Header("Visual")]
        [Tooltip("Translucent material applied to ALL renderers under the ghost root in Awake. Leave null to keep the original Personal Clara appearance (functional but not visually differentiated as a ghost).")]
        [SerializeField] private Material ghostMaterialOverride = null;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        [Networked] private NetworkBool IsTalking { get; set; }
        [Networked] private float MovementSpeed { get; set; }

        [Networked(OnChanged = nameof(OnBodyAnimationChanged))]
        private int BodyAnimationToken { get; set; }

        [Networked(OnChanged = nameof(OnModelIndexChanged))]
        private byte ModelIndex { get; set; }

        // Local composite components (sibling on the same ghost prefab root).
        private ClaraAnimationController animationController = null;
        private ClaraModelSwitcher modelSwitcher = null;
        private Animator animator = null;

        // Subscription refs for symmetric cleanup.
        private ClaraAnimationController subscribedAuthorityAnim = null;
        private ClaraModelSwitcher subscribedModelSwitcher = null;

        // 16-bit rolling counter packed into the upper half of BodyAnimationToken so writing the
        // same anim twice still produces a unique token compare.
        private ushort bodyAnimCounter = 0;

        // Per-instance state mirrors to gate change-handler firing.
        private int lastSeenBodyAnimToken = 0;
        private bool wasTalkingApplied = false;

        private void Awake()
        {
            // Replacing sharedMaterials changes the renderers on this ghost instance only, because
            // each slot is swapped for the single override material; the slot count is kept so
            // every submesh still has a material.
            if (ghostMaterialOverride != null)
            {
                Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    int count = r.sharedMaterials.Length;
                    Material[] mats = new Material[count];
                    for (int i = 0; i < count; i++) mats[i] = ghostMaterialOverride;
                    r.sharedMaterials = mats;
                }
            }
        }

        public override void Spawned()
        {
            animationController = GetComponent<ClaraAnimationController>();
            modelSwitcher = GetComponent<ClaraModelSwitcher>();
            animator = GetComponent<Animator>();

            // Visual component setup runs on BOTH authority and proxy.
            // Idle animations are suppressed so only the networked state drives the body.
            if (animationController != null)
            {
                animationController.SuppressIdleAnimations = true;
                // Skip the hello this ghost would otherwise play on spawn.
                animationController.SkipInitialHello();
            }

            // Only the spawning user holds input authority, so this branch runs on exactly one
            // client per ghost.
            if (HasInputAuthority)
            {
                // Authority: ghost is visible to OTHER users; we don't render it locally.
                Renderer[] authorityRenderers = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < authorityRenderers.Length; i++) authorityRenderers[i].enabled = false;

                if (debugMode) Debug.Log($"[ClaraGhost] Spawned (auth) — {authorityRenderers.Length} renderers disabled, no self-ghost");

                TryResolveLocalClara();
            }
            else
            {
                // Proxy: apply current networked state to the local clone.
                if (modelSwitcher != null) modelSwitcher.ApplyModelDirect((ClaraModelType)ModelIndex);

                // Resolve the active model's animator AFTER any switch so the Speed write lands on
                // the model that's actually visible.
                if (modelSwitcher != null) animator = modelSwitcher.ActiveAnimator;

                ApplyTalking(IsTalking);
                if (animator != null) animator.SetFloat(SpeedAnimatorParam, MovementSpeed);

                // Seeding the last seen token with the current value keeps a late joiner from
                // replaying an old body animation when the first change callback fires.
                lastSeenBodyAnimToken = BodyAnimationToken;

                if (debugMode) Debug.Log($"[ClaraGhost] Spawned (proxy) — applied current networked state");
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (subscribedAuthorityAnim != null)
            {
                subscribedAuthorityAnim.OnBodyAnimationTriggered -= OnLocalBodyAnimation;
                subscribedAuthorityAnim = null;
            }

            if (subscribedModelSwitcher != null)
            {
                subscribedModelSwitcher.OnModelChanged -= OnLocalModelChanged;
                subscribedModelSwitcher = null;
            }
        }

        // ===== Authority side: read live Clara state and push into Networked props =====

        public override void FixedUpdateNetwork()
        {
            // State authority writes the networked properties; the input-authority check in
            // Spawned decides rendering, so the two checks cover different roles.
            if (!HasStateAuthority) return;

            ClaraAvatar localAvatar = ClaraAvatar.LocalInstance;
            if (localAvatar == null) return;

            // Re-resolve while a subscription is still missing.
            if (subscribedAuthorityAnim == null || subscribedModelSwitcher == null)
            {
                TryResolveLocalClara();
            }

            // Mirror the Personal Clara transform locally so the network transform syncs it.
            transform.SetPositionAndRotation(localAvatar.transform.position, localAvatar.transform.rotation);

            ClaraAnimationController animController = localAvatar.GetComponent<ClaraAnimationController>();
            ClaraFollowBehavior followBehavior = localAvatar.GetComponent<ClaraFollowBehavior>();

            if (animController != null)
            {
                IsTalking = animController.IsTalking;
            }
            if (followBehavior != null)
            {
                MovementSpeed = followBehavior.Speed;
            }
        }

        public override void Render()
        {
            // The authority's renderers are disabled, so only proxies drive their animator.
            if (HasInputAuthority) return;

            // Talking state and speed are applied every frame from the networked values.
            ApplyTalking(IsTalking);
            if (animator != null) animator.SetFloat(SpeedAnimatorParam, MovementSpeed);
        }

        private void TryResolveLocalClara()
        {
            ClaraAvatar localAvatar = ClaraAvatar.LocalInstance;
            if (localAvatar == null) return;

            if (subscribedAuthorityAnim == null)
            {
                ClaraAnimationController animController = localAvatar.GetComponent<ClaraAnimationController>();
                if (animController != null)
                {
                    animController.OnBodyAnimationTriggered += OnLocalBodyAnimation;
                    subscribedAuthorityAnim = animController;
                }
            }

            if (subscribedModelSwitcher == null)
            {
                ClaraModelSwitcher switcher = localAvatar.GetComponent<ClaraModelSwitcher>();
                if (switcher != null)
                {
                    switcher.OnModelChanged += OnLocalModelChanged;
                    subscribedModelSwitcher = switcher;
                    // Seeding ModelIndex here means proxies get the current model even when no
                    // change event ever fires.
                    ModelIndex = (byte)switcher.CurrentModel;
                }
            }

            if (debugMode) Debug.Log($"[ClaraGhost] Resolved local Clara: {localAvatar.name}");
        }

        private void OnLocalModelChanged(ClaraModelType model)
        {
            ModelIndex = (byte)model;
        }

        private void OnLocalBodyAnimation(int animInt)
        {
            // The counter wraps at 65535 back to 0; a repeated animation still gives a new version
            // as long as fewer than 65536 triggers land between two observations.
            bodyAnimCounter++;
            // Example: counter 3 and animInt 5 give (3 << 16) | 5 = 196613. Only the low 16 bits
            // of animInt survive.
            BodyAnimationToken = (bodyAnimCounter << 16) | (animInt & 0xFFFF);
        }

        // ===== Apply-state helpers =====

        private void ApplyTalking(bool talking)
        {
            // SetTalking is called only on a transition, so Render can call this every frame
            // without re-triggering the talking animation.
            if (wasTalkingApplied == talking) return;
            wasTalkingApplied = talking;
            if (animationController != null) animationController.SetTalking(talking);
        }

        // ===== Fusion change handlers =====
        // [Preserve] keeps these handlers, which have no direct managed call site, from being stripped.

        [Preserve]
        private static void OnBodyAnimationChanged(Changed<ClaraGhost> changed)
        {
            var self = changed.Behaviour;
            int newToken = self.BodyAnimationToken;

            int newVersion = (newToken >> 16) & 0xFFFF;
            int oldVersion = (self.lastSeenBodyAnimToken >> 16) & 0xFFFF;
            // Only the counter half is compared, so a new token that repeats the same animation
            // still plays, while a callback whose version is unchanged is ignored.
            if (newVersion == oldVersion) return;

            int animInt = newToken & 0xFFFF;
            self.lastSeenBodyAnimToken = newToken;

            if (self.animationController != null)
            {
                ClaraBodyAnimation anim = (ClaraBodyAnimation)animInt;
                self.animationController.PlayBodyAnimationDirect(anim);
                if (self.debugMode) Debug.Log($"[ClaraGhost] Body anim token {newVersion}: {anim}");
            }
        }

        [Preserve]
        private static void OnModelIndexChanged(Changed<ClaraGhost> changed)
        {
            var self = changed.Behaviour;
            ClaraModelType targetModel = (ClaraModelType)self.ModelIndex;

            if (self.modelSwitcher != null)
            {
                self.modelSwitcher.ApplyModelDirect(targetModel);
                // The active animator changes with the model, so it is re-read after every switch
                // so that Speed keeps reaching the visible body.
                self.animator = self.modelSwitcher.ActiveAnimator;
            }

            if (self.debugMode) Debug.Log($"[ClaraGhost] Model changed to {targetModel}");
        }
    }
}
