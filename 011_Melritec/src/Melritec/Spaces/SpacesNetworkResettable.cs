/*
 * Resets every IResettable on its GameObject in a coroutine. After the delay it requests authority
 * through any SpacesNetworkIdentity, but goes on with a local reset if none is granted. Snappables
 * go first: authority is requested on their current and original snap fields, with a wait of up to
 * 2 seconds. The other resettables follow. It then waits up to 10 seconds for all of them to clear
 * IsResetting, logs any still busy, and fires OnReset. The isResetting flag turns overlapping
 * requests into no-ops.
 */
using System;
using System.Collections;
using System.Linq;
using Melritec.Spaces.SDK;
using Pritatec;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(IResettable))]
    public class SpacesNetworkResettable : MonoBehaviour, IResetProvider
    {
        public UnityEvent OnReset;
        private bool isResetting;
        public bool IsResetting => isResetting;

        public void DelayedReset(float delay)
        {
            // Coroutines cannot start on an inactive object, so the reset is refused instead.
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Directly resetting inactive GameObjects through the SpacesNetworkResettable is unsupported. Please use the SpacesNetworkChildrenResetter or SpacesNetworkListResetter, which also handle inactive objects that need to be reset.");
                return;
            }
            StartCoroutine(ResetCoroutine(delay));
        }

        public void DoReset()
        {
            DelayedReset(0f);
        }

        public void DoReset(float delay)
        {
            DelayedReset(delay);
        }

        public IEnumerator ResetCoroutine(float delay)
        {
            // A second reset started while one is running ends at once.
            if (isResetting)
            {
                yield break;
            }

            isResetting = true;
            try
            {
                yield return new WaitForSeconds(delay);

                // If the component has a network identity, request and wait for authority first.
                if (TryGetComponent(out SpacesNetworkIdentity identity))
                {
                    yield return RequestAuthorityWithRetries(identity);
                    if (!identity.HasAuthority)
                    {
                        Debug.LogError("Failed to get authority for reset on " + gameObject.name + "; resetting local state only.", this);
                    }
                }

                // Only components on this GameObject are collected, although their snap fields may
                // sit elsewhere.
                IResettable[] resettables = GetComponents<IResettable>();

                // Snapfields are particularly unstable when paired with their Snappable.
                // They have lots of boolean flags to reset, and can be slow to activate
                // on different clients. To combat this they will be treated separately.
                var spacesNetworkSnappables = resettables?.OfType<SpacesNetworkSnappable>();
                if (spacesNetworkSnappables != null && spacesNetworkSnappables.Count() > 0)
                {
                    // Snappables and their SnapFields may be on different GameObjects than this
                    // SpacesNetworkResettable. They all need to be synced before snappable reset
                    // happens to prevent the need for extra authority requests along the way.
                    var snapfields = new System.Collections.Generic.List<SpacesNetworkSnapfield>();
                    foreach (var x in spacesNetworkSnappables)
                    {
                        AddSnapfieldForAuthority(x.snappable.CurrentSnapField, snapfields);
                        AddSnapfieldForAuthority(x.OriginalSnapField, snapfields);
                    }

                    float startTime = Time.time;
                    // With an empty list All is true, so the wait ends immediately.
                    yield return new WaitUntil(
                        () => snapfields.All(s => s.identity.HasAuthority) || 
                        Time.time - startTime > 2.0f);

                    foreach (var s in spacesNetworkSnappables)
                    {
                        s.ResetObject();
                    }
                }
                foreach (IResettable resettable in resettables)
                {
                    // Exact type check skips the snappables already reset above.
                    if (resettable.GetType() != typeof(SpacesNetworkSnappable))
                    {
                        resettable.ResetObject();
                    }
                }
                float resetStartTime = Time.time;
                // Continues once no resettable reports IsResetting, or after 10 seconds.
                yield return new WaitUntil(() => resettables.All(r => !r.IsResetting) || Time.time - resetStartTime > 10.0f);

                var stuck = resettables.Where(r => r.IsResetting).ToArray();
                if (stuck.Length > 0)
                {
                    Debug.LogWarning($"Reset timeout: {stuck.Length} resettables are still resetting on {gameObject.name}");
                }

                OnReset?.Invoke();
            }
            finally
            {
                // Runs when the coroutine finishes or throws, so a later reset is not blocked.
                isResetting = false;
            }
        }

        /// <summary>
        /// Up to three requests, each waiting up to 2 seconds, so about 6 seconds at most; it stops
        /// early once authority is held.
        /// </summary>
        private IEnumerator RequestAuthorityWithRetries(SpacesNetworkIdentity identity)
        {
            int attempts = 3;
            for (int attempt = 0; attempt < attempts && !identity.HasAuthority; attempt++)
            {
                identity.RequestAuthority();
                float startTime = Time.time;
                yield return new WaitUntil(() => identity.HasAuthority || Time.time - startTime > 2.0f);
            }
        }

        /// <summary>
        /// Null fields and fields without a SpacesNetworkSnapfield are skipped. The list holds each
        /// snapfield once, but authority is requested on every call.
        /// </summary>
        private void AddSnapfieldForAuthority(SnapField field, System.Collections.Generic.List<SpacesNetworkSnapfield> snapfields)
        {
            if (field == null)
            {
                return;
            }

            var snapfield = field.GetComponent<SpacesNetworkSnapfield>();
            if (snapfield == null)
            {
                return;
            }

            if (!snapfields.Contains(snapfield))
            {
                snapfields.Add(snapfield);
            }

            snapfield.identity.RequestAuthority();
        }
    }
}
