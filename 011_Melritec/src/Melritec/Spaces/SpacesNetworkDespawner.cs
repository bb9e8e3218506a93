/*
 * When a collider enters this trigger, finds the SpacesNetworkSpawnable on that collider or one of
 * its parents, shrinks it toward zero scale frame by frame, and then despawns it. The set of
 * spawnables in progress stops repeated trigger entries from starting a second shrink for the same
 * object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    public class SpacesNetworkDespawner : MonoBehaviour
    {
        public float decay = 25;

        // Track which spawnables are currently being shrunk
        private HashSet<global::Spaces.SpacesNetworkSpawnable> currentlyShrinkingSpawnables = new HashSet<global::Spaces.SpacesNetworkSpawnable>();

        private void OnTriggerEnter(Collider other)
        {
            var spawnable = other.GetComponentInParent<global::Spaces.SpacesNetworkSpawnable>();

            if (spawnable != null && !currentlyShrinkingSpawnables.Contains(spawnable))
            {
                currentlyShrinkingSpawnables.Add(spawnable);
                StartCoroutine(ShrinkAndDespawn(spawnable));
            }
        }

        private System.Collections.IEnumerator ShrinkAndDespawn(global::Spaces.SpacesNetworkSpawnable spawnable)
        {
            var objTransform = spawnable.transform;
            var targetScale = Vector3.zero;

            // Exponential decay never reaches exactly zero, so the loop ends when the scale
            // vector's length is 0.01 or less, or when the transform is gone.
            while (objTransform != null && objTransform.localScale.magnitude > 0.01f)
            {
                objTransform.localScale = ExponentialDecay(objTransform.localScale, targetScale, decay, Time.deltaTime);
                yield return null;
            }
            currentlyShrinkingSpawnables.Remove(spawnable);
            spawnable.Despawn();
        }

        private Vector3 ExponentialDecay(Vector3 current, Vector3 target, float decay, float deltaTime)
        {
            // The factor does not depend on frame rate: with decay 25 and 1/60 s per frame it is
            // exp(-0.4167) ≈ 0.66, so the scale drops by about a third each frame.
            float decayFactor = Mathf.Exp(-decay * deltaTime);
            return target + (current - target) * decayFactor;
        }
    }
}
