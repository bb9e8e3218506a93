using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Fusion;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.Clara.Networking;
using Melritec.Spaces.Clara.Avatar;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Spawns and manages NetworkObject-backed stationary Clara avatars, one
    /// per <see cref="StationaryClaraZone"/> discovered by the registry.
    ///
    /// Owns the per-zone caches of the avatar's network object, its point
    /// controller, its speech driver, and its world UI. The registry passed in
    /// at construction provides zone discovery and network-object lookup;
    /// this class owns the spawning, configuration, and color application.
    /// </summary>
    public class StationaryClaraAvatarSpawner
    {
        private readonly StationaryClaraZoneRegistry registry;
        private readonly NetworkObject claraNetworkObjectPrefab;
        private readonly Func<StationaryClaraZone> getActiveZone;

        private readonly Dictionary<StationaryClaraZone, GameObject> stationaryAvatars = new Dictionary<StationaryClaraZone, GameObject>();
        private readonly Dictionary<StationaryClaraZone, ClaraPointingController> pointingControllers = new Dictionary<StationaryClaraZone, ClaraPointingController>();
        private readonly Dictionary<StationaryClaraZone, ClaraSpeechDriver> speechDrivers = new Dictionary<StationaryClaraZone, ClaraSpeechDriver>();
        private readonly Dictionary<StationaryClaraZone, ClaraWorldUI> worldUIs = new Dictionary<StationaryClaraZone, ClaraWorldUI>();

        /// <summary>
        /// Construct a spawner bound to a registry. <paramref name="claraNetworkObjectPrefab"/>
        /// may be null — <see cref="SpawnNetworkObjectsForZones"/> then logs and bails.
        /// </summary>
        public StationaryClaraAvatarSpawner(StationaryClaraZoneRegistry registry, NetworkObject claraNetworkObjectPrefab, Func<StationaryClaraZone> getActiveZone)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.claraNetworkObjectPrefab = claraNetworkObjectPrefab;
            // A null delegate is replaced with one that returns null, so no avatar counts as
            // active at configure time.
            this.getActiveZone = getActiveZone ?? (() => null);
        }

        /// <summary>
        /// Spawn one <see cref="claraNetworkObjectPrefab"/> per discovered
        /// zone. Uses each zone's <c>AvatarPosition</c>/<c>AvatarRotation</c>
        /// as the spawn transform and sets the network object's ZoneId in
        /// the OnBeforeSpawned callback (so any OnSpawned hooks already see
        /// the property populated).
        ///
        /// Skips zones already tracked in the per-zone avatar dictionary,
        /// so it's safe to re-call.
        /// </summary>
        public void SpawnNetworkObjectsForZones()
        {
            if (claraNetworkObjectPrefab == null)
            {
                Debug.LogError("[StationaryClaraAvatarSpawner] Clara network object prefab not assigned!");
                return;
            }

            // Uses the first NetworkRunner found in the scene; with none, nothing spawns and
            // tracked zones stay unchanged.
            NetworkRunner runner = UnityEngine.Object.FindObjectOfType<NetworkRunner>();
            if (runner == null)
            {
                Debug.LogWarning("[StationaryClaraAvatarSpawner] Cannot spawn NetworkObjects - no NetworkRunner found");
                return;
            }

            IReadOnlyList<StationaryClaraZone> zones = registry.DiscoveredZones;
            Debug.Log($"[StationaryClaraAvatarSpawner] Spawning NetworkObjects for {zones.Count} zone(s)");

            for (int i = 0; i < zones.Count; i++)
            {
                StationaryClaraZone zone = zones[i];
                // Only zones already configured are skipped; a zone spawned but not yet configured
                // isn't in this dictionary, so a second call before configuration spawns it again.
                if (stationaryAvatars.ContainsKey(zone)) continue;

                // The zone and its id are copied into locals so the spawn callback uses this
                // iteration's values.
                StationaryClaraZone capturedZone = zone;
                string capturedZoneId = registry.GetZoneId(zone);

                runner.Spawn(
                    claraNetworkObjectPrefab,
                    capturedZone.AvatarPosition,
                    capturedZone.AvatarRotation,
                    null,
                    (NetworkRunner r, NetworkObject obj) =>
                    {
                        // Set ZoneId before network spawn to avoid race condition.
                        StationaryClaraNetworkObject stationaryNetObj = obj.GetComponent<StationaryClaraNetworkObject>();
                        if (stationaryNetObj != null)
                        {
                            // Runs in Fusion's before-spawn callback so the id is set before the
                            // object is spawned on the network, and OnSpawned hooks already see
                            // it.
                            stationaryNetObj.ZoneId = capturedZoneId;
                        }
                    }
                );

                Debug.Log($"[StationaryClaraAvatarSpawner] Spawned NetworkObject for zone {zone.name}");
            }
        }

        /// <summary>
        /// Coroutine: poll until every discovered zone that isn't configured
        /// yet has its network object found on this client
        /// (<see cref="StationaryClaraZoneRegistry.FindNetworkObjectForZone"/>),
        /// then configure each.
        ///
        /// The timeout warning ticks every 5s and never aborts — a
        /// permanently-late avatar still configures the moment it arrives.
        /// </summary>
        public IEnumerator FindAndConfigureNetworkObjects()
        {
            // One frame's delay lets objects spawned in the same frame become findable by the
            // registry.
            yield return null; // give Fusion one frame to register freshly-spawned objects

            float elapsed = 0f;
            float nextWarnAt = 5f;

            // Only wait for zones we haven't already configured.
            List<StationaryClaraZone> pending = new List<StationaryClaraZone>();
            foreach (var zone in registry.DiscoveredZones)
            {
                if (!stationaryAvatars.ContainsKey(zone)) pending.Add(zone);
            }

            while (pending.Count > 0)
            {
                // The loop runs backwards so RemoveAt(i) doesn't shift entries that haven't been
                // checked yet.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    StationaryClaraZone zone = pending[i];
                    var netObj = registry.FindNetworkObjectForZone(zone);
                    if (netObj != null)
                    {
                        ConfigureAvatar(netObj, zone);
                        pending.RemoveAt(i);
                    }
                }

                if (pending.Count == 0) yield break;

                // Elapsed time is summed from deltaTime, so it follows scaled game time and stops
                // advancing while timeScale is 0.
                elapsed += Time.deltaTime;
                if (elapsed >= nextWarnAt)
                {
                    Debug.LogWarning($"[StationaryClaraAvatarSpawner] Still waiting for {pending.Count} NetworkObject(s) to configure after {elapsed:F1}s");
                    // Warnings fire at 5s, 10s, 15s and so on; the loop itself never times out.
                    nextWarnAt += 5f;
                }

                yield return null;
            }
        }

        /// <summary>Destroy all cached avatar objects and clear caches.</summary>
        public void DestroyAll()
        {
            foreach (var kvp in stationaryAvatars)
            {
                if (kvp.Value != null)
                {
                    // Only the local GameObjects are destroyed; a null value (object already gone)
                    // is skipped, and all four caches are cleared even then.
                    UnityEngine.Object.Destroy(kvp.Value);
                }
            }
            stationaryAvatars.Clear();
            pointingControllers.Clear();
            speechDrivers.Clear();
            worldUIs.Clear();
        }

        /// <summary>Cached pointing controller for the zone's avatar, or null if not yet found/spawned.</summary>
        public ClaraPointingController GetOrFindPointingController(StationaryClaraZone zone)
        {
            if (zone == null) return null;
            // The cached != null check catches destroyed Unity objects, which then trigger a fresh
            // lookup.
            if (pointingControllers.TryGetValue(zone, out ClaraPointingController cached) && cached != null)
                return cached;

            StationaryClaraNetworkObject netObj = registry.FindNetworkObjectForZone(zone);
            if (netObj == null) return null;

            cached = netObj.GetComponentInChildren<ClaraPointingController>();
            if (cached != null) pointingControllers[zone] = cached;
            return cached;
        }

        /// <summary>Cached world UI for the zone's avatar, or null if not yet found/spawned.</summary>
        public ClaraWorldUI GetOrFindWorldUI(StationaryClaraZone zone)
        {
            if (zone == null) return null;
            if (worldUIs.TryGetValue(zone, out ClaraWorldUI cached) && cached != null)
                return cached;

            StationaryClaraNetworkObject netObj = registry.FindNetworkObjectForZone(zone);
            if (netObj == null) return null;

            cached = netObj.GetComponentInChildren<ClaraWorldUI>();
            if (cached != null) worldUIs[zone] = cached;
            return cached;
        }

        /// <summary>Cached speech driver for the zone's avatar, or null if not yet found/spawned.</summary>
        public ClaraSpeechDriver GetOrFindSpeechDriver(StationaryClaraZone zone)
        {
            if (zone == null) return null;
            if (speechDrivers.TryGetValue(zone, out ClaraSpeechDriver cached) && cached != null)
                return cached;

            StationaryClaraNetworkObject netObj = registry.FindNetworkObjectForZone(zone);
            if (netObj == null) return null;

            cached = netObj.GetComponentInChildren<ClaraSpeechDriver>();
            if (cached != null) speechDrivers[zone] = cached;
            return cached;
        }

        /// <summary>
        /// Wire one network object to its zone: apply follow-behavior config,
        /// world-UI configuration + event-processing state, pointing
        /// controller, color overrides, and the local avatar cache entry.
        /// </summary>
        private void ConfigureAvatar(StationaryClaraNetworkObject netObj, StationaryClaraZone zone)
        {
            var followBehavior = netObj.GetComponentInChildren<ClaraFollowBehavior>();
            if (followBehavior != null)
            {
                followBehavior.SetStationaryMode(zone.AvatarPosition, zone.AvatarRotation, zone.LeashRadius);
            }

            var speechDriver = netObj.GetComponentInChildren<ClaraSpeechDriver>();
            if (speechDriver != null)
            {
                speechDrivers[zone] = speechDriver;
            }

            // Only the ACTIVE zone's avatar processes world-UI events.
            bool isInitiallyActive = getActiveZone() == zone;

            var worldUI = netObj.GetComponentInChildren<ClaraWorldUI>();
            if (worldUI != null)
            {
                worldUI.IsStationaryAvatar = true;
                worldUI.SetEventProcessing(isInitiallyActive);
                worldUIs[zone] = worldUI;
            }

            var pointingCtrl = netObj.GetComponentInChildren<ClaraPointingController>();
            if (pointingCtrl != null)
            {
                pointingControllers[zone] = pointingCtrl;
                if (isInitiallyActive)
                {
                    // Only the active avatar's controller is handed to the executor, so pointing
                    // commands go to a single avatar.
                    ClaraFunctionExecutor.Instance?.SetPointingController(pointingCtrl);
                }
            }

            StationaryClaraColors.ApplyZoneColors(netObj, zone);

            // Recorded last: this entry is what marks the zone as configured for later spawn and
            // find calls.
            stationaryAvatars[zone] = netObj.gameObject;
            Debug.Log($"[StationaryClaraAvatarSpawner] Configured NetworkObject avatar for zone {zone.name}");
        }
    }
}
