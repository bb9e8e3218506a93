using System;
using System.Collections.Generic;
using CrazyMinnow.SALSA;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces.SDK.NPC.Salsa
{
    /// <summary>
    /// Auto-wires SALSA's Eyes component (random blink) to the upper-lid blend shape(s)
    /// declared in EyesConfig. SALSA drives the primary renderer of each lid and we mirror
    /// the weight to the other renderers carrying the same blend shape each LateUpdate.
    ///
    /// For characters exposing a single blink blend shape, set only one of the upper-blink
    /// blend names and leave the other empty to bind just one half.
    ///
    /// This component adds its own Eyes + QueueProcessor instances when missing, lets SALSA
    /// build its eyelid template from the renderers, and then overrides the lid entries
    /// with explicit bindings.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(2000)]
    public class SalsaBlinkBinder : MonoBehaviour
    {
        /// <summary>
        /// Primary renderer and blend index of the left lid; SALSA animates this one and LateUpdate
        /// copies its weight to leftMirrors.
        /// </summary>
        private SkinnedMeshRenderer leftPrimary;
        /// <summary>
        /// Stays -1 while no left lid is resolved; LateUpdate guards on leftPrimary, so the -1 is
        /// never read.
        /// </summary>
        private int leftPrimaryIndex = -1;
        private MirrorTarget[] leftMirrors;
        private SkinnedMeshRenderer rightPrimary;
        private int rightPrimaryIndex = -1;
        private MirrorTarget[] rightMirrors;

        /// <summary>
        /// Runs in Start, so EyesConfig and the renderer references it holds must already be set by
        /// then.
        /// </summary>
        void Start()
        {
            var eyesConfig = GetComponent<EyesConfig>();
            if (eyesConfig == null)
            {
                // With no configuration the component turns itself off rather than running
                // LateUpdate with nothing to mirror.
                enabled = false;
                return;
            }

            var renderers = CollectRenderers(eyesConfig);
            if (renderers.Count == 0)
            {
                Debug.LogWarning(
                    $"[{nameof(SalsaBlinkBinder)}] No renderers configured on EyesConfig. Skipping blink.",
                    eyesConfig);
                enabled = false;
                return;
            }

            // Primary is whichever renderer first carries the blend name.
            // Any additional renderer carrying the same blend becomes a mirror target.
            bool leftOk = ResolvePrimaryAndMirrors(renderers, eyesConfig.LeftUpperBlinkBlendName,
                out leftPrimary, out leftPrimaryIndex, out leftMirrors);
            // Each lid resolves on its own, so a character with only one blink blend shape still
            // gets one working lid.
            bool rightOk = ResolvePrimaryAndMirrors(renderers, eyesConfig.RightUpperBlinkBlendName,
                out rightPrimary, out rightPrimaryIndex, out rightMirrors);

            if (!leftOk && !rightOk)
            {
                Debug.LogWarning(
                    $"[{nameof(SalsaBlinkBinder)}] No resolvable upper-lid blink blendshape on any configured renderer.",
                    eyesConfig);
                enabled = false;
                return;
            }

            var queueProcessor = GetComponent<QueueProcessor>();
            if (queueProcessor == null)
            {
                // SALSA's Eyes needs a QueueProcessor; an existing one is reused so several SALSA
                // parts share a single queue.
                queueProcessor = gameObject.AddComponent<QueueProcessor>();
            }

            var salsaEyes = GetComponent<Eyes>();
            if (salsaEyes == null)
            {
                salsaEyes = gameObject.AddComponent<Eyes>();
            }

            // These references must be set before BuildEyelidTemplate, which uses them to find the
            // renderers.
            salsaEyes.characterRoot = transform;
            salsaEyes.queueProcessor = queueProcessor;

            // Let SALSA build the eyelid template from the renderers, then rewrite the lid
            // slots to bind to our resolved per-mesh blend indices.
            salsaEyes.BuildEyelidTemplate(
                Eyes.EyelidTemplates.REMOVE_EYELASHES,
                Eyes.EyelidSelection.BUILD_FROM_RENDERERS);

            // An empty template leaves nothing to rebind, so the component turns off and no
            // mirroring runs.
            if (salsaEyes.blinklids.Count == 0)
            {
                enabled = false;
                return;
            }

            // Rewrite each blinklid expression so its first controller drives the primary
            // lid renderer; the other renderers are mirrored in LateUpdate. When only one
            // lid resolved, the other blinklid expression is removed.
            if (leftOk && rightOk && salsaEyes.blinklids.Count >= 2)
            {
                // Only controller slot 0 is rebound, so any extra controllers SALSA put in the
                // template keep its own bindings.
                AssignBlend(salsaEyes.blinklids[0].expData, 0, leftPrimary, leftPrimaryIndex);
                AssignBlend(salsaEyes.blinklids[1].expData, 0, rightPrimary, rightPrimaryIndex);
            }
            else if (leftOk)
            {
                if (salsaEyes.blinklids.Count > 1)
                {
                    // Index 1 is dropped on the assumption that the template orders its blinklids
                    // left then right.
                    salsaEyes.RemoveExpression(ref salsaEyes.blinklids, 1);
                }
                AssignBlend(salsaEyes.blinklids[0].expData, 0, leftPrimary, leftPrimaryIndex);
                // Clearing the mirrors keeps LateUpdate from copying a weight that SALSA no longer
                // drives.
                rightMirrors = null;
            }
            else
            {
                if (salsaEyes.blinklids.Count > 1)
                {
                    // Once index 0 is removed, the former right entry moves to index 0 and is
                    // rebound below.
                    salsaEyes.RemoveExpression(ref salsaEyes.blinklids, 0);
                }
                AssignBlend(salsaEyes.blinklids[0].expData, 0, rightPrimary, rightPrimaryIndex);
                leftMirrors = null;
            }

            // The runtime controllers are rebuilt after the slots change and before Initialize;
            // otherwise SALSA would keep the template's old targets.
            salsaEyes.UpdateRuntimeExpressionControllers(ref salsaEyes.blinklids);
            salsaEyes.Initialize();
        }

        /// <summary>
        /// Marked DefaultExecutionOrder(2000), so this runs late in LateUpdate and copies the
        /// weight SALSA has just set on the primary.
        /// </summary>
        void LateUpdate()
        {
            // Drive each mirror target with the primary's current blend weight.
            if (leftPrimary != null && leftMirrors != null && leftMirrors.Length > 0)
            {
                float w = leftPrimary.GetBlendShapeWeight(leftPrimaryIndex);
                for (int i = 0; i < leftMirrors.Length; i++)
                {
                    var m = leftMirrors[i];
                    // A renderer destroyed after Start reads as null and is skipped rather than
                    // throwing.
                    if (m.smr != null)
                    {
                        m.smr.SetBlendShapeWeight(m.blendIndex, w);
                    }
                }
            }
            if (rightPrimary != null && rightMirrors != null && rightMirrors.Length > 0)
            {
                float w = rightPrimary.GetBlendShapeWeight(rightPrimaryIndex);
                for (int i = 0; i < rightMirrors.Length; i++)
                {
                    var m = rightMirrors[i];
                    if (m.smr != null)
                    {
                        m.smr.SetBlendShapeWeight(m.blendIndex, w);
                    }
                }
            }
        }

        private struct MirrorTarget
        {
            public SkinnedMeshRenderer smr;
            public int blendIndex;
        }

        private static List<SkinnedMeshRenderer> CollectRenderers(EyesConfig config)
        {
            // Six slots, one for each renderer field read below; the fixed order sets which
            // renderer becomes primary.
            var renderers = new List<SkinnedMeshRenderer>(6);
            AddIfValid(renderers, config.EyesRenderer);
            AddIfValid(renderers, config.EyeOcclusionRenderer);
            AddIfValid(renderers, config.TearLineRenderer);
            AddIfValid(renderers, config.EyelashUpperRenderer);
            AddIfValid(renderers, config.EyelashLowerRenderer);
            AddIfValid(renderers, config.BrowsRenderer);
            return renderers;
        }

        private static void AddIfValid(List<SkinnedMeshRenderer> list, SkinnedMeshRenderer r)
        {
            // A renderer without a mesh is dropped because ResolvePrimaryAndMirrors reads
            // sharedMesh without a null check.
            if (r != null && r.sharedMesh != null)
            {
                list.Add(r);
            }
        }

        /// <summary>
        /// Walk the supplied renderers, returning the first one that owns <paramref name="blendName"/>
        /// as <paramref name="primary"/> and any remaining ones that also own it as <paramref name="mirrors"/>.
        /// This lets us drive every mesh that shares a lid blend so a model that splits its
        /// blink across several renderers gets all of them animated.
        /// </summary>
        private static bool ResolvePrimaryAndMirrors(
            List<SkinnedMeshRenderer> renderers,
            string blendName,
            out SkinnedMeshRenderer primary,
            out int primaryIndex,
            out MirrorTarget[] mirrors)
        {
            primary = null;
            primaryIndex = -1;
            // Mirrors is never null on return, so the caller can take its Length without a check.
            mirrors = Array.Empty<MirrorTarget>();
            if (string.IsNullOrEmpty(blendName))
            {
                return false;
            }

            List<MirrorTarget> mirrorList = null;
            for (int i = 0; i < renderers.Count; i++)
            {
                var r = renderers[i];
                // The index is looked up per mesh because the same blend name can sit at different
                // indices on different meshes.
                int idx = r.sharedMesh.GetBlendShapeIndex(blendName);
                if (idx < 0)
                {
                    continue;
                }

                if (primary == null)
                {
                    primary = r;
                    primaryIndex = idx;
                }
                else
                {
                    if (mirrorList == null)
                    {
                        mirrorList = new List<MirrorTarget>();
                    }
                    mirrorList.Add(new MirrorTarget { smr = r, blendIndex = idx });
                }
            }

            // The list is only allocated once a second match turns up, so the usual single-mesh
            // case allocates nothing.
            if (mirrorList != null)
            {
                mirrors = mirrorList.ToArray();
            }
            return primary != null;
        }

        private static void AssignBlend(Expression expData, int slot, SkinnedMeshRenderer smr, int blendIndex)
        {
            // A missing slot is ignored silently, leaving that lid bound to whatever the template
            // chose.
            if (slot >= expData.controllerVars.Count)
            {
                return;
            }
            expData.controllerVars[slot].smr = smr;
            expData.controllerVars[slot].blendIndex = blendIndex;
        }
    }
}
