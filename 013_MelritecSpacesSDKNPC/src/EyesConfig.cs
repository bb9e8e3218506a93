/*
 * Holds the inspector-authored settings an NPC rig needs for gaze and blinking: IK weights,
 * per-axis degree limits for head and eyes, a set of optional skinned mesh renderers, and
 * blendshape names for eye directions and eyelids. Nearly every value is exposed through a
 * getter-only property. LookTarget is the one property with a setter, so other code can retarget
 * the gaze at runtime while everything else stays as authored on the prefab. AxisRange packs one
 * axis's limits, and EyeBlendNames groups one eye's four direction names, built fresh from the
 * private strings on each read. Nothing here validates the values.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>Min/max pair, in degrees, for a single axis clamp.</summary>
    [Serializable]
    public struct AxisRange
    {
        /// <summary>
        /// Nothing checks that min is at most max, so a reversed pair is stored exactly as given.
        /// </summary>
        public float min;
        public float max;

        /// <summary>
        /// The field initializers below use this constructor to set their default clamps. Example:
        /// new AxisRange(-40f, 25f).SymmetricMax is Max(40, 25) = 40.
        /// </summary>
        public AxisRange(float min, float max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>Largest absolute magnitude across the two end-stops.</summary>
        public float SymmetricMax => Mathf.Max(Mathf.Abs(min), Mathf.Abs(max));
    }

    /// <summary>Blendshape names for the four look directions of one eye.</summary>
    public struct EyeBlendNames
    {
        /// <summary>
        /// The struct has no Serializable attribute, so it is only assembled in code from the
        /// private string fields further down. Any member may be null or empty if its inspector
        /// field was left blank.
        /// </summary>
        public string Up;
        public string Down;
        public string Left;
        public string Right;
    }

    /// <summary>
    /// Component attached to the NPC root that tells the runtime how to make the NPC eyes / head / body track a look target,
    /// and which blendshapes drive each eye direction. Configure per-NPC in the prefab; the runtime
    /// reads this component and builds the IK itself.
    ///
    /// Design split: this component holds parameters that depend on the *rig* (which bones are eyes, what the clamps are,
    /// which blendshape is on which renderer). Parameters that depend on the *scene* (which look target this NPC is currently
    /// watching) are filled in by the runtime. That keeps the component reusable across different look-target setups.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Clara/Spaces NPC Eyes Config")]
    public class EyesConfig : MonoBehaviour
    {
        /// <summary>
        /// The only setting with a public setter, so runtime code can swap the gaze target without
        /// touching the rest of the rig configuration.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional default look-at target. The runtime may override this dynamically (e.g. nearest speaker).")]
        private Transform lookTarget;

        /// <summary>
        /// The setter writes straight to the serialized field, so an assignment replaces the
        /// inspector value on this instance.
        /// </summary>
        public Transform LookTarget { get => lookTarget; set => lookTarget = value; }

        /// <summary>
        /// The default raises the aim point by 0.05 units on Y. Because the property is
        /// getter-only, the offset is fixed once authored.
        /// </summary>
        [Header("Look target")]
        [SerializeField]
        [Tooltip("Offset (in head-local space) added to the look target so the head/eyes aim at the player's face rather than the head bone position.")]
        private Vector3 lookTargetOffset = new Vector3(0, 0.05f, 0);

        public Vector3 LookTargetOffset => lookTargetOffset;

        /// <summary>
        /// Range limits only the inspector slider to 0–1; values arriving by other routes are not
        /// clamped here.
        /// </summary>
        [Header("IK weights")]
        [Range(0, 1)]
        [SerializeField]
        [Tooltip("How strongly the eyes track the look target. 0 = eyes don't move.")]
        private float eyesFactor = 1;
        [Range(0, 1)]
        [SerializeField]
        [Tooltip("How strongly the head rotates toward the look target.")]
        private float headFactor = 0.65f;
        [Range(0, 1)]
        [SerializeField]
        [Tooltip("How strongly the spine / body rotates toward the look target.")]
        private float bodyFactor = 0.15f;

        /// <summary>
        /// The three weights are exposed read-only and are independent of each other; nothing
        /// requires them to sum to 1.
        /// </summary>
        public float EyesFactor => eyesFactor;
        public float HeadFactor => headFactor;
        public float BodyFactor => bodyFactor;

        /// <summary>
        /// The default of 0 leaves root yaw turned off unless a prefab raises it.
        /// </summary>
        [SerializeField]
        [Tooltip("How strongly the NPC's root transform yaws to face the look target once the target is past the head-engagement range. 0 = disabled. Useful when the target is far behind the NPC and the upper-body IK alone can't reach.")]
        [Range(0, 1)]
        private float rootRotationFactor = 0;

        public float RootRotationFactor => rootRotationFactor;

        /// <summary>
        /// Defaults allow ±40° on X and ±60° on Y. The Z pair is pinned at (0, 0), so its
        /// SymmetricMax is 0 and no roll is permitted.
        /// </summary>
        [Header("Head clamp (degrees, head-local axes)")]
        [SerializeField]
        [Tooltip("Head rotation clamp on the head bone's local X axis (degrees). Asymmetric — can look up further than down.")]
        private AxisRange headClampX = new AxisRange(-40f, 40f);
        [SerializeField]
        [Tooltip("Head rotation clamp on the head bone's local Y axis (degrees).")]
        private AxisRange headClampY = new AxisRange(-60f, 60f);
        [SerializeField]
        [Tooltip("Head rotation clamp on the head bone's local Z axis (degrees).")]
        private AxisRange headClampZ = new AxisRange(0, 0);

        public AxisRange HeadClampX => headClampX;
        public AxisRange HeadClampY => headClampY;
        public AxisRange HeadClampZ => headClampZ;

        /// <summary>
        /// Eye defaults are narrower than the head's: ±25° pitch, ±45° yaw, and zero roll.
        /// </summary>
        [Header("Eye clamp (degrees, eye-bone-local axes)")]
        [SerializeField]
        [Tooltip("Eye rotation clamp on the eye bone's local X axis (degrees, pitch — down/up).")]
        private AxisRange eyeClampX = new AxisRange(-25f, 25f);
        [SerializeField]
        [Tooltip("Eye rotation clamp on the eye bone's local Y axis (degrees, yaw — in/out).")]
        private AxisRange eyeClampY = new AxisRange(-45f, 45f);
        [SerializeField]
        [Tooltip("Eye rotation clamp on the eye bone's local Z axis (degrees, roll).")]
        private AxisRange eyeClampZ = new AxisRange(0, 0);

        public AxisRange EyeClampX => eyeClampX;
        public AxisRange EyeClampY => eyeClampY;
        public AxisRange EyeClampZ => eyeClampZ;

        /// <summary>
        /// Every renderer field may stay unassigned. The getters below return null in that case,
        /// and callers must handle it.
        /// </summary>
        [Header("Eye-driven renderers (optional — used for both eye-look and blink)")]
        [SerializeField]
        [Tooltip("Primary renderer carrying the eye-direction AND blink blendshapes. Drives skin-around-eyes deformation from the eye rotation and is also where SALSA writes the blink weights. Leave empty to skip both eye-look blendshape coupling and blink.")]
        private SkinnedMeshRenderer eyesRenderer;
        [SerializeField]
        [Tooltip("Optional additional renderer for eye-occlusion shadow/AO blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look (Up/Down/Left/Right) and blink (upper/lower lid). Missing shapes are skipped per-renderer.")]
        private SkinnedMeshRenderer eyeOcclusionRenderer;
        [SerializeField]
        [Tooltip("Optional additional renderer for tear-line blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        private SkinnedMeshRenderer tearLineRenderer;
        [SerializeField]
        [Tooltip("Optional additional renderer for upper-eyelash blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        private SkinnedMeshRenderer eyelashUpperRenderer;
        [SerializeField]
        [Tooltip("Optional additional renderer for lower-eyelash blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        private SkinnedMeshRenderer eyelashLowerRenderer;
        [SerializeField]
        [Tooltip("Optional additional renderer for eyebrow blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        private SkinnedMeshRenderer browsRenderer;

        /// <summary>
        /// Plain pass-through getters; nothing here checks that the renderers actually contain the
        /// named blendshapes.
        /// </summary>
        public SkinnedMeshRenderer EyesRenderer => eyesRenderer;
        public SkinnedMeshRenderer EyeOcclusionRenderer => eyeOcclusionRenderer;
        public SkinnedMeshRenderer TearLineRenderer => tearLineRenderer;
        public SkinnedMeshRenderer EyelashUpperRenderer => eyelashUpperRenderer;
        public SkinnedMeshRenderer EyelashLowerRenderer => eyelashLowerRenderer;
        public SkinnedMeshRenderer BrowsRenderer => browsRenderer;

        /// <summary>
        /// These eight name fields have no initializer and feed only the two EyeBlendNames
        /// properties below.
        /// </summary>
        [SerializeField] [Tooltip("LEFT eye 'look up' blendshape name on the Eyes Renderer.")]
        private string leftBlendUp;
        [SerializeField] [Tooltip("LEFT eye 'look down' blendshape name.")]
        private string leftBlendDown;
        [SerializeField] [Tooltip("LEFT eye 'look left' blendshape name.")]
        private string leftBlendLeft;
        [SerializeField] [Tooltip("LEFT eye 'look right' blendshape name.")]
        private string leftBlendRight;
        [SerializeField] [Tooltip("RIGHT eye 'look up' blendshape name.")]
        private string rightBlendUp;
        [SerializeField] [Tooltip("RIGHT eye 'look down' blendshape name.")]
        private string rightBlendDown;
        [SerializeField] [Tooltip("RIGHT eye 'look left' blendshape name.")]
        private string rightBlendLeft;
        [SerializeField] [Tooltip("RIGHT eye 'look right' blendshape name.")]
        private string rightBlendRight;

        /// <summary>
        /// Each read builds a new struct. Because EyeBlendNames is a value type, changing the
        /// returned copy never alters the stored names.
        /// </summary>
        public EyeBlendNames LeftEyeBlendNames => new EyeBlendNames
        {
            Up = leftBlendUp,
            Down = leftBlendDown,
            Left = leftBlendLeft,
            Right = leftBlendRight
        };

        /// <summary>
        /// Same construction as the left eye, but read from the right-eye fields; the two sets are
        /// independent and may hold identical names.
        /// </summary>
        public EyeBlendNames RightEyeBlendNames => new EyeBlendNames
        {
            Up = rightBlendUp,
            Down = rightBlendDown,
            Left = rightBlendLeft,
            Right = rightBlendRight
        };

        /// <summary>
        /// Upper-lid names are expected for blinking. The lower-lid names may stay empty, per their
        /// tooltips.
        /// </summary>
        [Header("Blink")]
        [SerializeField]
        [Tooltip("Blendshape name for the closed LEFT upper eyelid.")]
        private string leftUpperBlinkBlendName;
        [SerializeField]
        [Tooltip("Blendshape name for the closed RIGHT upper eyelid.")]
        private string rightUpperBlinkBlendName;
        [SerializeField]
        [Tooltip("Optional blendshape name for the closed LEFT lower eyelid. Leave empty if the rig has no lower-lid shape.")]
        private string leftLowerBlinkBlendName;
        [SerializeField]
        [Tooltip("Optional blendshape name for the closed RIGHT lower eyelid. Leave empty if the rig has no lower-lid shape.")]
        private string rightLowerBlinkBlendName;

        public string LeftUpperBlinkBlendName => leftUpperBlinkBlendName;
        public string RightUpperBlinkBlendName => rightUpperBlinkBlendName;
        public string LeftLowerBlinkBlendName => leftLowerBlinkBlendName;
        public string RightLowerBlinkBlendName => rightLowerBlinkBlendName;

        /// <summary>
        /// Defaults to true, so random blinking is on unless it is unchecked.
        /// </summary>
        [SerializeField]
        [Tooltip("If true, blinks fire on a randomized cadence using the timer range below.")]
        private bool blinkRandom = true;
        /// <summary>
        /// x is the minimum and y the maximum gap in seconds; the default gives 2 to 5 s. Nothing
        /// enforces x ≤ y or non-negative values.
        /// </summary>
        [SerializeField]
        [Tooltip("Min/max seconds between random blinks.")]
        private Vector2 blinkRandTimerRange = new Vector2(2f, 5f);

        public bool BlinkRandom => blinkRandom;
        public Vector2 BlinkRandTimerRange => blinkRandTimerRange;
    }
}
