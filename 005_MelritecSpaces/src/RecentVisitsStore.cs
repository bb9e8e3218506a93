using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The rooms the user entered last (locations, workspaces, the campus, the start room), newest
    /// first and each room once, kept in PlayerPrefs across sessions; the assistant offers them
    /// to go back to.
    /// </summary>
    public static class RecentVisitsStore
    {
        public const string PPREF_RECENT_VISITS = "Spaces.RecentVisits";
        public const int MaxEntries = 10;

        [Serializable]
        public class Entry
        {
            public string type;
            public string identifier;
            public string name;
            public string assetBundleIdentifier;
            public long enteredAtUnix;
        }

        [Serializable]
        private class EntryList
        {
            public List<Entry> entries = new List<Entry>();
        }

        /// <summary>Puts the room first; an earlier visit of the same room is replaced.</summary>
        public static void Record(string type, string identifier, string name, string assetBundleIdentifier = null)
        {
            if (string.IsNullOrEmpty(identifier))
                return;

            List<Entry> entries = GetAll();
            entries.RemoveAll(e => e.type == type && e.identifier == identifier);
            entries.Insert(0, new Entry
            {
                type = type,
                identifier = identifier,
                name = name,
                assetBundleIdentifier = assetBundleIdentifier,
                enteredAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
            if (entries.Count > MaxEntries)
                entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);

            PlayerPrefs.SetString(PPREF_RECENT_VISITS, JsonUtility.ToJson(new EntryList { entries = entries }));
            PlayerPrefs.Save();
        }

        /// <summary>Newest first; empty when nothing was recorded.</summary>
        public static List<Entry> GetAll()
        {
            string json = PlayerPrefs.GetString(PPREF_RECENT_VISITS, "");
            if (string.IsNullOrEmpty(json))
                return new List<Entry>();
            return JsonUtility.FromJson<EntryList>(json)?.entries ?? new List<Entry>();
        }
    }
}
