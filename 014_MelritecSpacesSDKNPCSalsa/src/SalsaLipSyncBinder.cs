using System.Collections.Generic;
using CrazyMinnow.SALSA;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces.SDK.NPC.Salsa
{
    using Salsa = CrazyMinnow.SALSA.Salsa;

    /// <summary>
    /// <para>
    /// Auto-wires SALSA LipSync onto a spaces NPC GameObject. Sits on the same character
    /// object as <see cref="LipSyncConfig"/> and builds the SALSA component (plus a
    /// <see cref="QueueProcessor"/>) in <c>Start()</c> from the declared visemes — turning
    /// those bindings into CrazyMinnow.SALSA <c>Expression</c> objects with per-viseme
    /// timing pulled from <see cref="SalsaAnalysisSettings"/>.
    /// </para>
    /// <para>
    /// Knobs for the audio analysis, the advanced-dynamics pass, the silence analyzer and
    /// the viseme transitions live in <see cref="SalsaAnalysisSettings"/>.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public class SalsaLipSyncBinder : MonoBehaviour
    {
        // Order virtual-head visemes are added to Salsa.visemes.
        // Only these shapes are registered as lipsync visemes. Everything else in the
        // VisemeShape enum is driven by other logic.
        private static readonly VisemeShape[] AmplitudeOrder = new VisemeShape[]
        {
            VisemeShape.Small,
            VisemeShape.Medium,
            VisemeShape.Large,
        };

        void Start()
        {
            var lipSyncConfig = GetComponent<LipSyncConfig>();
            if (lipSyncConfig == null)
            {
                enabled = false;
                return;
            }

            var spacesNpc = GetComponent<SpacesNPC>();
            // The AudioSource exposed by SpacesNPC takes priority; otherwise one on this
            // GameObject is used.
            AudioSource audioSource = spacesNpc != null ? spacesNpc.AudioSource : GetComponent<AudioSource>();
            if (audioSource == null)
            {
                Debug.LogWarning(
                    $"[{nameof(SalsaLipSyncBinder)}] '{name}' has a LipSyncConfig but no AudioSource — skipping SALSA setup.",
                    this);
                enabled = false;
                return;
            }

            var queueProcessor = GetComponent<QueueProcessor>();
            if (queueProcessor == null)
            {
                // The queue processor is created before the Salsa component so the same instance
                // can be handed to it in ApplyAnalysisSettings.
                queueProcessor = gameObject.AddComponent<QueueProcessor>();
            }

            // Reset the rig before the SALSA component is added, so every viseme starts
            // from a clean neutral. See ResetRigToRestPose below.
            ResetRigToRestPose(lipSyncConfig);

            // An existing Salsa component is reused; its visemes list is cleared and rebuilt in
            // BuildVisemes.
            var salsa = GetComponent<Salsa>();
            if (salsa == null)
            {
                salsa = gameObject.AddComponent<Salsa>();
            }

            // The order matters: analysis settings and visemes are set before the silence
            // analyzer, which points at this same salsa instance.
            ApplyAnalysisSettings(salsa, audioSource, queueProcessor);
            BuildVisemes(salsa, lipSyncConfig);
            ApplySilenceAnalyzer(salsa);
        }

        /// <summary>
        /// Optional add-on: SALSA's Silence Analyzer, configured from
        /// <see cref="SalsaAnalysisSettings"/>. Removed again when disabled in the settings.
        /// </summary>
        private void ApplySilenceAnalyzer(Salsa salsa)
        {
            var settings = SalsaAnalysisSettings.GetOrLoad();
            var existing = GetComponent<SalsaAdvancedDynamicsSilenceAnalyzer>();

            if (!settings.useSilenceAnalyzer)
            {
                if (existing != null)
                {
                    // Destroy takes effect at the end of the frame, so the analyzer still exists
                    // for the rest of this frame.
                    Destroy(existing);
                }
                return;
            }

            // Values are copied once here; later edits to the settings asset do not reach a
            // running analyzer.
            var sd = existing != null ? existing : gameObject.AddComponent<SalsaAdvancedDynamicsSilenceAnalyzer>();
            sd.salsaInstance = salsa;
            sd.silenceThreshold = settings.silenceThreshold;
            sd.timingStartPoint = settings.silenceTimingStartPoint;
            sd.timingEndVariance = settings.silenceTimingEndVariance;
            sd.silenceSampleWeight = settings.silenceSampleWeight;
            sd.bufferSize = settings.silenceBufferSize;
        }

        /// <summary>
        /// Zero out the viseme blend shapes and apply each bone's Rest pose so the rig starts
        /// from a known pose. Idempotent — safe to call when the rig is already at rest.
        /// Runs synchronously before <c>AddComponent&lt;Salsa&gt;()</c>.
        /// </summary>
        private static void ResetRigToRestPose(LipSyncConfig config)
        {
            // Collect every (renderer, blendshapeName) pair authored as a viseme so we can
            // zero the weights in one pass. De-duplicates when two visemes share a name.
            var byRenderer = new Dictionary<SkinnedMeshRenderer, HashSet<string>>();
            // Weights are zeroed because the bone-viseme base pose captured later is read from the
            // rig's current state.
            foreach (var binding in config.Visemes)
            {
                if (binding.renderer == null || string.IsNullOrEmpty(binding.blendshapeName))
                    continue;
                if (!byRenderer.TryGetValue(binding.renderer, out var names))
                    byRenderer[binding.renderer] = names = new HashSet<string>();
                names.Add(binding.blendshapeName);
            }

            foreach (var kvp in byRenderer)
            {
                var mesh = kvp.Key.sharedMesh;
                // Renderers with no mesh are skipped; names missing from the mesh give an index of
                // -1 and are left alone.
                if (mesh == null) continue;
                foreach (var name in kvp.Value)
                {
                    int idx = mesh.GetBlendShapeIndex(name);
                    if (idx >= 0)
                    {
                        kvp.Key.SetBlendShapeWeight(idx, 0f);
                    }
                }
            }

            // Apply the end pose of the first Rest binding found for each bone.
            var bones = new HashSet<Transform>();
            foreach (var binding in config.BoneVisemes)
            {
                if (binding.bone == null) continue;
                bones.Add(binding.bone);
            }
            // Bones with no Rest binding keep their current pose, and that pose becomes their viseme
            // start pose.
            foreach (var bone in bones)
            {
                VisemeBoneBinding? bindToApply = null;
                foreach (var binding in config.BoneVisemes)
                {
                    // Rest is not in AmplitudeOrder, so its bone pose only serves as the rest pose
                    // here and is never registered as a viseme.
                    if (binding.shape != VisemeShape.Rest) continue;
                    if (binding.bone != bone) continue;
                    bindToApply = binding;
                    break;
                }
                if (bindToApply == null) continue;
                var bind = bindToApply.Value;
                if (bind.drivePosition) bone.localPosition = bind.endPosition;
                // Euler angles are set here while BuildVisemes reads localRotation back, so the
                // captured start rotation matches this pose.
                if (bind.driveRotation) bone.localEulerAngles = bind.endEulerAngles;
                if (bind.driveScale) bone.localScale = bind.endScale;
            }
        }

        private static void ApplyAnalysisSettings(Salsa salsa, AudioSource audioSource, QueueProcessor qp)
        {
            var settings = SalsaAnalysisSettings.GetOrLoad();

            salsa.audioSrc = audioSource;
            salsa.queueProcessor = qp;
            // Analysis is done internally from audioSrc rather than from an external amplitude
            // feed.
            salsa.useExternalAnalysis = false;

            salsa.autoAdjustAnalysis = settings.autoAdjustAnalysis;
            salsa.audioUpdateDelay = settings.audioUpdateDelay;
            salsa.loCutoff = settings.loCutoff;
            salsa.hiCutoff = settings.hiCutoff;

            salsa.useAdvDyn = settings.useAdvDyn;
            salsa.advDynPrimaryBias = settings.advDynPrimaryBias;
            salsa.useAdvDynJitter = settings.useAdvDynJitter;
            salsa.advDynJitterAmount = settings.advDynJitterAmount;
            salsa.advDynJitterProb = settings.advDynJitterProb;
            salsa.advDynSecondaryMix = settings.advDynSecondaryMix;
            salsa.emphasizerTrigger = settings.emphasizerTrigger;
        }

        /// <summary>
        /// Viseme order follows AmplitudeOrder, and shapes with no valid binding are left out
        /// entirely, so the list can be shorter than three.
        /// </summary>
        private void BuildVisemes(Salsa salsa, LipSyncConfig config)
        {
            var settings = SalsaAnalysisSettings.GetOrLoad();

            // Group virtual-head mesh bindings by shape so each SALSA viseme gets one Expression
            // containing N controllers (one per mesh sub-channel).
            var meshVisemeGroups = new Dictionary<VisemeShape, List<VisemeBinding>>();
            foreach (var binding in config.Visemes)
            {
                if (binding.renderer == null || string.IsNullOrEmpty(binding.blendshapeName))
                    continue;
                var mesh = binding.renderer.sharedMesh;
                // The blend-shape index is validated here, so the lookup later in this method
                // always returns a valid index.
                if (mesh == null || mesh.GetBlendShapeIndex(binding.blendshapeName) < 0)
                {
                    Debug.LogWarning(
                        $"[{nameof(SalsaLipSyncBinder)}] Viseme '{binding.shape}' references blend-shape " +
                        $"'{binding.blendshapeName}' on '{(binding.renderer != null ? binding.renderer.name : "null")}', " +
                        "which does not exist. Skipping.",
                        this);
                    continue;
                }
                if (!meshVisemeGroups.TryGetValue(binding.shape, out var list))
                    meshVisemeGroups[binding.shape] = list = new List<VisemeBinding>();
                list.Add(binding);
            }

            var boneVisemeGroups = new Dictionary<VisemeShape, List<VisemeBoneBinding>>();
            foreach (var binding in config.BoneVisemes)
            {
                if (binding.bone == null)
                {
                    continue;
                }
                // A bone binding that drives none of position, rotation or scale would do nothing,
                // so it is not turned into a controller.
                if (!binding.drivePosition && !binding.driveRotation && !binding.driveScale)
                {
                    continue;
                }
                if (!boneVisemeGroups.TryGetValue(binding.shape, out var list))
                    boneVisemeGroups[binding.shape] = list = new List<VisemeBoneBinding>();
                list.Add(binding);
            }

            var handledShapes = new List<VisemeShape>();
            foreach (var vs in AmplitudeOrder)
            {
                if (meshVisemeGroups.ContainsKey(vs) || boneVisemeGroups.ContainsKey(vs))
                {
                    handledShapes.Add(vs);
                }
            }

            // Clearing first keeps a reused Salsa component from ending up with duplicate visemes.
            salsa.visemes.Clear();
            foreach (var vs in handledShapes)
            {
                var salsaName = vs.ToString();

                meshVisemeGroups.TryGetValue(vs, out var meshList);
                boneVisemeGroups.TryGetValue(vs, out var boneList);
                int meshCount = meshList?.Count ?? 0;
                int boneCount = boneList?.Count ?? 0;
                int totalControllers = meshCount + boneCount;
                if (totalControllers < 1)
                    continue;

                salsa.visemes.Add(new LipsyncExpression(salsaName, new InspectorControllerHelperData(), 0f, true));
                var expData = salsa.visemes[salsa.visemes.Count - 1].expData;
                expData.inspFoldout = false;

                // Pad controllers and components up to totalControllers.
                while (expData.controllerVars.Count < totalControllers)
                    expData.controllerVars.Add(new InspectorControllerHelperData());
                while (expData.components.Count < totalControllers)
                    expData.components.Add(new ExpressionComponent());

                int j = 0;

                // Mesh-driven controllers
                if (meshList != null)
                {
                    for (int i = 0; i < meshList.Count; i++, j++)
                    {
                        var binding = meshList[i];
                        int blendIdx = binding.renderer.sharedMesh.GetBlendShapeIndex(binding.blendshapeName);

                        var helper = expData.controllerVars[j];
                        helper.smr = binding.renderer;
                        helper.blendIndex = blendIdx;
                        // Min and max are clamped to 0..1, so authored values outside that range
                        // are cut off rather than rejected.
                        helper.minShape = Mathf.Clamp01(binding.minShape);
                        helper.maxShape = Mathf.Clamp01(binding.maxShape);

                        var comp = expData.components[j];
                        comp.controlType = ExpressionComponent.ControlType.Shape;
                        comp.durationOn = settings.visemeDurationOn;
                        comp.durationHold = settings.visemeDurationHold;
                        comp.durationOff = settings.visemeDurationOff;
                        comp.easing = settings.easing;
                        comp.inspFoldout = false;
                        comp.name = $"{salsaName}_{binding.blendshapeName}";
                    }
                }

                // Bone-driven controllers: lerp from the bone's current local pose to the
                // authored end pose.
                if (boneList != null)
                {
                    for (int i = 0; i < boneList.Count; i++, j++)
                    {
                        var binding = boneList[i];
                        var helper = expData.controllerVars[j];
                        helper.bone = binding.bone;
                        // The start pose is the bone's local pose at this moment, which is the Rest
                        // rest pose applied in Start for bones that have one.
                        helper.startTform = new TformBase(
                            binding.bone.localPosition,
                            binding.bone.localRotation,
                            binding.bone.localScale);
                        helper.endTform = new TformBase(
                            binding.endPosition,
                            Quaternion.Euler(binding.endEulerAngles),
                            binding.endScale);
                        helper.fracPos = binding.drivePosition;
                        helper.fracRot = binding.driveRotation;
                        helper.fracScl = binding.driveScale;
                        helper.inspIsSetStart = true;
                        helper.inspIsSetEnd = true;
                        // The base and start are stored after the start and end poses are set, so
                        // SALSA keeps the pose captured above.
                        helper.StoreBoneBase();
                        helper.StoreStartTform();

                        var comp = expData.components[j];
                        comp.controlType = ExpressionComponent.ControlType.Bone;
                        comp.durationOn = settings.visemeDurationOn;
                        comp.durationHold = settings.visemeDurationHold;
                        comp.durationOff = settings.visemeDurationOff;
                        comp.easing = settings.easing;
                        comp.inspFoldout = false;
                        comp.name = $"{salsaName}_{binding.bone.name}";
                    }
                }

                // This runs inside the loop, so triggers are spread across every viseme added so
                // far; the last pass covers them all.
                salsa.DistributeTriggers(settings.easing);
            }

            // Controllers are rebuilt once at the end, after every expression has its final
            // bindings.
            salsa.UpdateExpressionControllers();
        }
    }
}
