using System.Collections;
using System.Collections.Generic;
using Melritec.Spaces.SDK;
using UnityEngine;

namespace Melritec.Spaces
{
    // IsResetting reports numCoroutinesRunning > 0, so a delayed ResetResettables(delay)
    // call already reports IsResetting=true during its wait window.
    public class SpacesNetworkChildrenResetter : MonoBehaviour, IResetter, IResetProvider
    {
        /// <summary>
        /// One count per child reset coroutine still running.
        /// </summary>
        private int numCoroutinesRunning = 0;

        public bool IsResetting => numCoroutinesRunning > 0;
        public object[] ObjectsToReset
        {
            get
            {
                // The true argument includes inactive children.
                return GetComponentsInChildren<SpacesNetworkResettable>(true);
            }
        }

        private void Awake()
        {
            // Only in the emulator do these children take their originals here. Awake runs before
            // their Start, so this capture takes precedence.
            if (SpacesRuntimeData.IsEmulator())
            {
                var children = GetComponentsInChildren<SpacesNetworkResettable>(true);
                foreach (var child in children)
                {
                    var resettable = child.GetComponents<IResettable>();
                    foreach (var i in resettable)
                    {
                        i.SetCurrentStateAsOriginal();
                    }
                }
            }
        }

        public void DoReset()
        {
            ResetResettables(0f);
        }

        public void DoReset(float delay)
        {
            ResetResettables(delay);
        }

        // If this GameObject is disabled while coroutines are running, the coroutine registrations
        // (and any nested ones they're still blocked on) would be stranded with no way to reach their
        // finally blocks. Clear them so IsResetting doesn't stay stuck at true.
        private void OnDisable()
        {
            StopAllCoroutines();
            // Counts are reset directly, because stopped coroutines may not reach their finally
            // blocks.
            numCoroutinesRunning = 0;
        }

        private void ResetResettables(float delay)
        {
            // StartCoroutine silently fails on an inactive GameObject, leaving IsResetting stuck at true.
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Cannot reset: the SpacesNetworkChildrenResetter's GameObject is inactive. Place it on an active object (e.g. a manager) so it can run reset coroutines for inactive children.", this);
                return;
            }

            var children = GetComponentsInChildren<SpacesNetworkResettable>(true);
            foreach (var child in children)
            {
                // The count is raised before StartCoroutine, because the wrapped coroutine may
                // finish and decrement synchronously.
                numCoroutinesRunning++;
                StartCoroutine(ResetCoroutineWrapper(child, delay));
            }
        }

        private IEnumerator ResetCoroutineWrapper(SpacesNetworkResettable resettable, float delay)
        {
            try
            {
                // Nested StartCoroutine keeps the child's coroutine on this object, so it runs
                // even when the child is inactive.
                yield return StartCoroutine(resettable.ResetCoroutine(delay));
            }
            finally
            {
                // Mathf.Max clamp is a defensive backstop against underflow from any unexpected double-decrement.
                numCoroutinesRunning = Mathf.Max(0, numCoroutinesRunning - 1);
            }
        }
    }
}
