using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// LRU cache of context strings, each stored under a short opaque key.
    /// The cache is cleared whenever a scene is unloaded.
    /// </summary>
    public static class ClaraResponseContextCache
    {
        /// <summary>Maximum number of cached entries before LRU eviction.</summary>
        public const int LruCapacity = 50;

        static readonly LinkedList<string> order = new LinkedList<string>();
        static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        static bool sceneHookInstalled;

        class Entry
        {
            public string Context;
            public string Label;
            public LinkedListNode<string> Node;
        }

        /// <summary>
        /// Stores a context string in the cache and returns a short opaque key.
        /// <paramref name="label"/> is a human-readable summary used only for diagnostics.
        /// </summary>
        public static string Store(string context, string label)
        {
            EnsureSceneHook();
            // Keys are 8 hex characters from a GUID. A collision would overwrite the existing
            // entry in the dictionary and leave its old node behind in the list.
            var key = "ss_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var node = order.AddLast(key);
            entries[key] = new Entry { Context = context, Label = label, Node = node };

            // Evicts from the front of the list, which is the least recently stored or read entry,
            // until at most 50 entries remain.
            while (entries.Count > LruCapacity)
            {
                var oldest = order.First;
                if (oldest == null) break;
                order.RemoveFirst();
                entries.Remove(oldest.Value);
            }

            return key;
        }

        /// <summary>Retrieves a cached context string by key, marking it as recently used.</summary>
        public static bool TryGet(string key, out string context)
        {
            if (key != null && entries.TryGetValue(key, out var entry))
            {
                // Moves the entry to the end of the list, so reads protect it from eviction.
                order.Remove(entry.Node);
                entry.Node = order.AddLast(key);
                context = entry.Context;
                return true;
            }
            context = null;
            return false;
        }

        /// <summary>Returns a snapshot of all cached keys paired with their labels.</summary>
        public static IReadOnlyList<(string key, string label)> List()
        {
            var snapshot = new List<(string, string)>(entries.Count);
            // Entries are listed from least to most recently used.
            foreach (var key in order)
                snapshot.Add((key, entries[key].Label));
            return snapshot;
        }

        /// <summary>Number of currently cached entries.</summary>
        public static int Count => entries.Count;

        /// <summary>Evicts all cached entries.</summary>
        public static void ClearAll()
        {
            order.Clear();
            entries.Clear();
        }

        static void EnsureSceneHook()
        {
            if (sceneHookInstalled) return;
            // Registered only once, on the first Store. Any scene unload clears the whole cache,
            // including additive unloads.
            SceneManager.sceneUnloaded += _ => ClearAll();
            sceneHookInstalled = true;
        }
    }
}
