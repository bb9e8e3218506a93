using System;
using System.Collections.Generic;
using UnityEngine;
namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Resolves the set of transforms Clara should orbit. Single mode (data.targetTransform) or Multiple mode
    /// (data.targetTransforms) where the orbit center is the centroid of all targets.
    ///
    /// When the centroid target list changes, it smoothly lerps through intermediate positions via
    /// Time.deltaTime — no scene copy needed. Clara's orbit naturally handles the direction change.
    ///
    /// This class is Unity-aware (uses Transform/Vector3/Mathf) but deliberately stays as a plain
    /// C# class (no MB lifecycle) so the parent ClaraFollowBehavior controls when it ticks.
    /// </summary>
    internal sealed class ClaraFollowPlayerTracker
    {
        /// <summary>
        /// Kept after SmoothChange and SetMultiple so GetForward and the empty-list fallbacks still
        /// have a transform to read.
        /// </summary>
        private Transform singleTarget;
        private List<Transform> multiTargets;
        /// <summary>
        /// Snapshot of the previous list, taken as a copy so later edits to the caller's list
        /// cannot shift the blend start.
        /// </summary>
        private List<Transform> blendFromTargets;
        /// <summary>
        /// Counts down from BlendDuration to zero; it only advances while GetPosition is being
        /// called in Multi mode.
        /// </summary>
        private float blendTimer;

        /// <summary>Seconds spent blending between centroid target lists.</summary>
        private const float BlendDuration = 0.5f;

        /// <summary>Last cached target position in world space.</summary>
        public Vector3 LastKnownPosition { get; private set; }

        /// <summary>
        /// Single target transform. Used when <see cref="HasTarget"/> is true and <see cref="MultiTargets"/> is null.
        /// </summary>
        public Transform SingleTarget => singleTarget;

        /// <summary>True when at least one target has been set for this tracker.</summary>
        public bool HasTarget => singleTarget != null || (multiTargets != null && multiTargets.Count > 0);

        /// <summary>Multi-target list. Null when tracker is in Single mode.</summary>
        public IReadOnlyList<Transform> MultiTargets => multiTargets;

        /// <summary>Sets the single target and switches to Single mode, dropping any Multi-target list.</summary>
        public void SetSingle(Transform target)
        {
            singleTarget = target;
            // Single mode: the centroid list no longer applies.
            multiTargets = null;
        }

        /// <summary>
        /// Switches to Multi mode using the provided target list.
        /// The first entry also becomes <see cref="SingleTarget"/> for <see cref="GetForward"/>.
        /// </summary>
        public void SetMultiple(List<Transform> targets)
        {
            // The list is stored by reference, so callers that edit it later change the centroid
            // directly.
            multiTargets = targets;
            if (targets != null && targets.Count > 0)
            {
                singleTarget = targets[0];
            }
        }

        /// <summary>
        /// Smoothly transitions from the current target list to a new one over <see cref="BlendDuration"/> seconds.
        /// Used when the centroid target list changes due to external events (NPC joins, targets move).
        /// The previous list is kept as blend-from so GetBlendedCentroid lerps between them.
        /// </summary>
        public void SmoothChange(List<Transform> newTargets)
        {
            // With no previous list there is nothing to blend from, so the next position snaps
            // straight to the new centroid.
            blendFromTargets = multiTargets != null ? new List<Transform>(multiTargets) : null;
            multiTargets = newTargets;
            // An empty or null list clears the single target, so GetForward falls back to world
            // forward unless an older list entry is still set.
            singleTarget = (newTargets != null && newTargets.Count > 0) ? newTargets[0] : null;
            // The timer is restarted on every call, so a second change during a blend starts again
            // from the old list's centroid.
            blendTimer = BlendDuration;
        }

        /// <summary>Clears all target references. <see cref="HasTarget"/> returns false after this.</summary>
        public void Clear()
        {
            multiTargets = null;
            blendFromTargets = null;
            blendTimer = 0f;
            singleTarget = null;
        }

        /// <summary>
        /// World-space position of the target: single target's position, or the centroid of Multi targets.
        /// Returns <see cref="LastKnownPosition"/> if the list is empty or all targets were destroyed.
        /// </summary>
        public Vector3 GetPosition()
        {
            // The Multi list wins over the single target while a non-empty list is set.
            if (multiTargets != null && multiTargets.Count > 0)
            {
                return GetBlendedCentroid();
            }

            if (singleTarget != null)
            {
                return singleTarget.position;
            }

            // LastKnownPosition only changes in RefreshLastKnownPosition, so this value can be
            // stale.
            return LastKnownPosition;
        }

        /// <summary>
        /// Forward vector of the single target, used for Clara's face-the-target orientation.
        /// For Multi mode, forward is taken from the first valid transform in the list.
        /// Falls back to world forward if no valid transform is found.
        /// </summary>
        public Vector3 GetForward()
        {
            if (singleTarget != null)
            {
                return singleTarget.forward;
            }

            if (multiTargets != null)
            {
                for (int i = 0; i < multiTargets.Count; i++)
                {
                    if (multiTargets[i] != null)
                    {
                        return multiTargets[i].forward;
                    }
                }
            }

            return Vector3.forward;
        }

        /// <summary>Refreshes <see cref="LastKnownPosition"/> from the single target. No-op when no single target is set.</summary>
        public void RefreshLastKnownPosition()
        {
            if (singleTarget != null)
            {
                LastKnownPosition = singleTarget.position;
            }
        }

        private Vector3 GetBlendedCentroid()
        {
            Vector3 currentCenter = CalculateCentroidOf(multiTargets);

            // The timer is only decremented here, so calling GetPosition twice in a frame makes
            // the blend run twice as fast.
            if (blendTimer > 0f && blendFromTargets != null && blendFromTargets.Count > 0)
            {
                blendTimer -= Time.deltaTime;
                // t rises from 0 to 1 as the timer drains; 0.25s into the 0.5s blend gives t = 1 -
                // 0.25/0.5 = 0.5, the midpoint between the two centroids.
                float t = 1f - Mathf.Clamp01(blendTimer / BlendDuration);
                Vector3 fromCenter = CalculateCentroidOf(blendFromTargets);
                return Vector3.Lerp(fromCenter, currentCenter, t);
            }

            return currentCenter;
        }

        private Vector3 CalculateCentroidOf(List<Transform> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                // An empty list falls back to the single target rather than the origin, so the
                // blend never pulls toward zero.
                return singleTarget != null ? singleTarget.position : LastKnownPosition;
            }

            Vector3 sum = Vector3.zero;
            int validCount = 0;

            for (int i = 0; i < targets.Count; i++)
            {
                Transform t = targets[i];
                // Unity's overloaded == also treats destroyed transforms as null, so they are
                // skipped and do not drag the average.
                if (t == null)
                {
                    continue;
                }

                try
                {
                    sum += t.position;
                    validCount++;
                }
                catch (MissingReferenceException)
                {
                    // Writes null into the caller's list, so the failed entry is skipped by the
                    // null check on later calls.
                    targets[i] = null;
                }
            }

            if (validCount == 0)
            {
                return singleTarget != null ? singleTarget.position : LastKnownPosition;
            }

            // Average over live targets only; two at x=0 and x=4 with one destroyed still give
            // x=2.
            return sum / validCount;
        }
    }
}
