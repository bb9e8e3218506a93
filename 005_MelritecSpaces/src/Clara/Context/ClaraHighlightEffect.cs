/*
 * Overrides a target's outline with a fixed Clara style while the ClaraPointingController reports
 * pointing, then puts the target back. HandlePointingStarted first restores any previous target.
 * It then snapshots the target's own Outline or adds a new one, clears its HighlightController
 * effect, and turns off the other Outlines beneath it. LateUpdate re-imposes the style and the
 * suppression every frame. A stop event, a new target and OnDisable all lead to RestoreAndCleanup,
 * which restores or disables the outline and re-runs the HighlightController's marking. The shared
 * fields describe one target at a time, and isHighlighting gates both LateUpdate and cleanup.
 */
using System.Collections.Generic;
using UnityEngine;
using Pritatec;

namespace Melritec.Spaces.Clara.Context
{
    public class ClaraHighlightEffect : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("The ClaraPointingController to subscribe to. Auto-found if not set.")]
        [SerializeField] private ClaraPointingController pointingController;

        [Header("Clara Highlight Settings")]
        [Tooltip("Color of Clara's pointing highlight.")]
        [SerializeField] private Color outlineColor = Color.cyan;
        [Tooltip("Outline rendering mode for Clara's highlight.")]
        [SerializeField] private Outline.Mode outlineMode = Outline.Mode.OutlineAll;
        [Range(0f, 10f)]
        [Tooltip("Fallback outline width. Only used if the target has no existing Outline or HighlightController.")]
        [SerializeField] private float outlineWidth = 5f;

        private bool isHighlighting;
        /// <summary>
        /// Width chosen per target by ResolveOutlineWidth so Clara's outline matches the target's
        /// own thickness; LateUpdate compares against this value, not the serialized outlineWidth.
        /// </summary>
        private float resolvedWidth;
        private Outline claraOutline;
        /// <summary>
        /// True when Clara added the Outline herself, in which case cleanup only disables it
        /// instead of restoring a snapshot.
        /// </summary>
        private bool claraOutlineWasAdded;
        private OutlineSavedState? savedRootOutlineState;
        private HighlightController activeHighlightController;
        /// <summary>
        /// Child Outlines that were switched off on a HighlightController target; LateUpdate keeps
        /// them off, and cleanup only empties the list.
        /// </summary>
        private List<Outline> suppressedOutlines = new List<Outline>();

        /// <summary>
        /// Snapshot of every Outline property Clara overwrites, including pulse rate and pulse
        /// color, so a pulsing target comes back pulsing the way it did.
        /// </summary>
        private struct OutlineSavedState
        {
            public bool wasEnabled;
            public Outline.Mode mode;
            public Color color;
            public float width;
            public bool isPulsating;
            public float pulsRate;
            public Gradient pulseColor;
        }

        private void Awake()
        {
            // Searches only when nothing was assigned: this object first, then its children. If it
            // is still null, OnEnable subscribes to nothing and the effect stays idle.
            if (pointingController == null)
            {
                pointingController = GetComponent<ClaraPointingController>();
                if (pointingController == null)
                {
                    pointingController = GetComponentInChildren<ClaraPointingController>();
                }
            }
        }

        private void OnEnable()
        {
            if (pointingController != null)
            {
                pointingController.OnPointingStarted += HandlePointingStarted;
                pointingController.OnPointingStopped += HandlePointingStopped;
            }
        }

        private void OnDisable()
        {
            if (pointingController != null)
            {
                pointingController.OnPointingStarted -= HandlePointingStarted;
                pointingController.OnPointingStopped -= HandlePointingStopped;
            }
            // Without this, disabling mid-highlight would leave the target in Clara's style,
            // because LateUpdate stops running.
            RestoreAndCleanup();
        }

        private void HandlePointingStarted(Transform target, string targetId)
        {
            // The controller fires OnPointingStarted for each queued item with no
            // OnPointingStopped in between, so the previous target is restored here first.
            RestoreAndCleanup();

            if (target == null)
            {
                return;
            }

            HighlightController hc = target.GetComponent<HighlightController>();
            Outline rootOutline = target.GetComponent<Outline>();

            // Resolved before ClearEffect runs, so the width is read from the target's outline as
            // it was.
            resolvedWidth = ResolveOutlineWidth(rootOutline, hc);

            if (rootOutline != null)
            {
                // Captured before ClearEffect touches the outline, so restoring returns the
                // target's pre-Clara look.
                savedRootOutlineState = SaveOutlineState(rootOutline);
            }

            if (hc != null)
            {
                hc.ClearEffect();
                activeHighlightController = hc;
            }

            claraOutline = target.GetComponent<Outline>();

            // The target's own Outline is reused and restored later; without one, a new Outline is
            // added and only disabled at cleanup.
            if (claraOutline != null)
            {
                if (rootOutline == null)
                {
                    savedRootOutlineState = SaveOutlineState(claraOutline);
                    claraOutlineWasAdded = false;
                }
                else
                {
                    claraOutlineWasAdded = false;
                }
            }
            else
            {
                claraOutline = target.gameObject.AddComponent<Outline>();
                claraOutlineWasAdded = true;
                savedRootOutlineState = null;
            }

            ApplyClaraSettings(claraOutline);

            // Only targets with a HighlightController have their child outlines suppressed, and
            // Clara's own outline is skipped so it stays visible.
            if (hc != null)
            {
                Outline[] allOutlines = target.GetComponentsInChildren<Outline>();
                foreach (Outline child in allOutlines)
                {
                    if (child != claraOutline)
                    {
                        child.enabled = false;
                        suppressedOutlines.Add(child);
                    }
                }
            }

            isHighlighting = true;
        }

        /// <summary>
        /// Runs after other scripts' Update, so any change they made to the outline this frame is
        /// overwritten before rendering; pulsing or a disabled outline also counts as drift.
        /// </summary>
        private void LateUpdate()
        {
            if (!isHighlighting)
            {
                return;
            }

            if (claraOutline != null)
            {
                if (claraOutline.OutlineColor != outlineColor ||
                    claraOutline.OutlineMode != outlineMode ||
                    claraOutline.OutlineWidth != resolvedWidth ||
                    claraOutline.IsPulsating ||
                    !claraOutline.enabled)
                {
                    ApplyClaraSettings(claraOutline);
                }
            }

            // Entries for destroyed children are skipped, not removed.
            for (int i = 0; i < suppressedOutlines.Count; i++)
            {
                if (suppressedOutlines[i] != null && suppressedOutlines[i].enabled)
                {
                    suppressedOutlines[i].enabled = false;
                }
            }
        }

        private void HandlePointingStopped()
        {
            RestoreAndCleanup();
        }

        private void RestoreAndCleanup()
        {
            // Makes repeated calls harmless, for example OnDisable arriving after pointing has
            // already stopped.
            if (!isHighlighting)
            {
                return;
            }

            isHighlighting = false;

            if (claraOutline != null)
            {
                // An added Outline stays on the object but disabled; a reused one gets its
                // snapshot back, including its enabled flag.
                if (claraOutlineWasAdded)
                {
                    claraOutline.enabled = false;
                }
                else if (savedRootOutlineState.HasValue)
                {
                    RestoreOutline(claraOutline, savedRootOutlineState.Value);
                }
            }

            // Suppressed outlines are not re-enabled one by one here; the HighlightController
            // refresh below is the step that follows.
            suppressedOutlines.Clear();

            if (activeHighlightController != null)
            {
                ForceRefreshHighlightController(activeHighlightController);
                activeHighlightController = null;
            }

            claraOutline = null;
            claraOutlineWasAdded = false;
            savedRootOutlineState = null;
        }

        private void ApplyClaraSettings(Outline outline)
        {
            outline.OutlineMode = outlineMode;
            outline.OutlineColor = outlineColor;
            outline.OutlineWidth = resolvedWidth;
            outline.IsPulsating = false;
            outline.enabled = true;
            // Called last so the material picks up all the property changes at once.
            outline.UpdateMaterialProperties();
        }

        private OutlineSavedState SaveOutlineState(Outline outline)
        {
            return new OutlineSavedState
            {
                wasEnabled = outline.enabled,
                mode = outline.OutlineMode,
                color = outline.OutlineColor,
                width = outline.OutlineWidth,
                isPulsating = outline.IsPulsating,
                pulsRate = outline.PulsRate,
                pulseColor = outline.PulseColor
            };
        }

        private void RestoreOutline(Outline outline, OutlineSavedState state)
        {
            outline.OutlineMode = state.mode;
            outline.OutlineColor = state.color;
            outline.OutlineWidth = state.width;
            outline.IsPulsating = state.isPulsating;
            outline.PulsRate = state.pulsRate;
            outline.PulseColor = state.pulseColor;
            outline.enabled = state.wasEnabled;

            // Material properties are pushed only when the outline ends up enabled.
            if (state.wasEnabled)
            {
                outline.UpdateMaterialProperties();
            }
        }

        /// <summary>
        /// Example: a target Outline of width 3 gives 3; width 0 with a config width of 2 gives 2;
        /// if neither is positive, outlineWidth (5 by default) is used.
        /// </summary>
        private float ResolveOutlineWidth(Outline existingOutline, HighlightController hc)
        {
            if (existingOutline != null && existingOutline.OutlineWidth > 0f)
            {
                return existingOutline.OutlineWidth;
            }
            if (hc != null && hc.config != null)
            {
                float configWidth = hc.config.markedSettings.outlineConfig.outlineWidth;
                if (configWidth > 0f)
                {
                    return configWidth;
                }
            }
            return outlineWidth;
        }

        private void ForceRefreshHighlightController(HighlightController hc)
        {
            if (hc == null)
            {
                return;
            }

            // Unmarking and marking again makes the controller run its marking calls after
            // ClearEffect. A marked object keeps its color override, and an unmarked one is marked
            // and immediately unmarked.
            if (hc.IsMarked)
            {
                Color? savedColor = hc.MarkedColorOverride;
                hc.UnmarkObject();
                if (savedColor.HasValue)
                {
                    hc.MarkObject(savedColor.Value);
                }
                else
                {
                    hc.MarkObject();
                }
            }
            else
            {
                hc.MarkObject();
                hc.UnmarkObject();
            }
        }
    }
}
