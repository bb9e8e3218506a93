/*
 * Keeps one static lookup from netId to every instance of any subclass, built by scanning the
 * scene (inactive objects included) when the first instance wakes or when a lookup or runtime
 * spawn finds no cache. Destroyed instances remove their own entry, and Flush drops the whole
 * cache so the next Awake, GetByID or SpawnedDuringRuntime rebuilds it. Objects spawned at runtime
 * register under an id that GenerateUniqueID draws at random until the cache does not contain it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    public abstract class SpacesNetworkPooledComponent : MonoBehaviour
    {
        public uint netId;

        /// <summary>
        /// Null means not yet built; the dictionary is shared by all subclasses, so their ids share
        /// one space.
        /// </summary>
        static Dictionary<uint, SpacesNetworkPooledComponent> allPooledComponents;
        private void Awake()
        {
            if (allPooledComponents == null)
                SetupAllNetIds();
        }
        public static void SetupAllNetIds()
        {
            Debug.Log("Setting up allNetId cache.");
            allPooledComponents = new();
            SpacesNetworkPooledComponent[] objects = FindObjectsOfType<SpacesNetworkPooledComponent>(true);
            if (objects != null)
            {
                foreach (var o in objects)
                {
                    // The first object seen with an id keeps it; later ones are logged and left
                    // out of the cache.
                    if (allPooledComponents.ContainsKey(o.netId))
                    {
                        Debug.LogError("Duplicate NetId found - one of these object will not be synced!", o);
                        continue;
                    }
                    allPooledComponents.Add(o.netId, o);
                }
            }
        }
        public void OnDestroy()
        {
            if (allPooledComponents != null)
            {
                allPooledComponents.Remove(this.netId);
            }
        }
        public static void Flush()
        {
            allPooledComponents = null;
        }
        public void SpawnedDuringRuntime(uint newNetId)
        {
            if (Exists(newNetId))
            {
                Debug.LogError("Duplicate NetId found after runtime spawning - one of these object will not be synced!", this);
                Debug.LogError("The other one.", GetByID(newNetId));
                return;
            }
            this.netId = newNetId;
            // If there is no cache, the rebuild's scene scan finds this object under the id just
            // assigned.
            if (allPooledComponents == null)
            {
                SetupAllNetIds();
            }
            else
            {
                allPooledComponents.Add(this.netId, this);
            }
        }
        public static bool Exists(uint netId)
        {
            return allPooledComponents != null && allPooledComponents.ContainsKey(netId);
        }
        public static SpacesNetworkPooledComponent GetByID(uint netId)
        {
            if (allPooledComponents == null)
            {
                SetupAllNetIds();
            }
            if (Exists(netId))
            {
                return allPooledComponents[netId];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Generate a unique netId for a newly spawned networked object. 
        /// </summary>
        /// <returns></returns>
        public static uint GenerateUniqueID()
        {
            uint newId;
            // With no cache, Exists is false, so the first draw is returned.
            do newId = (uint)UnityEngine.Random.Range(0, uint.MaxValue);
            while (Exists(newId));
            return newId;
        }
        /// <summary>
        /// Unity calls Reset when the component is added or reset in the inspector, giving it a
        /// random id.
        /// </summary>
        public void Reset()
        {
            this.netId = (uint)Random.Range(0, uint.MaxValue);
        }
    }
}
