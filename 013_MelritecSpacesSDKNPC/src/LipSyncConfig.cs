using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Logical viseme classes driven by the audio-to-viseme detector.
    /// </summary>
    public enum VisemeShape
    {
        /// <summary>
        /// Unity serializes enum fields as their integer values. Renumbering any member would
        /// therefore remap bindings already saved in prefabs.
        /// </summary>
        Small = 0,
        Medium = 1,
        Large = 2,
        /// <summary>
        /// The phoneme-style shapes start at 10, which keeps them apart from the amplitude classes
        /// 0–2.
        /// </summary>
        MBP = 10,
        FV = 11,
        L = 12,
        EE = 13,
        IH = 14,
        UU = 15,
        OH = 16,
        AA = 17,
        Rest = 18,
    }

    /// <summary>
    /// One viseme → one blendshape on one renderer. A single VisemeShape (e.g. OH) may have many VisemeBindings if the rig splits it across multiple renderers
    /// (e.g. one mouth shape + one tongue shape) — they combine into a single viseme.
    /// </summary>
    [System.Serializable]
    public struct VisemeBinding
    {
        /// <summary>
        /// Bindings are grouped by this shape. Every binding with the same shape is driven together
        /// as one viseme.
        /// </summary>
        [Tooltip("Logical viseme this binding represents. Multiple bindings may share the same shape — they combine into one multi-blendshape viseme.")]
        public VisemeShape shape;
        [Tooltip("SkinnedMeshRenderer carrying the blendshape. Must live inside this prefab. Different bindings of the same viseme may target different renderers.")]
        public SkinnedMeshRenderer renderer;
        [Tooltip("Exact blendshape name on the renderer. Case-sensitive.")]
        public string blendshapeName;
        /// <summary>
        /// minShape and maxShape are the weights for fully OFF and fully ON. Nothing prevents
        /// minShape from exceeding maxShape.
        /// </summary>
        [Tooltip("Blendshape weight applied when this viseme is fully OFF. Almost always 0.")]
        [Range(0f, 1f)] public float minShape;
        [Tooltip("Blendshape weight applied when this viseme is fully ON. Usually 1; lower if the shape over-shoots at full weight.")]
        [Range(0f, 1f)] public float maxShape;
    }

    /// <summary>
    /// One viseme → one bone pose. Drives an arbitrary transform's local position / rotation / scale.
    /// Used for tongues, jaws, or any rig that's better driven by bones than blendshapes.
    /// </summary>
    [System.Serializable]
    public struct VisemeBoneBinding
    {
        [Tooltip("Logical viseme this bone pose represents.")]
        public VisemeShape shape;
        [Tooltip("Target bone. Must live inside this prefab.")]
        public Transform bone;
        [Tooltip("Drive the bone's local position when the viseme is active.")]
        public bool drivePosition;
        [Tooltip("Drive the bone's local rotation when the viseme is active. Most common for jaw / tongue.")]
        public bool driveRotation;
        [Tooltip("Drive the bone's local scale when the viseme is active.")]
        public bool driveScale;
        /// <summary>
        /// The end pose values only matter for the channels whose drive flag is set.
        /// </summary>
        [Tooltip("Local position the bone takes when this viseme is fully ON.")]
        public Vector3 endPosition;
        [Tooltip("Local rotation (Euler angles, degrees) the bone takes when this viseme is fully ON.")]
        public Vector3 endEulerAngles;
        [Tooltip("Local scale the bone takes when this viseme is fully ON.")]
        public Vector3 endScale;
    }

    /// <summary>
    /// Per-rig lip-sync mapping. Blendshape and bone bindings that share a VisemeShape combine into
    /// a single viseme.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Clara/Spaces NPC Lip Sync Config")]
    public class LipSyncConfig : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Mapping from logical visemes to blendshapes. Multiple entries may share the same VisemeShape — they combine into a single viseme that may span multiple SkinnedMeshRenderers.")]
        private List<VisemeBinding> visemes = new List<VisemeBinding>();

        [Tooltip("Mapping from logical visemes to bone poses (jaw, tongue, etc). Multiple entries may share the same VisemeShape — they combine with the blendshape bindings into one viseme.")]
        [SerializeField]
        private List<VisemeBoneBinding> boneVisemes = new List<VisemeBoneBinding>();

        /// <summary>
        /// These return the backing lists themselves rather than copies, so later changes to the
        /// lists show through.
        /// </summary>
        public IReadOnlyList<VisemeBinding> Visemes => visemes;
        public IReadOnlyList<VisemeBoneBinding> BoneVisemes => boneVisemes;
    }
}
