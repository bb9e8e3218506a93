using UnityEngine;
using System;
using System.Collections;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.SDK;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Fire-and-forget spawn and despawn effects; nothing tracks the instance after it is created.
    /// </summary>
    internal static class ClaraVisibilityEffects
    {
        private const float MinParticleLifetime = 2f;

        public static void PlayEffect(GameObject particlePrefab, AudioClip sound, float volume, Vector3 position)
        {
            if (particlePrefab != null)
                SpawnParticleEffect(particlePrefab, position);

            if (sound != null)
                AudioSource.PlayClipAtPoint(sound, position, volume);
        }

        private static void SpawnParticleEffect(GameObject prefab, Vector3 position)
        {
            GameObject effect = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);

            float maxLifetime = 0f;
            foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>())
            {
                ps.Play();
                var main = ps.main;
                // constantMax covers constant and random-between-constants lifetimes; curve-based
                // lifetimes may report a different bound.
                float totalLifetime = main.duration + main.startLifetime.constantMax;
                if (totalLifetime > maxLifetime) maxLifetime = totalLifetime;
            }

            // Example: duration 1 and lifetime 0.5 give 1.5 s, raised to the 2 s minimum. A prefab
            // with no particle systems also lasts 2 s.
            UnityEngine.Object.Destroy(effect, Mathf.Max(maxLifetime, MinParticleLifetime));
        }
    }

    /// <summary>
    /// Controls Clara's visibility based on chat state and manual override.
    /// </summary>
    public class ClaraVisibilityController : MonoBehaviour, IAvatarVisibilityController, IClaraAvatarVisibility
    {
        [Header("References")]
        [SerializeField] private ClaraChatUI chatUI;
        [SerializeField] private GameObject avatarRoot;
        [SerializeField] private ClaraAvatarConfig config;
        [SerializeField] private ClaraTTSService ttsService;

        [Header("Timing")]
        [Tooltip("Time in seconds after chat closes before Clara disappears (if no interaction)")]
        [SerializeField] private float despawnDelay = 30f;

        [Tooltip("Time Clara must be hidden before she waves on reappear")]
        [SerializeField] private float waveThresholdDuration = 30f;

        [Tooltip("Delay after appearing before wave animation plays")]
        [SerializeField] private float waveDelay = 5f;

        [Header("Spawn Positioning")]
        [Tooltip("Distance from player when spawning (uses config.FollowDistance if 0)")]
        [SerializeField] private float spawnDistance = 0f;

        [Tooltip("Height offset from player head when spawning (0 = same height as player head)")]
        [SerializeField] private float spawnHeightOffset = 0f;

        [Tooltip("Radius for collision check when finding spawn position")]
        [SerializeField] private float spawnCheckRadius = 0.35f;

        [Header("Particle Effects")]
        [Tooltip("Particle prefab to spawn when Clara appears (instantiated at Clara's position)")]
        [SerializeField] private GameObject spawnParticlePrefab;

        [Tooltip("Particle prefab to spawn when Clara disappears (instantiated at Clara's position)")]
        [SerializeField] private GameObject despawnParticlePrefab;

        [SerializeField] private float spawnVolume = 1;
        [SerializeField] private float deSpawnVolume = 1;

        [Header("Audio")]
        [SerializeField] private AudioClip spawnSound;
        [SerializeField] private AudioClip despawnSound;

        [Header("Debug")]
        [SerializeField] private bool debugMode;
        [Header("Persistence")]
        [Tooltip("PlayerPrefs key for saving avatar visibility state")]
        [SerializeField] private string playerPrefsKey = "Clara_AvatarEnabled";

        [Header("Manual Toggle")]
        [Tooltip("Delay before applying manual toggle. If toggled again during this time, the action is cancelled.")]
        [SerializeField] private float manualToggleDelay = 0.3f;

        private ClaraAnimationController animationController;
        private ClaraAvatar claraAvatar;
        private ClaraFollowBehavior followBehavior;
        private Transform playerTarget;
        private ClaraSpawnPositioner spawnPositioner;

        private bool isVisible = false;
        private float lastInteractionTime;
        private Coroutine despawnCoroutine;
        private Coroutine waveCoroutine;
        private Coroutine hideEffectsCoroutine;
        /// <summary>
        /// Negative infinity makes the first Show see an infinite hidden time, so the wave is
        /// always triggered the first time.
        /// </summary>
        private float hiddenStartTime = float.NegativeInfinity;
        private bool manualOverrideEnabled = true;
        private bool isClaraFeatureDisabled = false;
        private bool isInStationaryZone = false;
        /// <summary>
        /// Counter rather than a flag so nested menus restore Clara only when the last one closes.
        /// NotifyMenuClosed clamps it at zero.
        /// </summary>
        private int menuOpenCount = 0;
        /// <summary>
        /// Snapshot taken at the first menu open. It is also set when the toggle is turned on or a
        /// zone is left during menus, and cleared on room load.
        /// </summary>
        private bool wasVisibleBeforeMenus = false;
        private bool hasGreeted;
        /// <summary>
        /// Lets menu restore keep her last spot instead of teleporting, unless she has never been
        /// placed.
        /// </summary>
        private bool hasEverPositioned;
        /// <summary>
        /// Set by a Show that arrives before the room is loaded; consumed by HandleRoomFullyLoaded,
        /// cleared by a new load.
        /// </summary>
        private bool pendingShowAfterLoad;

        // Public property for state checks
        public bool IsVisible => isVisible;
        public bool ManualOverrideEnabled => manualOverrideEnabled;
        public float ManualToggleDelay => manualToggleDelay;

        // Event for external systems to react to manual override changes
        public event Action<bool> OnManualOverrideChanged;

        // Event for other components (e.g. settings UI) to react to visibility changes
        public event Action<bool> OnVisibilityChanged;

        /// <summary>
        /// External hook for adapters whose chat UI is not ClaraChatUI.
        /// IsAnyChatOpen() polls this so Clara stays visible while such a chat
        /// is open. Set by the adapter; null in standalone use.
        /// </summary>
        public Func<bool> IsExternalChatOpen { get; set; }

        private void Awake()
        {
            // avatarRoot is expected to be the GameObject this component is attached to
            if (avatarRoot == null)
                avatarRoot = gameObject;

            animationController = GetComponent<ClaraAnimationController>();
            claraAvatar = GetComponent<ClaraAvatar>();
            followBehavior = GetComponent<ClaraFollowBehavior>();
            RebuildSpawnPositioner();

            // Subscribed in Awake, not Start, so a room load that begins before the first frame is
            // still seen; OnDestroy removes both.
            SpacesHelper.OnRoomLoadingStarted += HandleRoomLoadingStarted;
            SpacesHelper.OnRoomFullyLoaded += HandleRoomFullyLoaded;
        }

        private void Start()
        {
            if (chatUI == null)
                chatUI = FindObjectOfType<ClaraChatUI>();

            if (chatUI == null)
            {
                Debug.LogError("[ClaraVisibilityController] ClaraChatUI not found!");
                // Returning here skips loading the saved toggle and the first
                // ApplyToggleVisibility, so the override stays at its field default.
                return;
            }

            // Fall back to the TTS service found in the scene.
            if (ttsService == null)
                ttsService = FindObjectOfType<ClaraTTSService>();

            chatUI.OnChatOpened += OnChatOpened;
            chatUI.OnChatClosed += OnChatClosed;
            chatUI.OnMessageSubmitted += OnMessageSubmitted;

            lastInteractionTime = Time.time;

            // Load manual override state from PlayerPrefs (defaults to disabled)
            LoadManualOverrideState();

            // Register with ClaraChatUI for manual override
            chatUI.RegisterVisibilityController(this);

            // Always apply the toggle state, even if chat is open.
            // This ensures correct audio mode (3D when visible, 2D when hidden).
            ApplyToggleVisibility();
        }

        private void OnDestroy()
        {
            SpacesHelper.OnRoomLoadingStarted -= HandleRoomLoadingStarted;
            SpacesHelper.OnRoomFullyLoaded -= HandleRoomFullyLoaded;

            if (chatUI != null)
            {
                chatUI.OnChatOpened -= OnChatOpened;
                chatUI.OnChatClosed -= OnChatClosed;
                chatUI.OnMessageSubmitted -= OnMessageSubmitted;
            }

            // Raises OnVisibilityChanged(false) so listeners do not keep a visible state for a
            // destroyed avatar.
            if (isVisible)
            {
                SetVisibleInternal(false);
            }
        }

        /// <summary>
        /// Immediately hide Clara when a new room starts loading.
        /// This prevents Clara from appearing at the origin (0,0,0) during scene transitions.
        /// </summary>
        private void HandleRoomLoadingStarted()
        {
            // A snapshot from the previous room must not restore Clara after the load;
            // HandleRoomFullyLoaded decides anew.
            wasVisibleBeforeMenus = false;
            pendingShowAfterLoad = false;
            if (isVisible)
            {
                Log("Room loading started - hiding Clara");
                HideImmediate();
            }
        }

        /// <summary>
        /// Apply the visibility state once a new room has fully loaded.
        /// Shows Clara if a show request was deferred during the load and a chat is open.
        /// </summary>
        private void HandleRoomFullyLoaded()
        {
            // Always re-evaluate visibility after a room load so audio mode
            // and visibility state match the toggle setting.
            ApplyToggleVisibility();
            if (pendingShowAfterLoad)
            {
                pendingShowAfterLoad = false;
                // Chat may have closed during the load, or the toggle may already have shown her,
                // so both are checked again.
                if (!isVisible && IsAnyChatOpen())
                    Show();
            }
        }

        /// <summary>
        /// Apply visibility based on the personal toggle state.
        /// Also sets the correct TTS audio mode (3D when visible, 2D when hidden)
        /// so that visibility and audio mode are always in sync.
        /// </summary>
        private void ApplyToggleVisibility()
        {
            // Guests are hidden here even in stationary zones; only the chat path checks the guest
            // and zone combination differently.
            bool shouldBeVisible = manualOverrideEnabled && !isClaraFeatureDisabled && !ClaraGuestGate.IsGuest && !isInStationaryZone && SpacesHelper.IsRoomFullyLoaded;

            // If manual override is on but a menu is open, defer showing Clara
            if (shouldBeVisible && menuOpenCount > 0)
            {
                // Hand-off to NotifyMenuClosed, which restores her when the last menu closes.
                wasVisibleBeforeMenus = true;
                shouldBeVisible = false;
                Log("Toggle visibility deferred - menu open, restoring on menu close");
            }

            if (shouldBeVisible)
            {
                // Positioning runs before activation so she never renders for a frame at the old
                // or origin spot. No spawn effect plays on this path.
                PositionInFrontOfPlayer();
                avatarRoot.SetActive(true);
                SetTTSAudioMode(true);
                SetVisibleInternal(true);
                Log("Toggle visibility applied - Clara is visible");
            }
            else
            {
                // Stamped even when already hidden, which restarts the hidden-time clock used for
                // the wave threshold.
                hiddenStartTime = Time.time;
                avatarRoot.SetActive(false);
                SetTTSAudioMode(false);
                SetVisibleInternal(false);
                Log("Toggle visibility applied - Clara is hidden");
            }
        }

        private void Update()
        {
            // Register interaction while Clara is speaking
            if (claraAvatar != null && claraAvatar.IsSpeaking)
            {
                // Speech counts as interaction, so the despawn timer cannot expire while she is
                // talking.
                lastInteractionTime = Time.time;
            }
            HidePinnedIfLeftBehind();
        }

        /// <summary>
        /// If the avatar is pinned and the player has walked far enough away that
        /// catching up is no longer practical, drop the manual override so the avatar
        /// hides. Using the manual-off path keeps the persisted toggle state telling
        /// the truth: as far as the system is concerned, the avatar was turned off.
        /// </summary>
        private void HidePinnedIfLeftBehind()
        {
            if (!isVisible || config == null || playerTarget == null || followBehavior == null) return;
            if (!followBehavior.IsPinned) return;

            Vector3 delta = playerTarget.position - followBehavior.WorldPosition;
            delta.y = 0f;
            float threshold = config.PinnedAutoHideDistance;
            // Compared squared and flat on the ground plane, so height differences such as stairs
            // do not count.
            if (delta.sqrMagnitude <= threshold * threshold) return;

            Log("Pinned Clara left behind - disabling avatar");
            // Persists OFF to PlayerPrefs; next session she starts hidden.
            SetManualOverride(false);
            ApplyManualOverrideState();
        }

        /// <summary>
        /// Set the avatar configuration.
        /// </summary>
        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
            config = avatarConfig;
            RebuildSpawnPositioner();
        }

        private void RebuildSpawnPositioner()
        {
            spawnPositioner = new ClaraSpawnPositioner(config, spawnDistance, spawnHeightOffset, spawnCheckRadius);
        }

        /// <summary>
        /// Set player target for positioning.
        /// </summary>
        public void SetPlayerTarget(Transform target)
        {
            playerTarget = target;
        }

        /// <summary>
        /// Public entry point for chat adapters whose UI is not ClaraChatUI.
        /// Invokes the same handling as a ClaraChatUI OnChatOpened.
        /// </summary>
        public void NotifyExternalChatOpened()
        {
            OnChatOpened();
        }

        /// <summary>
        /// Public entry point for chat adapters whose UI is not ClaraChatUI.
        /// Invokes the same handling as a ClaraChatUI OnChatClosed.
        /// </summary>
        public void NotifyExternalChatClosed()
        {
            OnChatClosed();
        }

        private void OnChatOpened()
        {
            Log("Chat opened");

            RegisterInteraction();

            // Cancel any pending despawn
            CancelDespawnCoroutine();

            if (!CanShowFromChat()) return;

            // Show Clara if not visible
            if (!isVisible)
            {
                Log("Showing Clara");
                Show();
            }
        }

        /// <summary>
        /// Returns true if chat-opened should reveal the avatar. The personal avatar
        /// stays hidden for guests, when the feature is disabled, in stationary zones
        /// and when the manual override is off.
        /// </summary>
        private bool CanShowFromChat()
        {
            // Guests inside a stationary zone fall through to the zone check below, so the result
            // is false either way.
            if (ClaraGuestGate.IsGuest && !isInStationaryZone)
            {
                Log("Local user is guest and not in stationary zone - personal avatar stays hidden");
                return false;
            }

            if (isClaraFeatureDisabled)
            {
                Log("Clara feature disabled - avatar stays hidden");
                return false;
            }

            if (isInStationaryZone)
            {
                Log("In stationary zone - personal avatar stays hidden");
                return false;
            }

            if (!manualOverrideEnabled)
            {
                Log("Manual override is disabled - avatar stays hidden");
                return false;
            }

            return true;
        }

        private void OnChatClosed()
        {
            // Stationary zones never run the idle despawn; visibility there is left to other
            // calls.
            if (isInStationaryZone)
            {
                Log("Chat closed - in stationary zone, skipping despawn timer");
                return;
            }

            // Don't start a despawn timer if Clara isn't even visible —
            // the user toggled it off, so leave her hidden without delay.
            if (!isVisible)
            {
                Log("Chat closed - avatar already hidden, skipping despawn timer");
                return;
            }

            Log("Chat closed - starting despawn timer");
            CancelDespawnCoroutine();
            // Restarts the timer on every close, so repeated open and close cycles never stack
            // coroutines.
            despawnCoroutine = StartCoroutine(DespawnAfterDelay());
        }

        private void OnMessageSubmitted(string message)
        {
            RegisterInteraction();
        }

        /// <summary>
        /// Returns true if Clara should stay visible because a chat is open —
        /// either the ClaraChatUI panel or an external adapter (set via
        /// IsExternalChatOpen).
        /// </summary>
        private bool IsAnyChatOpen()
        {
            if (chatUI != null && chatUI.IsChatOpen) return true;
            // The external hook is polled on every call, including each frame of the despawn
            // timer, so it should be cheap.
            if (IsExternalChatOpen != null && IsExternalChatOpen()) return true;
            return false;
        }

        /// <summary>
        /// Register interaction to reset the despawn timer.
        /// </summary>
        public void RegisterInteraction()
        {
            lastInteractionTime = Time.time;
            Log($"Interaction registered at {lastInteractionTime}");
        }

        /// <summary>
        /// Show Clara with spawn effects.
        /// </summary>
        public void Show()
        {
            Show(false);
        }

        /// <summary>
        /// The guard order matters: a request rejected for guests, visibility, menus or the feature
        /// flag is dropped, but one made during loading is remembered.
        /// </summary>
        public void Show(bool ignoreMenuOverlay)
        {
            // Guests have no personal avatar in a normal space.
            if (ClaraGuestGate.IsGuest)
            {
                return;
            }

            if (isVisible)
            {
                return;
            }

            // Defer showing while a menu is overlaying, unless explicitly overridden
            if (!ignoreMenuOverlay && menuOpenCount > 0)
            {
                return;
            }

            if (isClaraFeatureDisabled)
            {
                return;
            }

            // Avatar must not appear at the origin while a room is still loading.
            // Remember the request and re-apply once the matching OnRoomFullyLoaded fires.
            if (!SpacesHelper.IsRoomFullyLoaded)
            {
                // Only this guard defers; menus block silently and rely on wasVisibleBeforeMenus
                // instead.
                pendingShowAfterLoad = true;
                Log("Show requested during room load - deferred until room is ready");
                return;
            }

            // Cancel any pending hide effects to avoid fighting over activation
            CancelHideEffectsCoroutine();

            // How long Clara was hidden decides whether she waves
            float hiddenDuration = Time.time - hiddenStartTime;
            Log($"Showing Clara (was hidden for {hiddenDuration:F1}s)");

            // Audio mode switches first so speech already playing becomes spatial before she
            // appears.
            SetTTSAudioMode(true);
            PositionInFrontOfPlayer();
            SetVisibleInternal(true);
            // Flag first, then activation: listeners to OnVisibilityChanged see visible before the
            // object is active.
            avatarRoot.SetActive(true);

            ClaraVisibilityEffects.PlayEffect(spawnParticlePrefab, spawnSound, spawnVolume, avatarRoot.transform.position);

            if (hiddenDuration >= waveThresholdDuration)
            {
                RestartWaveCoroutine();
            }

            // Counts the appearance as interaction so a despawn timer running at this moment does
            // not fire right away.
            lastInteractionTime = Time.time;
        }

        /// <summary>
        /// Hide Clara with despawn effects.
        /// </summary>
        public void Hide()
        {
            if (!isVisible)
            {
                return;
            }

            Log("Hiding Clara");

            SetTTSAudioMode(false);
            // The effect uses the position before deactivation; activation lasts 0.1 s more in
            // HideAfterEffects so the effect starts at a live avatar.
            ClaraVisibilityEffects.PlayEffect(despawnParticlePrefab, despawnSound, deSpawnVolume, avatarRoot.transform.position);

            SetVisibleInternal(false);

            hiddenStartTime = Time.time;
            CancelWaveCoroutine();
            CancelHideEffectsCoroutine();
            // Activation is delayed; a Show in this window cancels the coroutine so it cannot
            // switch a re-shown avatar off.
            hideEffectsCoroutine = StartCoroutine(HideAfterEffects());
        }

        /// <summary>
        /// Hide Clara immediately without particle effects — used when the whole room is tearing down.
        /// </summary>
        private void HideImmediate()
        {
            if (!isVisible)
            {
                return;
            }

            Log("Hiding Clara (immediate, no effects)");

            SetTTSAudioMode(false);
            SetVisibleInternal(false);

            hiddenStartTime = Time.time;
            CancelWaveCoroutine();
            // Unlike Hide, this also stops the despawn timer, since nothing should hide her again
            // after teardown.
            CancelDespawnCoroutine();
            CancelHideEffectsCoroutine();

            avatarRoot.SetActive(false);
        }

        private void SetVisibleInternal(bool visible)
        {
            // Events fire only on real changes, so repeated hide or show calls do not spam
            // listeners.
            if (isVisible == visible) return;
            isVisible = visible;
            OnVisibilityChanged?.Invoke(visible);
        }

        private void SetTTSAudioMode(bool avatarVisible)
        {
            if (ttsService == null) return;

            if (avatarVisible)
            {
                ttsService.SetSpatialAudio();
            }
            else
            {
                ttsService.Set2DAudio();
            }
        }

        // Explicit interface implementation — behaves like pressing the avatar toggle:
        // SetManualOverride + ApplyManualOverrideState persist the setting and
        // visibility in one step.
        bool IClaraAvatarVisibility.IsAvatarEnabled => manualOverrideEnabled;

        void IClaraAvatarVisibility.SetAvatarEnabled(bool enabled)
        {
            SetManualOverride(enabled);
            ApplyManualOverrideState();
            // ApplyManualOverrideState shows only when a chat is open; this extra Show makes
            // enabling from settings reveal her right away.
            if (enabled && !isVisible && !isInStationaryZone) Show();
        }

        /// <summary>
        /// Set the manual avatar visibility override state.
        /// When enabled, avatar auto-shows/hides based on chat state.
        /// When disabled, avatar stays hidden regardless of chat state.
        /// </summary>
        public void SetManualOverride(bool enabled)
        {
            if (manualOverrideEnabled == enabled)
                return;

            manualOverrideEnabled = enabled;
            SaveManualOverrideState();
            Log($"Manual override set to: {(enabled ? "enabled (auto)" : "disabled (hidden)")}");

            // With a menu open, showing is handed to NotifyMenuClosed instead of happening now.
            if (enabled && menuOpenCount > 0)
            {
                wasVisibleBeforeMenus = true;
                Log("Marked for restore after main menu close");
            }

            OnManualOverrideChanged?.Invoke(enabled);
        }

        /// <summary>
        /// Toggle the manual override state.
        /// </summary>
        public void ToggleManualOverride()
        {
            SetManualOverride(!manualOverrideEnabled);
        }

        /// <summary>
        /// Apply current manual override state immediately (show if chat open, hide if not).
        /// </summary>
        public void ApplyManualOverrideState()
        {
            if (isClaraFeatureDisabled)
            {
                return;
            }

            if (manualOverrideEnabled)
            {
                // Auto mode enabled - show Clara if chat is open
                if (IsAnyChatOpen() && !isVisible)
                {
                    Show();
                }
            }
            else
            {
                // Manual hide - cancel any despawn timer and hide immediately
                CancelDespawnCoroutine();
                if (isVisible)
                {
                    Hide();
                }
            }
        }

        /// <summary>
        /// Set whether Clara is in a stationary zone (e.g., theater mode).
        /// When in a stationary zone, Clara won't auto-show on chat open.
        /// </summary>
        public void SetInStationaryZone(bool inZone)
        {
            bool currentlyInZone = isInStationaryZone;
            isInStationaryZone = inZone;
            Log($"Stationary zone state set to: {inZone}");

            // Leaving a zone under a menu marks her for restore, since NotifyMenuClosed skipped
            // restore while in the zone.
            if (currentlyInZone && !inZone && manualOverrideEnabled && menuOpenCount > 0)
            {
                wasVisibleBeforeMenus = true;
            }
        }

        public void SetClaraFeatureEnabled(bool enabled)
        {
            // Re-enabling does not show her; a later chat open or toggle must do that.
            isClaraFeatureDisabled = !enabled;

            if (isClaraFeatureDisabled && isVisible)
            {
                HideImmediate();
            }
        }

        /// <summary>
        /// Called when a main menu opens — hide Clara if she's currently visible.
        /// </summary>
        public void NotifyMenuOpened()
        {
            menuOpenCount++;

            // Only the first of nested menus takes the snapshot; later opens would overwrite it
            // with false.
            if (menuOpenCount != 1) return;

            wasVisibleBeforeMenus = isVisible;
            CancelDespawnCoroutine();

            if (isVisible) {
                // A running hide-effects coroutine is stopped so the deactivation below stays the
                // final word. No despawn effect plays for menus.
                CancelHideEffectsCoroutine();
                SetVisibleInternal(false);
                avatarRoot.SetActive(false);
                SetTTSAudioMode(false);
                Log("Hidden for menu overlay");
            }
        }

        /// <summary>
        /// Called when a main menu closes — restore Clara if she was visible before the menu opened.
        /// </summary>
        public void NotifyMenuClosed()
        {
            if (menuOpenCount > 0)
                menuOpenCount--;

            // The counter is decremented before these checks, so restore is skipped for zones or a
            // disabled toggle but the count stays correct.
            if (menuOpenCount > 0 || isInStationaryZone || !manualOverrideEnabled) return;

            // If the room reloaded while the menu was open, HandleRoomFullyLoaded already
            // applied the toggle state. Don't override with the pre-reload snapshot.
            if (!SpacesHelper.IsRoomFullyLoaded) return;

            // Restore also happens when a chat is open even if she was hidden before the menu,
            // matching chat-open behavior.
            if ((wasVisibleBeforeMenus || IsAnyChatOpen()) && !isVisible)
            {
                // Position only if Clara has never been placed; otherwise keep her
                // last position instead of teleporting her when the menu is dismissed.
                if (!hasEverPositioned) PositionInFrontOfPlayer();
                SetVisibleInternal(true);
                avatarRoot.SetActive(true);
                SetTTSAudioMode(true);
                // Menu restore waves only the first time per session; later restores do not wave.
                PlayFirstGreetingIfNeeded();
                Log("Restored after main menu closed");
            }
        }

        private IEnumerator DespawnAfterDelay()
        {
            Log($"Despawn timer started ({despawnDelay}s)");

            float elapsed = 0f;

            while (elapsed < despawnDelay)
            {
                // Check if chat was reopened (legacy panel or external adapter)
                if (IsAnyChatOpen())
                {
                    Log("Despawn cancelled - chat reopened");
                    despawnCoroutine = null;
                    yield break;
                }

                // Check for new interactions that reset timer
                if (Time.time - lastInteractionTime < despawnDelay)
                {
                    elapsed = 0f;
                }

                elapsed += Time.deltaTime;
                yield return null;
            }

            // Final check
            if (!IsAnyChatOpen())
            {
                Log("Despawn timer complete - hiding Clara");
                Hide();
            }

            despawnCoroutine = null;
        }

        private void PlayFirstGreetingIfNeeded()
        {
            if (hasGreeted)
            {
                return;
            }

            hasGreeted = true;
            RestartWaveCoroutine();
        }

        /// <summary>
        /// Wave after appearing, once waveDelay has passed.
        /// </summary>
        private IEnumerator WaveAfterDelay()
        {
            Log($"Wave scheduled in {waveDelay}s");

            // If she is hidden and shown again within the delay, the wave still plays; Hide
            // cancels it but Show restarts it only past the threshold.
            yield return new WaitForSeconds(waveDelay);

            if (isVisible && animationController != null)
            {
                Log("Playing wave animation");
                animationController.PlayGreeting();
            }

            waveCoroutine = null;
        }

        private IEnumerator HideAfterEffects()
        {
            // Short grace period so despawn particles and sound start while the avatar is still
            // active.
            yield return new WaitForSeconds(0.1f);
            avatarRoot.SetActive(false);
            hideEffectsCoroutine = null;
        }

        private void CancelDespawnCoroutine()
        {
            if (despawnCoroutine != null)
            {
                StopCoroutine(despawnCoroutine);
                despawnCoroutine = null;
            }
        }

        private void CancelWaveCoroutine()
        {
            if (waveCoroutine != null)
            {
                StopCoroutine(waveCoroutine);
                waveCoroutine = null;
            }
        }

        private void CancelHideEffectsCoroutine()
        {
            if (hideEffectsCoroutine != null)
            {
                StopCoroutine(hideEffectsCoroutine);
                hideEffectsCoroutine = null;
            }
        }

        private void RestartWaveCoroutine()
        {
            CancelWaveCoroutine();
            waveCoroutine = StartCoroutine(WaveAfterDelay());
        }

        private void PositionInFrontOfPlayer()
        {
            if (playerTarget == null && claraAvatar != null)
            {
                claraAvatar.FindAndSetPlayerTarget();
            }

            if (playerTarget == null)
            {
                Log("No player target found - cannot position Clara");
                return;
            }

            // A null result keeps the current position and leaves hasEverPositioned unchanged, so
            // a later menu restore tries again.
            Vector3? position = spawnPositioner.FindClearPosition(playerTarget.position, playerTarget.forward);
            if (!position.HasValue)
            {
                Log("Could not find clear spawn position - keeping current position");
                return;
            }

            hasEverPositioned = true;
            avatarRoot.transform.position = position.Value;
            Log($"Positioned Clara at {position.Value}");

            // Look at player
            Vector3 toPlayer = playerTarget.position - position.Value;
            toPlayer.y = 0f;
            // Skips the turn when the spot is at the player's feet, where LookRotation on a
            // near-zero vector would be undefined.
            if (toPlayer.sqrMagnitude > 0.001f)
            {
                avatarRoot.transform.rotation = Quaternion.LookRotation(toPlayer);
            }

            // Anchor the follow behavior to the new spot so she doesn't walk back to the old anchor.
            if (followBehavior != null) followBehavior.ResetAnchorToCurrent();
        }

        private void LoadManualOverrideState()
        {
            // A missing key reads as 0, so the avatar starts OFF until the user turns it on. Only
            // the value 1 means ON.
            int saved = PlayerPrefs.GetInt(playerPrefsKey, 0);
            manualOverrideEnabled = saved == 1;
            Log($"Loaded avatar visibility: {(manualOverrideEnabled ? "ON" : "OFF")} (PlayerPrefs value: {saved})");
        }

        private void SaveManualOverrideState()
        {
            PlayerPrefs.SetInt(playerPrefsKey, manualOverrideEnabled ? 1 : 0);
            // Written at once so the setting survives a crash or forced quit.
            PlayerPrefs.Save();
            Log($"Saved manual override state: {(manualOverrideEnabled ? "enabled" : "disabled")}");
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraVisibilityController] {message}");
            }
        }
    }
}
