using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Pritatec;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Lightweight, Clara-free highlight trigger. Runs on any component/companion with
    /// no dependency on ClaraModelSwitcher, InteractionBeam or UI. Resolves the target
    /// with ClaraPointingController.ResolveTarget so the same ClaraContextProvider
    /// TargetId / normalised-name semantics apply, then toggles an Outline on it for
    /// the requested duration.
    ///
    /// Queue-based, mirrors ClaraPointingController: HighlightTarget enqueues and a
    /// single coroutine burns through entries with only minTransitionDelay (default
    /// 100 ms) between them.
    /// </summary>
    public class ClaraStandaloneHighlighter : MonoBehaviour
    {
        [SerializeField] private Color outlineColor = Color.cyan;
        [SerializeField] private Outline.Mode outlineMode = Outline.Mode.OutlineAll;
        [SerializeField][Range(0f, 10f)] private float outlineWidth = 5f;
        [SerializeField] private float defaultDuration = 3f;
        [Tooltip("Gap between consecutive highlights when multiple are queued.")]
        [SerializeField] private float minTransitionDelay = 0.1f;

        private Coroutine worker;
        private Outline activeOutline;
        private bool outlineWasAdded;
        private OutlineSnapshot? savedState;
        private readonly Queue<QueuedHighlight> queue = new Queue<QueuedHighlight>();

        private struct OutlineSnapshot
        {
            public bool wasEnabled;
            public Outline.Mode mode;
            public Color color;
            public float width;
            public bool isPulsating;

            /// <summary>
            /// The pulse flag is captured too, so a target that was pulsing comes back
            /// pulsing.
            /// </summary>
            public static OutlineSnapshot Capture(Outline o) => new OutlineSnapshot
            {
                wasEnabled = o.enabled,
                mode = o.OutlineMode,
                color = o.OutlineColor,
                width = o.OutlineWidth,
                isPulsating = o.IsPulsating,
            };

            public void RestoreTo(Outline o)
            {
                o.OutlineMode = mode;
                o.OutlineColor = color;
                o.OutlineWidth = width;
                o.IsPulsating = isPulsating;
                o.enabled = wasEnabled;
                if (wasEnabled) o.UpdateMaterialProperties();
            }
        }

        private struct QueuedHighlight
        {
            public Transform Target;
            public float Duration;
        }

        /// <summary>
        /// Queue a highlight on the target identified by <paramref name="targetId"/>.
        /// Returns true if the target was resolved (and the highlight enqueued);
        /// false if no matching ClaraContextProvider was found,
        /// in which case nothing is queued.
        /// </summary>
        public bool HighlightTarget(string targetId, float duration)
        {
            // Uses the same lookup rules as the pointing controller; nothing is queued when the
            // target does not resolve.
            Transform target = ClaraPointingController.ResolveTarget(targetId);
            if (target == null) return false;

            // A duration of zero or less means defaultDuration.
            float finalDuration = duration > 0f ? duration : defaultDuration;
            queue.Enqueue(new QueuedHighlight { Target = target, Duration = finalDuration });

            if (worker == null)
                worker = StartCoroutine(ProcessQueue());
            return true;
        }

        /// <summary>Clears the queue and cancels the current highlight immediately.</summary>
        public void StopHighlight()
        {
            queue.Clear();
            if (worker != null)
            {
                StopCoroutine(worker);
                worker = null;
            }
            Restore();
        }

        private void OnDisable()
        {
            StopHighlight();
        }

        private IEnumerator ProcessQueue()
        {
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                // Targets destroyed while queued are skipped.
                if (item.Target == null) continue;

                Apply(item.Target);
                yield return new WaitForSeconds(item.Duration);
                // Each entry is restored before the gap, so two highlights are never shown at
                // once.
                Restore();

                if (queue.Count > 0)
                    yield return new WaitForSeconds(minTransitionDelay);
            }
            // Clearing this lets the next HighlightTarget start a new worker.
            worker = null;
        }

        private void Apply(Transform target)
        {
            activeOutline = target.GetComponent<Outline>();
            if (activeOutline == null)
            {
                activeOutline = target.gameObject.AddComponent<Outline>();
                outlineWasAdded = true;
                // Added outlines are only disabled later and get reused on the next highlight,
                // saving state then.
                savedState = null;
            }
            else
            {
                outlineWasAdded = false;
                savedState = OutlineSnapshot.Capture(activeOutline);
            }

            activeOutline.OutlineMode = outlineMode;
            activeOutline.OutlineColor = outlineColor;
            activeOutline.OutlineWidth = outlineWidth;
            activeOutline.IsPulsating = false;
            activeOutline.enabled = true;
            activeOutline.UpdateMaterialProperties();
        }

        private void Restore()
        {
            // Running it twice, or with nothing active, does nothing.
            if (activeOutline == null) return;

            if (outlineWasAdded)
            {
                activeOutline.enabled = false;
            }
            else if (savedState.HasValue)
            {
                savedState.Value.RestoreTo(activeOutline);
            }

            activeOutline = null;
            savedState = null;
        }
    }
}
