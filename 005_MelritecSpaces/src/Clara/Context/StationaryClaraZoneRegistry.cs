using System.Collections.Generic;
using UnityEngine;
using Melritec.Spaces.ClaraContext;
using Melritec.Spaces.Clara.Networking;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// The stationary Clara zones of the loaded room and the ids that tie each zone to its
    /// network object. A zone carries no id of its own, so the id is built from its place in the
    /// scene hierarchy, which is the same on every client loading the same room.
    /// </summary>
    public class StationaryClaraZoneRegistry
    {
        /// <summary>Capacity of StationaryClaraNetworkObject.ZoneId.</summary>
        private const int MaxZoneIdLength = 32;

        private readonly List<StationaryClaraZone> zones = new List<StationaryClaraZone>();
        private readonly Dictionary<StationaryClaraZone, string> zoneIds = new Dictionary<StationaryClaraZone, string>();

        public IReadOnlyList<StationaryClaraZone> DiscoveredZones => zones;

        /// <summary>Finds the zones in the scene, ordered by id so every client lists them alike.</summary>
        public void DiscoverZones()
        {
            Clear();
            zones.AddRange(Object.FindObjectsOfType<StationaryClaraZone>());
            zones.Sort((a, b) => string.CompareOrdinal(GetZoneId(a), GetZoneId(b)));
        }

        public void Clear()
        {
            zones.Clear();
            zoneIds.Clear();
        }

        /// <summary>
        /// "&lt;name&gt;_&lt;hash&gt;", at most 32 characters: the zone's name (shortened) and an
        /// FNV-1a hash of its hierarchy path with sibling indices, so two zones of the same name
        /// differ.
        /// </summary>
        public string GetZoneId(StationaryClaraZone zone)
        {
            if (zone == null) return string.Empty;
            if (zoneIds.TryGetValue(zone, out string id)) return id;

            string path = string.Empty;
            for (Transform t = zone.transform; t != null; t = t.parent)
            {
                path = "/" + t.name + ":" + t.GetSiblingIndex() + path;
            }

            uint hash = 2166136261;
            foreach (char c in path)
            {
                hash = unchecked((hash ^ c) * 16777619);
            }

            string hashText = hash.ToString("x8");
            string name = zone.name;
            int maxNameLength = MaxZoneIdLength - hashText.Length - 1;
            if (name.Length > maxNameLength) name = name.Substring(0, maxNameLength);

            id = name + "_" + hashText;
            zoneIds[zone] = id;
            return id;
        }

        /// <summary>The spawned network object carrying this zone's id, or null while none exists on this client.</summary>
        public StationaryClaraNetworkObject FindNetworkObjectForZone(StationaryClaraZone zone)
        {
            if (zone == null) return null;
            string id = GetZoneId(zone);
            foreach (var netObj in Object.FindObjectsOfType<StationaryClaraNetworkObject>())
            {
                // Not yet spawned or already despawned objects are skipped.
                if (netObj.Object == null || !netObj.Object.IsValid) continue;
                if (netObj.ZoneId.ToString() == id) return netObj;
            }
            return null;
        }
    }
}
