using System.Collections;
using System.Linq;
using System.Text;
using Fusion;
using Fusion.XR.Shared;
using UnityEngine;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.Clara.Avatar;
using Melritec.Spaces.Clara.Networking;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.SDK;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Coordinates the stationary Clara zones of a room. On room load it finds the zones, removes
    /// their placeholders, spawns one networked avatar per zone (one client spawns, every client
    /// configures). When the local player enters a zone it stashes the personal conversation,
    /// hides the personal avatar, switches the chat UIs, pointing and world UI to the zone's
    /// avatar and joins the zone's shared chat through the network bridge; leaving reverses
    /// this, after the bridge has finished a reply it still owns. Speech clips are routed to the
    /// stationary Clara while the player is in a zone.
    /// </summary>
    public class StationaryClaraManager : MonoBehaviour, ISpeechClipRouter
    {
        [Tooltip("Network object prefab of the stationary Clara avatar (one is spawned per zone)")]
        [SerializeField] private NetworkObject claraNetworkObjectPrefab;

        [SerializeField] private bool debugMode;

        private StationaryClaraZoneRegistry registry;
        private StationaryClaraAvatarSpawner spawner;
        private readonly PersonalClaraHistorySnapshot personalHistory = new PersonalClaraHistorySnapshot();
        private StationaryClaraNetworkBridge bridge;
        private StationaryClaraZone activeZone;
        private StationaryClaraZone bridgeZone;
        private Coroutine configureCoroutine;
        private Coroutine deferredExitCoroutine;

        public static StationaryClaraManager Instance { get; private set; }

        public bool IsInStationaryZone => activeZone != null;

        /// <summary>The active zone's own context text, or null outside a zone.</summary>
        public string ActiveZoneStationaryContext => activeZone != null ? activeZone.StationaryContext : null;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogError("[StationaryClaraManager] Multiple instances detected.");
                enabled = false;
                return;
            }
            Instance = this;

            registry = new StationaryClaraZoneRegistry();
            spawner = new StationaryClaraAvatarSpawner(registry, claraNetworkObjectPrefab, () => activeZone);
            bridge = GetComponent<StationaryClaraNetworkBridge>();
            if (bridge == null) bridge = gameObject.AddComponent<StationaryClaraNetworkBridge>();
        }

        private void Start()
        {
            SpacesHelper.OnRoomLoadingStarted += HandleRoomLoadingStarted;
            SpacesHelper.OnRoomFullyLoaded += HandleRoomFullyLoaded;
            // Subscribed here rather than in Awake, so a room that finished loading before Start
            // is set up once, by this check, and its avatars are not spawned twice.
            if (SpacesHelper.IsRoomFullyLoaded) HandleRoomFullyLoaded();
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            Instance = null;
            SpacesHelper.OnRoomLoadingStarted -= HandleRoomLoadingStarted;
            SpacesHelper.OnRoomFullyLoaded -= HandleRoomFullyLoaded;
        }

        // MARK: - Room lifecycle

        private void HandleRoomFullyLoaded()
        {
            registry.DiscoverZones();
            Log($"Room loaded: {registry.DiscoveredZones.Count} stationary zone(s)");
            if (registry.DiscoveredZones.Count == 0) return;

            foreach (var zone in registry.DiscoveredZones) zone.DestroyPlaceholder();

            // One client spawns the shared avatars; every client waits for them and configures.
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();
            if (runner != null && (runner.IsSharedModeMasterClient || runner.IsServer))
            {
                spawner.SpawnNetworkObjectsForZones();
            }

            if (configureCoroutine != null) StopCoroutine(configureCoroutine);
            configureCoroutine = StartCoroutine(spawner.FindAndConfigureNetworkObjects());
        }

        private void HandleRoomLoadingStarted()
        {
            if (configureCoroutine != null) StopCoroutine(configureCoroutine);
            configureCoroutine = null;
            if (deferredExitCoroutine != null) StopCoroutine(deferredExitCoroutine);
            deferredExitCoroutine = null;

            if (activeZone != null || bridgeZone != null)
            {
                bridge.ForceCleanup();
                bridgeZone = null;
                SetZoneMode(activeZone, false);
                activeZone = null;
                FinishExit();
            }

            spawner.DestroyAll();
            registry.Clear();
        }

        // MARK: - Zone entry and exit (from StationaryClaraZoneTrigger)

        public void OnPlayerEnteredZone(StationaryClaraZone zone)
        {
            if (zone == null || zone == activeZone) return;
            if (activeZone != null) OnPlayerExitedZone(activeZone);

            if (deferredExitCoroutine != null)
            {
                StopCoroutine(deferredExitCoroutine);
                deferredExitCoroutine = null;
            }

            Log($"Entered zone {zone.name}");
            activeZone = zone;

            // During a deferred exit the personal conversation is still stashed; saving again
            // would stash the zone's conversation instead.
            if (!personalHistory.HasSnapshot) personalHistory.Save();

            SetZoneMode(zone, true);

            if (bridgeZone == zone && bridge.IsDeferredReleasePending)
            {
                bridge.ResumeFromDeferral();
                return;
            }
            if (bridgeZone != null) bridge.ForceCleanup();

            bridge.Initialize(FindObjectOfType<ClaraChatManager>(), FindObjectOfType<ClaraAIService>(), FindObjectOfType<ClaraTTSService>());
            bridgeZone = zone;
            NetworkRunner runner = FusionConnectionManager.runner;
            int playerId = runner != null ? runner.LocalPlayer.PlayerId : 0;
            bridge.EnterZone(registry.GetZoneId(zone), LocalPlayer.GetLocalPlayerName(), playerId);
        }

        public void OnPlayerExitedZone(StationaryClaraZone zone)
        {
            if (zone == null || zone != activeZone) return;

            Log($"Exited zone {zone.name}");
            activeZone = null;
            SetZoneMode(zone, false);

            if (bridge.ExitZone())
            {
                // The bridge still owns a reply in progress; the personal conversation comes back
                // once it has handed authority on.
                deferredExitCoroutine = StartCoroutine(FinishDeferredExit());
                return;
            }

            bridgeZone = null;
            FinishExit();
        }

        private IEnumerator FinishDeferredExit()
        {
            yield return new WaitUntil(() => bridge.IsDeferredReleaseCompleted);
            bridge.ForceCleanup();
            bridgeZone = null;
            deferredExitCoroutine = null;
            FinishExit();
        }

        private void FinishExit()
        {
            personalHistory.Restore(FindObjectOfType<ClaraChatManager>());
            // The personal avatar shows again if the user keeps her on and a chat is open.
            PersonalVisibilityController()?.ApplyManualOverrideState();
        }

        /// <summary>Switches the personal avatar, chat UIs, pointing and world UIs between personal and zone mode.</summary>
        private void SetZoneMode(StationaryClaraZone zone, bool inZone)
        {
            ClaraVisibilityController visibility = PersonalVisibilityController();
            if (visibility != null)
            {
                visibility.SetInStationaryZone(inZone);
                if (inZone && visibility.IsVisible) visibility.Hide();
            }

            string role = inZone && zone != null ? zone.Role : null;
            FindObjectOfType<ClaraChatUI>()?.SetStationaryZoneActive(inZone, role);
#if CLARA_SDK
            FindObjectOfType<ClaraVRPanel>()?.SetStationaryZoneActive(inZone, role);
#endif

            ClaraFunctionExecutor executor = ClaraFunctionExecutor.Instance;
            if (executor != null)
            {
                if (!inZone) executor.RestorePersonalPointingController();
                else
                {
                    ClaraPointingController zonePointing = spawner.GetOrFindPointingController(zone);
                    if (zonePointing != null) executor.SetPointingController(zonePointing);
                }
            }

            // Only one world UI listens to the chat: the zone avatar's inside, the personal one outside.
            foreach (var other in registry.DiscoveredZones)
            {
                spawner.GetOrFindWorldUI(other)?.SetEventProcessing(inZone && other == zone);
            }
            foreach (var worldUI in FindObjectsOfType<ClaraWorldUI>(true))
            {
                if (!worldUI.IsStationaryAvatar && worldUI.GetComponentInParent<ClaraGhost>() == null)
                {
                    worldUI.SetEventProcessing(!inZone);
                }
            }
        }

        /// <summary>The personal avatar's visibility controller (not a stationary avatar's or a ghost's).</summary>
        private static ClaraVisibilityController PersonalVisibilityController()
        {
            return FindObjectsOfType<ClaraVisibilityController>(true).FirstOrDefault(v =>
                v.GetComponentInParent<StationaryClaraNetworkObject>() == null && v.GetComponentInParent<ClaraGhost>() == null);
        }

        // MARK: - Queries

        public ClaraPointingController GetActiveZonePointingController()
        {
            return activeZone != null ? spawner.GetOrFindPointingController(activeZone) : null;
        }

        /// <summary>
        /// The characters (NPC conversation sources) standing in the active zone, for the session
        /// context; empty outside a zone or when none stands there.
        /// </summary>
        public string BuildZoneMembersContextDescription()
        {
            if (activeZone == null) return string.Empty;

            Collider[] zoneColliders = activeZone.GetComponentsInChildren<Collider>();
            var sb = new StringBuilder();
            foreach (var behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                if (!(behaviour is IClaraConversationSource source)) continue;
                Vector3 position = behaviour.transform.position;
                bool inZone = behaviour.transform.IsChildOf(activeZone.transform)
                    || zoneColliders.Any(c => c.bounds.Contains(position));
                if (!inZone) continue;

                if (sb.Length == 0) sb.AppendLine("Gesprächspartner in dieser Zone:");
                sb.Append("- ").Append(source.DisplayName);
                if (!string.IsNullOrEmpty(source.PersonaSummary)) sb.Append(": ").Append(source.PersonaSummary);
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Inside a zone speech clips go to the stationary Clara, elsewhere to the personal one.</summary>
        public SpeechClipTarget GetSpeechClipTarget(Vector3 fsmPosition)
        {
            return activeZone != null ? SpeechClipTarget.StationaryClara : SpeechClipTarget.PersonalClara;
        }

        private void Log(string message)
        {
            if (debugMode) Debug.Log($"[StationaryClaraManager] {message}");
        }
    }
}
