using UnityEngine;

namespace Melritec.Spaces.SDK.NPC.Runtime
{
    /// <summary>
    /// Drives head, body, and eye look-at for a humanoid avatar so it attends to the LookTarget
    /// Transform on EyesConfig. Direction-based: the eyes and head face the target's CURRENT
    /// position every frame. Drop on the avatar root alongside an Animator + EyesConfig.
    ///
    /// <list type="bullet">
    /// <item>With 'IK Pass = true' on the Animator Controller layer, head/body go through OnAnimatorIK (native LookAt).</item>
    /// <item>Without it, head/body are rotated manually in LateUpdate.</item>
    /// <item>Eye bones are rotated directly; eye direction blendshapes are then written from the eye muscles.</item>
    /// </list>
    ///
    /// Muscles used: 'Left/Right Eye Down-Up' and 'Left/Right Eye In-Out'.
    /// </summary>
    [RequireComponent(typeof(EyesConfig))]
    [DefaultExecutionOrder(1000)]
    [DisallowMultipleComponent]
    public class HumanoidLookAtIK : MonoBehaviour
    {
        [Header("Eye look-at")]
        [Tooltip("Flip the horizontal eye direction. Enable if eyes look RIGHT when target is on the LEFT.")]
        [SerializeField] private bool invertEyeHorizontal = false;
        [Tooltip("Flip the vertical eye direction. Enable if eyes look DOWN when target is ABOVE.")]
        [SerializeField] private bool invertEyeVertical = false;

        [Header("IK weights (requires 'IK Pass' on the Animator Controller layer)")]
        [Tooltip("Overall weight of the look-at IK (0 = off, 1 = full). Per-NPC head/body/eye factors live on EyesConfig; this is the master multiplier on top of them.")]
        [SerializeField, Range(0f, 1f)] private float overallWeight = 1f;
        [Tooltip("Soft-clamp on look-at angle (Unity's clampWeight). 0 = no clamp (free motion within muscle ranges), 1 = aggressive clamp. A small clamp keeps head/body from over-rotating on off-axis targets.")]
        [SerializeField, Range(0f, 1f)] private float clampWeight = 0.15f; // VERY low - almost fully free rotation

        [Tooltip("Outer portion of the per-axis HeadClamp range that's a soft (asymptotic) approach instead of a hard clip. 0 = hard clamp (snaps at the boundary). 0.3 = outer 30% of the range smoothly decelerates toward the limit, so the head moves less the closer it gets to its clamps. 1 = the entire range is soft.")]
        [SerializeField, Range(0f, 1f)] private float headClampSoftZone = 0.3f;

        [Header("Eye-led head tracking")]
        [Tooltip("Off-axis angle (degrees) BELOW which the head doesn't engage — only the eyes track. Lets the NPC look at things with her eyes more than with her head.")]
        [SerializeField] private float headEngagementThresholdDegrees = 15f;
        [Tooltip("Angle range (degrees) over which the head ramps from 0 to full HeadFactor, starting at the engagement threshold.")]
        [SerializeField] private float headEngagementRangeDegrees = 25f;

        [Header("Eye bone axis mapping")]
        [Tooltip("Bone-local axis around which Down-Up (pitch / vertical) eye rotation happens. Default (0,0,1). If vertical target movement makes eyes go horizontally, swap with eyeYawAxis.")]
        [SerializeField] private Vector3 eyePitchAxis = new Vector3(0f, 0f, 1f);
        [Tooltip("Bone-local axis around which In-Out (yaw / horizontal) eye rotation happens. Default (1,0,0).")]
        [SerializeField] private Vector3 eyeYawAxis = new Vector3(1f, 0f, 0f);
        [SerializeField]
        [Tooltip("Base rotation (Euler, degrees) applied to the eye bone BEFORE pitch/yaw, to align the bone's rest orientation. Default (0,0,180). Try (0,180,0) if eyes face exactly backward.")]
        private Vector3 eyeBaseRotationEuler = new Vector3(0f, 0f, 180f);

        [Header("Eye micro-saccade (subtle natural jitter on the look angle)")]
        [Tooltip("Maximum horizontal angle (degrees) of the random saccade offset added to eye direction.")]
        [SerializeField] private float saccadeMaxHorizontalDeg = 3.5f;
        [Tooltip("Maximum vertical angle (degrees) of the random saccade offset. Kept smaller than horizontal because real eye saccades are mostly side-to-side.")]
        [SerializeField] private float saccadeMaxVerticalDeg = 1.5f;
        [Tooltip("Min/max seconds between picking a new saccade offset.")]
        [SerializeField] private Vector2 saccadeIntervalRange = new Vector2(0.3f, 0.9f);

        [Header("Head micro-saccade (subtle head movement, occasionally leads the eyes)")]
        [Tooltip("Maximum horizontal world-space offset (meters) added to the head IK target. Keep small (3-5cm); real heads move much less than eyes.")]
        [SerializeField] private float headSaccadeMaxHorizontalM = 0.04f;
        [Tooltip("Maximum vertical world-space offset (meters) for the head saccade.")]
        [SerializeField] private float headSaccadeMaxVerticalM = 0.02f;
        [Tooltip("Min/max seconds between head saccades. Slower than eye saccades — heads don't dart.")]
        [SerializeField] private Vector2 headSaccadeIntervalRange = new Vector2(1.5f, 4f);
        [Tooltip("Per-second smoothing rate for the head saccade offset easing toward its goal. Higher = sharper (can feel choppy). Lower = smoother.")]
        [SerializeField] private float headSaccadeSmoothingRate = 3.5f;
        [Tooltip("Chance per head saccade that an eye saccade is scheduled shortly after in the same direction. 0 = head and eyes independent; 1 = head always leads.")]
        [SerializeField, Range(0f, 1f)] private float headLeadsEyeChance = 0.35f;
        [Tooltip("Min/max seconds delay between the head saccade and the led eye saccade.")]
        [SerializeField] private Vector2 headLeadEyeDelayRange = new Vector2(0.12f, 0.28f);

        [Header("Root rotation")]
        [Tooltip("Off-axis angle (degrees, horizontal) above which the root yaw starts rotating toward the target (gated by EyesConfig.RootRotationFactor).")]
        [SerializeField] private float rootRotationThresholdDegrees = 60f;
        [Tooltip("Per-second slerp rate for the root yaw rotation. Higher = snappier. Final per-frame weight = rootRotationRate * RootRotationFactor * dt.")]
        [SerializeField] private float rootRotationRate = 2f;

        [Header("Smoothing")]
        [SerializeField, Tooltip("IK weight fade rate (per second). Higher = faster engage/disengage when LookTarget appears or disappears. 1.5 ≈ ~0.7s to fully fade in.")]
        private float weightFadeRate = 1.5f;
        [Tooltip("Head-IK target position smoothing rate (per second, exponential). Only affects the head IK target — eyes track the raw LookTarget without smoothing so they react instantly. Lower = slower / calmer head turns.")]
        [SerializeField] private float positionSmoothingRate = 4f;
        [Tooltip("Maximum speed (m/s) the smoothed head IK target is allowed to slew at. Caps the head turn rate when the LookTarget jumps to a far new position (e.g. a new speaker on the other side of the room) — without this, the exponential smoothing covers a fixed fraction of the remaining distance per frame, which whips the head for large jumps. Set higher to allow snappier reactions, lower for calmer behavior.")]
        [SerializeField] private float headTurnMaxSpeed = 2.5f;

        [Header("Debug")]
        [Tooltip("Print diagnostic logs every N frames (IK pass firing, muscle indices, target/weight state).")]
        [SerializeField] private bool debugLog = false;
        [SerializeField, Min(1), Tooltip("Log interval when debugLog is on. 30 ≈ twice per second at 60fps.")]
        private int debugLogIntervalFrames = 30;

        public bool DebugLog { get => debugLog; set => debugLog = value; }

        private Animator animator;
        private EyesConfig config;
        private bool driveBlendShapes;

        private HumanPoseHandler poseHandler;
        private HumanPose pose;

        private int leftEyeDownUpMuscle = -1;
        private int leftEyeInOutMuscle = -1;
        private int rightEyeDownUpMuscle = -1;
        private int rightEyeInOutMuscle = -1;

        private EyeBlendBinding[] blendBindings = System.Array.Empty<EyeBlendBinding>();

        private float currentWeight;
        private Vector3 smoothedTargetPos;
        private bool hasSmoothedTarget;

        // Saccade state — added to all rotation calcs
        private float saccadeHorizontalDeg;
        private float saccadeVerticalDeg;
        private float nextSaccadeTime;

        // Head off-axis angle captured during the head look-at computation (read by root rotation and the debug log).
        private float lastOffAxisAngleDeg;

        // Head micro-saccade — small head-only offset on top of the raw target.
        private Vector3 headSaccadeOffset;
        private Vector3 headSaccadeGoal;
        private float nextHeadSaccadeTime;
        private bool pendingLedEyeSaccade;
        private float ledEyeSaccadeTime;
        private float ledEyeHorizontalDeg;
        private float ledEyeVerticalDeg;

        // IK pass detection and logging state.
        private bool ikPassFiredOnce;
        private bool ikFiredThisFrame;
        private bool ikPassMissingHintLogged;
        private int logCounter;

        /// <summary>
        /// Each index is a blendshape slot on the renderer, or -1 when the mesh has no shape with
        /// the configured name.
        /// </summary>
        private struct EyeBlendBinding
        {
            public SkinnedMeshRenderer renderer;
            public int leftUp;
            public int leftDown;
            public int leftLeft;
            public int leftRight;
            public int rightUp;
            public int rightDown;
            public int rightLeft;
            public int rightRight;

            /// <summary>
            /// A renderer with at least one matching shape is worth driving. Ones with none are
            /// dropped during caching.
            /// </summary>
            public bool HasAny =>
                leftUp >= 0 || leftDown >= 0 || leftLeft >= 0 || leftRight >= 0 ||
                rightUp >= 0 || rightDown >= 0 || rightLeft >= 0 || rightRight >= 0;
        }

        private void Awake()
        {
            config = GetComponent<EyesConfig>();
            animator = GetComponent<Animator>();
            if (animator == null)
            {
                animator = GetComponentInParent<Animator>();
            }

            if (animator == null)
            {
                Debug.LogWarning($"[HumanoidLookAtIK] '{name}' found no Animator. Disabling.", this);
                enabled = false;
                return;
            }
            if (!animator.isHuman || animator.avatar == null)
            {
                Debug.LogWarning($"[HumanoidLookAtIK] '{name}': Animator avatar is not Humanoid. Disabling.", this);
                enabled = false;
                return;
            }

            // The handler is built against the animator's own transform so muscle readback matches
            // the bones this component rotates. It must be disposed in OnDestroy.
            poseHandler = new HumanPoseHandler(animator.avatar, animator.transform);

            leftEyeDownUpMuscle = FindMuscleByName("Left Eye Down-Up");
            leftEyeInOutMuscle = FindMuscleByName("Left Eye In-Out");
            rightEyeDownUpMuscle = FindMuscleByName("Right Eye Down-Up");
            rightEyeInOutMuscle = FindMuscleByName("Right Eye In-Out");
            CacheBlendShapeIndices();
        }

        private void OnDestroy()
        {
            // The null-conditional call covers the case where Awake disabled the component before
            // creating the handler.
            poseHandler?.Dispose();
            poseHandler = null;
        }

        // ---------- Setup ----------

        /// <summary>
        /// Looks up the left/right eye direction blendshapes (names from EyesConfig) on every eye-region
        /// renderer and keeps a binding for each renderer that has at least one of them. Blendshape
        /// driving is only enabled when some binding was found.
        /// </summary>
        private void CacheBlendShapeIndices()
        {
            EyeBlendNames leftNames = config.LeftEyeBlendNames;
            EyeBlendNames rightNames = config.RightEyeBlendNames;
            // Null renderers are allowed in this list and are skipped in the loop.
            SkinnedMeshRenderer[] rendererArray = {
                config.EyesRenderer, config.EyeOcclusionRenderer, config.TearLineRenderer,
                config.EyelashUpperRenderer, config.EyelashLowerRenderer, config.BrowsRenderer,
            };
            EyeBlendBinding[] bindings = new EyeBlendBinding[rendererArray.Length];
            int count = 0;
            driveBlendShapes = false;
            for (int i = 0; i < rendererArray.Length; i++)
            {
                SkinnedMeshRenderer smr = rendererArray[i];
                if (smr == null || smr.sharedMesh == null) { continue; }
                Mesh m = smr.sharedMesh;
                // Find what indices WE want
                EyeBlendBinding binding = new EyeBlendBinding
                {
                    renderer = smr,
                    leftUp    = SafeBlendIndex(m, leftNames.Up),
                    leftDown  = SafeBlendIndex(m, leftNames.Down),
                    leftLeft  = SafeBlendIndex(m, leftNames.Left),
                    leftRight = SafeBlendIndex(m, leftNames.Right),
                    rightUp    = SafeBlendIndex(m, rightNames.Up),
                    rightDown  = SafeBlendIndex(m, rightNames.Down),
                    rightLeft  = SafeBlendIndex(m, rightNames.Left),
                    rightRight = SafeBlendIndex(m, rightNames.Right),
                };
                if (binding.HasAny)
                {
                    bindings[count++] = binding;
                    driveBlendShapes = true;
                }
            }
            // When every renderer matched, the array is used as-is. Otherwise it is trimmed so
            // ApplyBlendShapesFromMuscles loops only over real bindings.
            if (count == bindings.Length)
            {
                blendBindings = bindings;
            }
            else
            {
                blendBindings = new EyeBlendBinding[count];
                System.Array.Copy(bindings, blendBindings, count);
            }
        }

        private static int SafeBlendIndex(Mesh mesh, string name)
        {
            // An empty or missing name is treated as "no shape" without querying the mesh.
            if (string.IsNullOrEmpty(name)) return -1;
            return mesh.GetBlendShapeIndex(name);
        }

        // ---------- Per-frame ----------

        private void Update()
        {
            Transform lookTarget = config != null ? config.LookTarget : null;

            // Smooth position target toward LookTarget. The rate is already
            // frame-rate-independent (exponential toward goal) but a target jump can be many
            // meters; cap the per-frame slew to headTurnMaxSpeed so big relocations read as a smooth
            // head turn instead of a snap. The cap only binds on large displacement — small, slow
            // target motion is untouched.
            // Eyes read config.LookTarget directly in LateUpdate (no smoothing).
            if (lookTarget != null)
            {
                Vector3 goal = lookTarget.position;
                if (!hasSmoothedTarget)
                {
                    smoothedTargetPos = goal;
                    hasSmoothedTarget = true;
                }
                else
                {
                    // Exponential smoothing: each frame covers 1 - e^(-rate·dt) of the remaining
                    // distance, whatever the frame rate. With rate 4 at 60 fps that is about 0.064
                    // of the gap.
                    float frac = 1f - Mathf.Exp(-positionSmoothingRate * Time.deltaTime);
                    Vector3 step = (goal - smoothedTargetPos) * frac;
                    // The cap only binds on large jumps. A 10 m relocation would give a 0.64 m
                    // step at 60 fps, but 2.5 m/s allows about 0.042 m, so the head target slews
                    // at a steady speed instead.
                    float maxStep = headTurnMaxSpeed * Time.deltaTime;
                    if (step.sqrMagnitude > maxStep * maxStep)
                    {
                        // Keeps the direction of the exponential step and only shortens its length
                        // to maxStep.
                        step = step.normalized * maxStep;
                    }
                    smoothedTargetPos += step;
                }
            }

            // Fade current weight toward target weight.
            float targetWeight = lookTarget != null ? overallWeight : 0f;
            // Linear fade, so a full 0→1 change at 1.5/s takes about 0.67 s. Because targetWeight
            // is overallWeight, the fade also follows changes to that slider while a target is
            // present.
            currentWeight = Mathf.MoveTowards(currentWeight, targetWeight, weightFadeRate * Time.deltaTime);

            // Once fully faded out with no target, forget the smoothed position so the next
            // target starts fresh instead of sliding from the old one.
            if (currentWeight <= 0.0001f && lookTarget == null)
            {
                // Only reset after the weight has fully faded. Clearing it earlier would stop both
                // OnAnimatorIK and the LateUpdate fallback mid-fade, since both require
                // hasSmoothedTarget.
                hasSmoothedTarget = false;
            }
        }

        // Drive head/body via native LookAt with a soft clamp (Unity blends the weight down
        // as the target approaches the clamp boundary). The head factor is multiplied by an
        // engagement curve that ramps from 0 (eyes-only look-at when the target is near the
        // head's forward) up to full HeadFactor as the off-axis angle grows. Eyes follow the
        // raw LookTarget directly with a micro-saccade overlay in LateUpdate.
        private void OnAnimatorIK(int layerIndex)
        {
            ikFiredThisFrame = true;
            if (!ikPassFiredOnce)
            {
                ikPassFiredOnce = true;
                if (debugLog)
                {
                    Debug.Log($"[HumanoidLookAtIK] '{name}': OnAnimatorIK fired (layer={layerIndex}) — IK Pass is enabled on the controller ✓", this);
                }
            }

            // Both a missing target and a zero weight clear the look-at weight. Without this, a
            // look-at set on an earlier frame could keep pulling the head.
            if (animator == null || currentWeight <= 0f || !hasSmoothedTarget)
            {
                if (animator != null)
                {
                    animator.SetLookAtWeight(0f);
                }
                return;
            }

            Transform headBone = animator.GetBoneTransform(HumanBodyBones.Head);
            // This shares the engagement, clamp and saccade computation with the LateUpdate
            // fallback, so both paths produce the same head target.
            ComputeLookAtTargetAndWeights(headBone, out Vector3 headTargetWorld, out float effectiveHeadWeight, out float effectiveBodyWeight);
            animator.SetLookAtPosition(headTargetWorld);
            // Eye weight is passed as 0 because eyes are rotated directly in LateUpdate. Passing a
            // value here would make the IK and the manual eye rotation fight over the eye bones.
            animator.SetLookAtWeight(currentWeight, effectiveBodyWeight, effectiveHeadWeight, 0f, clampWeight);
        }

        /// <summary>
        /// Compute the effective head-IK target + factors for the current frame. Used by both
        /// the native LookAt path (OnAnimatorIK) and the manual-rotation fallback (LateUpdate)
        /// so the soft clamp + engagement + saccade logic stays consistent.
        /// </summary>
        private void ComputeLookAtTargetAndWeights(Transform headBone, out Vector3 headTargetWorld, out float effectiveHeadWeight, out float effectiveBodyWeight)
        {
            effectiveHeadWeight = config.HeadFactor;
            effectiveBodyWeight = config.BodyFactor;

            // Off-axis-angle–based head engagement.
            // angle below engagementThreshold → head factor = 0 (eyes-only).
            // angle ≥ engagementThreshold + engagementRange → head factor = HeadFactor (full).
            if (headBone != null)
            {
                Vector3 toTarget = smoothedTargetPos - headBone.position;
                if (toTarget.sqrMagnitude > 1e-6f)
                {
                    Vector3 localDir = headBone.InverseTransformDirection(toTarget.normalized);
                    float angleDeg = Vector3.Angle(Vector3.forward, localDir);
                    // Only updated when a head bone exists and the target is not on top of it.
                    // Otherwise root rotation and the debug log read the last value computed.
                    lastOffAxisAngleDeg = angleDeg;

                    // Linear ramp from threshold to threshold + range. With 15° and 25°, a target
                    // 27.5° off axis gives t = 0.5 (half HeadFactor), and 40° or more gives full.
                    // Max(0.1) avoids dividing by zero when the range is set to 0.
                    float t = (angleDeg - headEngagementThresholdDegrees) / Mathf.Max(0.1f, headEngagementRangeDegrees);
                    effectiveHeadWeight = config.HeadFactor * Mathf.Clamp01(t);

                    // Behind-back suppression: when the target is past 90° off forward, fade
                    // head + body factors toward zero through the 90–150° range so the body
                    // doesn't twist over itself for targets behind the NPC.
                    if (angleDeg > 90f)
                    {
                        // Example: a target 120° off axis gives fade = 0.5, so head and body
                        // weights are halved. At 150° and beyond both are zero.
                        float fade = Mathf.Clamp01((150f - angleDeg) / 60f); // 1 at 90°, 0 at 150°
                        effectiveHeadWeight *= fade;
                        effectiveBodyWeight *= fade;
                    }
                }
            }

            // Eye saccades are applied per-eye in LateUpdate; they are not added to the head target here.

            // Head micro-saccade: small head-only offset that periodically eases to a new goal,
            // occasionally with the eyes following a fraction of a second later to mimic a real glance.
            UpdateHeadSaccade();

            // Target offset: LookTargetOffset is expressed in the head bone's frame (so the offset
            // stays relative to head orientation, not world space).
            // Only affects the head/body IK position — eyes track config.LookTarget directly.
            Vector3 finalTargetOffset = headBone != null
                ? headBone.rotation * config.LookTargetOffset
                : Vector3.zero;
            // The head saccade offset is in world space and is added after the head-frame offset,
            // so it does not turn with the head.
            Vector3 rawTargetHead = smoothedTargetPos + finalTargetOffset + headSaccadeOffset;

            headTargetWorld = rawTargetHead;
            if (headBone != null)
            {
                // The clamp runs last, so the offset and saccade can never push the head past its
                // limits.
                headTargetWorld = ApplyHeadClamp(headBone, headTargetWorld);
            }
        }

        /// <summary>
        /// Head + body look-at fallback. When the Animator Controller layer has 'IK Pass = true', Unity
        /// drives these through OnAnimatorIK above. When the layer's IK Pass is false, this rotates
        /// the chest (or spine) and head manually in LateUpdate.
        /// </summary>
        private void ApplyManualHeadBodyLookAt()
        {
            Transform headBone = animator.GetBoneTransform(HumanBodyBones.Head);
            if (headBone == null) return;

            ComputeLookAtTargetAndWeights(headBone, out Vector3 headTargetWorld, out float effectiveHeadWeight, out float effectiveBodyWeight);

            Vector3 toTargetWorld = headTargetWorld - headBone.position;
            if (toTargetWorld.sqrMagnitude < 1e-6f) return;
            toTargetWorld.Normalize();

            // Compute the rotation that takes the avatar's current forward to the target direction.
            Quaternion lookRotation = Quaternion.FromToRotation(
                animator.transform.forward, toTargetWorld);

            // Body weight goes to the chest (spine if there is no chest bone), head weight to the head.
            Transform chestBone = animator.GetBoneTransform(HumanBodyBones.Chest) ?? animator.GetBoneTransform(HumanBodyBones.Spine);
            Quaternion appliedBodyDelta = Quaternion.identity;
            // Weights at or below 0.01 skip the bone write entirely, leaving the animated pose
            // untouched.
            if (chestBone != null && effectiveBodyWeight > 0.01f)
            {
                float bodyWeight = Mathf.Clamp01(currentWeight * effectiveBodyWeight);
                // lookRotation * rotation applies that world delta on top of the animated pose.
                // The Slerp then scales how much of it is used, from 0 (pure animation) to 1 (full
                // delta).
                chestBone.rotation = Quaternion.Slerp(chestBone.rotation, lookRotation * chestBone.rotation, bodyWeight);
                appliedBodyDelta = Quaternion.Slerp(Quaternion.identity, lookRotation, bodyWeight);
            }
            if (effectiveHeadWeight > 0.01f)
            {
                float headWeight = Mathf.Clamp01(currentWeight * effectiveHeadWeight);
                // The head already inherits the chest turn, so only the remaining delta is applied.
                Quaternion headDelta = lookRotation * Quaternion.Inverse(appliedBodyDelta);
                headBone.rotation = Quaternion.Slerp(headBone.rotation, headDelta * headBone.rotation, headWeight);
            }

            // This hint is logged once per component instance, not every frame.
            if (!ikPassMissingHintLogged)
            {
                ikPassMissingHintLogged = true;
                Debug.Log($"[HumanoidLookAtIK] '{name}': using LateUpdate fallback for head/body look-at. For higher-quality IK (proper spine distribution + soft clamp), open the Animator Controller assigned to this character, select the base layer, and enable 'IK Pass' in the layer settings.", this);
            }
        }

        private Vector3 ApplyHeadClamp(Transform head, Vector3 targetWorldPos)
        {
            // The clamp is measured in the parent's frame. A head without a parent has no rest
            // frame, so the target passes through unchanged.
            if (head.parent == null)
            {
                return targetWorldPos;
            }

            Vector3 toTarget = targetWorldPos - head.position;
            float dist = toTarget.magnitude;
            if (dist < 0.0001f)
            {
                return targetWorldPos;
            }

            // Express target direction in head's PARENT frame so the clamp lives in head's rest space.
            // X = horizontal (+X = target on the right of head, from head outward-facing reference).
            // Y = vertical (+Y = target above head).
            Vector3 localDir = head.parent.InverseTransformDirection(toTarget / dist);
            // Pitch comes from the asin of the vertical component, and yaw from atan2 of the
            // horizontal plane. Together they are the elevation/azimuth of the direction in the
            // head's parent frame.
            float angleX = Mathf.Asin(Mathf.Clamp(localDir.y, -1f, 1f)) * Mathf.Rad2Deg;
            float angleY = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;

            float clampedAngleX = SoftClamp(angleX, config.HeadClampX.min, config.HeadClampX.max, headClampSoftZone);
            float clampedAngleY = SoftClamp(angleY, config.HeadClampY.min, config.HeadClampY.max, headClampSoftZone);

            // If neither angle changed, the original point is returned as-is. This avoids the
            // small rounding drift that rebuilding it from sines and cosines would add.
            if (clampedAngleX == angleX && clampedAngleY == angleY)
            {
                return targetWorldPos;
            }

            float cX = clampedAngleX * Mathf.Deg2Rad;
            float cY = clampedAngleY * Mathf.Deg2Rad;
            // This rebuilds a unit direction from the clamped elevation (cX) and azimuth (cY). It
            // is the inverse of the angle extraction above.
            Vector3 clampedLocalDir = new Vector3(
                Mathf.Sin(cY) * Mathf.Cos(cX),
                Mathf.Sin(cX),
                Mathf.Cos(cY) * Mathf.Cos(cX));

            Vector3 clampedWorldDir = head.parent.TransformDirection(clampedLocalDir);
            // Distance is preserved, so only the direction to the target is clamped, not how far
            // away it is.
            return head.position + clampedWorldDir * dist;
        }

        /// <summary>
        /// Identity up to the start of the soft zone, then a tanh curve that approaches the limit
        /// without ever reaching it. The slope is 1 where the zones meet, so there is no visible
        /// kink.
        /// </summary>
        private static float SoftClamp(float value, float min, float max, float softZone)
        {
            if (softZone <= 0f) return Mathf.Clamp(value, min, max);

            if (value >= 0f && max > 0f)
            {
                // Example with max = 30 and softZone = 0.3: flat = 21 and range = 9. A value of 30
                // gives t = 1 and returns 21 + 9·tanh(1) ≈ 27.85. A value of 60 gives ≈ 29.9.
                float flat = max * (1f - softZone);
                if (value <= flat) return value;
                float range = max - flat;
                float t = (value - flat) / range;
                return flat + range * (float)System.Math.Tanh(t);
            }

            if (value < 0f && min < 0f)
            {
                // This mirrors the positive side for negative limits. flat is still between min
                // and 0 because softZone is at most 1.
                float flat = min * (1f - softZone);
                if (value >= flat) return value;
                float range = flat - min;
                float t = (flat - value) / range;
                return flat - range * (float)System.Math.Tanh(t);
            }

            // If the value and the limit on its side have different signs (for example a range
            // lying entirely above zero), the soft curve does not apply and a hard clamp is used.
            return Mathf.Clamp(value, min, max);
        }

        // Head saccade — picks a small goal offset (world-space) every few seconds and lerps the
        // current offset toward it. Combine with rarely-firing "lead" probability that schedules
        // a brief eye saccade in the same direction shortly after, mimicking how a real glance
        // gets foreshadowed by head orientation.
        private void UpdateHeadSaccade()
        {
            // A new goal is picked only when the interval expires. Between picks the offset keeps
            // easing toward the current goal every call.
            if (Time.time >= nextHeadSaccadeTime)
            {
                // Use NPC's local up/right so the saccade direction lands along the actual
                // horizontal/vertical axes of the avatar (not world axes).
                float horizontal = Random.Range(-headSaccadeMaxHorizontalM, headSaccadeMaxHorizontalM);
                float vertical = Random.Range(-headSaccadeMaxVerticalM, headSaccadeMaxVerticalM);
                // Uses the avatar root's right/up axes, so the offset follows the avatar's yaw
                // rather than world axes.
                headSaccadeGoal = animator.transform.right * horizontal + animator.transform.up * vertical;

                nextHeadSaccadeTime = Time.time + Random.Range(headSaccadeIntervalRange.x, headSaccadeIntervalRange.y);

                if (Random.value < headLeadsEyeChance)
                {
                    // The led eye saccade always uses at least half the horizontal maximum and at
                    // least 30% of the vertical maximum, so it reads as a clear glance.
                    float eyeH = Random.Range(0.5f, 1f) * saccadeMaxHorizontalDeg;
                    float eyeV = Random.Range(0.3f, 1f) * saccadeMaxVerticalDeg;
                    // The sign is taken from the head offset so the eyes move the same way the
                    // head just moved. Mathf.Sign returns 1 for zero.
                    ledEyeHorizontalDeg = Mathf.Sign(horizontal) * eyeH;
                    ledEyeVerticalDeg = Mathf.Sign(vertical) * eyeV;
                    ledEyeSaccadeTime = Time.time + Random.Range(headLeadEyeDelayRange.x, headLeadEyeDelayRange.y);
                    pendingLedEyeSaccade = true;
                }
            }

            // Same frame-rate-independent easing as the target smoothing. At 3.5/s and 60 fps,
            // about 5.7% of the gap is closed per frame.
            float lerpT = 1f - Mathf.Exp(-headSaccadeSmoothingRate * Time.deltaTime);
            headSaccadeOffset = Vector3.Lerp(headSaccadeOffset, headSaccadeGoal, lerpT);
        }

        // Eye micro-saccades: random small angle offsets (in degrees) on top of the
        // direction-to-target. Keeps look-at visibly alive (eyes shift slightly left/right
        // and up/down every fraction of a second). If a head-led eye saccade is pending,
        // consume it instead of picking a fresh one — keeps the eyes in sync with the head.
        private void UpdateEyeSaccade()
        {
            // A due led saccade replaces the random one and restarts the regular interval. This
            // keeps a fresh random pick from overwriting it right away.
            if (pendingLedEyeSaccade && Time.time >= ledEyeSaccadeTime)
            {
                saccadeHorizontalDeg = ledEyeHorizontalDeg;
                saccadeVerticalDeg = ledEyeVerticalDeg;
                nextSaccadeTime = Time.time + Random.Range(saccadeIntervalRange.x, saccadeIntervalRange.y);
                pendingLedEyeSaccade = false;
                return;
            }

            // Saccade offsets are held between picks, so the eyes stay on one offset for the whole
            // interval.
            if (Time.time < nextSaccadeTime)
            {
                return;
            }
            saccadeHorizontalDeg = Random.Range(-saccadeMaxHorizontalDeg, saccadeMaxHorizontalDeg);
            saccadeVerticalDeg = Random.Range(-saccadeMaxVerticalDeg, saccadeMaxVerticalDeg);
            nextSaccadeTime = Time.time + Random.Range(saccadeIntervalRange.x, saccadeIntervalRange.y);
        }

        private void LateUpdate()
        {
            // All later steps need the pose handler. Awake leaves it null when it disables the
            // component for a missing or non-humanoid animator.
            if (poseHandler == null || animator == null || animator.avatar == null)
            {
                return;
            }

            // If IK Pass isn't firing on the Animator Controller layer (so OnAnimatorIK never runs),
            // drive head/body bones manually here.
            if (!ikFiredThisFrame && hasSmoothedTarget && currentWeight > 0f && animator != null)
            {
                ApplyManualHeadBodyLookAt();
            }
            // Reset the per-frame flag so we can detect timing on the next frame.
            ikFiredThisFrame = false;

            // Compute current effective eye weight.
            float effectiveEyeWeight = currentWeight * config.EyesFactor;

            // Drive eye bones when there's a LookTarget.
            // Uses the raw LookTarget position directly (no smoothing) so eyes react instantly;
            // the saccade offset is added per-eye in ComputeEyeLocalRotation.
            if (hasSmoothedTarget && effectiveEyeWeight > 0.02f)
            {
                Transform headBone = animator.GetBoneTransform(HumanBodyBones.Head);
                Transform raw = config != null ? config.LookTarget : null;
                if (headBone != null && raw != null)
                {
                    // Eyes use the live target position (not smoothedTargetPos) plus the same
                    // head-frame offset the head uses.
                    Vector3 rawTargetEye = raw.position + headBone.rotation * config.LookTargetOffset;
                    UpdateEyeSaccade();

                    Transform leftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye);
                    Transform rightEye = animator.GetBoneTransform(HumanBodyBones.RightEye);
                    // Blend each eye bone toward the target rotation by the effective eye weight.
                    // Set EyesFactor to 0 on EyesConfig to disable eye tracking and let animation drive eyes.
                    if (leftEye != null && ComputeEyeLocalRotation(
                            leftEye.position, rawTargetEye, headBone, out Quaternion leftLocal))
                    {
                        // ComputeEyeLocalRotation returning false (target behind or coincident)
                        // leaves that eye's animated rotation unchanged for this frame.
                        leftEye.localRotation = Quaternion.Slerp(leftEye.localRotation, leftLocal, effectiveEyeWeight);
                    }
                    if (rightEye != null && ComputeEyeLocalRotation(
                            rightEye.position, rawTargetEye, headBone, out Quaternion rightLocal))
                    {
                        rightEye.localRotation = Quaternion.Slerp(rightEye.localRotation, rightLocal, effectiveEyeWeight);
                    }
                }
            }


            // The pose is read after the eye bones are written, so the eye muscle values reflect
            // this frame's final eye rotation. The blendshapes below depend on that order.
            poseHandler.GetHumanPose(ref pose);

            if (driveBlendShapes)
            {
                ApplyBlendShapesFromMuscles();
            }

            // Root rotation: when off-axis angle is large enough, smoothly yaw the avatar's whole
            // transform toward the target. This is gated by EyesConfig.RootRotationFactor.
            // The head still handles the in-range case — root rotation only kicks in for
            // spatial outliers.
            if (config.RootRotationFactor > 0f && hasSmoothedTarget && currentWeight > 0f)
            {
                ApplyRootRotation();
            }

            // The pre-increment with modulo logs every Nth frame. Min(1) on the interval keeps the
            // modulo from dividing by zero.
            if (debugLog && ++logCounter % debugLogIntervalFrames == 0)
            {
                Transform raw = config != null ? config.LookTarget : null;
                string tName = raw == null ? "<null>" : raw.name;
                Debug.Log(
                    $"[HumanoidLookAtIK] '{name}' lookTarget={tName} " +
                    $"currentWeight={currentWeight:F2} offAxis={lastOffAxisAngleDeg:F1}° " +
                    $"factors(e={config.EyesFactor:F2} h={config.HeadFactor:F2} b={config.BodyFactor:F2} " +
                    $"r={config.RootRotationFactor:F2})\n" +
                    $"  muscle readback L_DU={ReadMuscle(leftEyeDownUpMuscle):F2} " +
                    $"L_IO={ReadMuscle(leftEyeInOutMuscle):F2} " +
                    $"R_DU={ReadMuscle(rightEyeDownUpMuscle):F2} " +
                    $"R_IO={ReadMuscle(rightEyeInOutMuscle):F2}", this);
            }
        }

        private bool ComputeEyeLocalRotation(Vector3 eyeWorldPos, Vector3 targetWorldPos, Transform headBone, out Quaternion localRotation)
        {
            localRotation = Quaternion.identity;

            Vector3 toTargetWorld = targetWorldPos - eyeWorldPos;
            // A target on top of the eye has no direction, so the eye is left untouched.
            if (toTargetWorld.sqrMagnitude < 1e-6f) return false;

            // Target direction in the head's local frame, so the eye-target angle doesn't depend
            // on the root yaw. Targets behind the head are skipped.
            Vector3 localDir = headBone.InverseTransformDirection(toTargetWorld.normalized);
            // z below 0.01 means the target is level with or behind the head plane. Atan2 would
            // flip there, so the eye keeps its animated pose instead.
            if (localDir.z < 0.01f) return false;

            // Pitch and yaw are each taken from atan2 against forward, so each axis is measured
            // independently in its own plane.
            float pitchDeg = Mathf.Atan2(localDir.y, localDir.z) * Mathf.Rad2Deg;
            float yawDeg = Mathf.Atan2(localDir.x, localDir.z) * Mathf.Rad2Deg;

            if (invertEyeVertical) pitchDeg = -pitchDeg;
            if (invertEyeHorizontal) yawDeg = -yawDeg;

            // Saccade offsets — applied AFTER base direction so they're always additive on top
            // of the target angle, never absorbed by root rotation.
            pitchDeg += saccadeVerticalDeg;
            yawDeg += saccadeHorizontalDeg;

            pitchDeg = Mathf.Clamp(pitchDeg, config.EyeClampX.min, config.EyeClampX.max);
            yawDeg = Mathf.Clamp(yawDeg, config.EyeClampY.min, config.EyeClampY.max);

            // Axes: defaults Pitch=Z, Yaw=X. A zero-length axis falls back to right/up.
            Vector3 pitchAxis = eyePitchAxis.sqrMagnitude > 1e-6f ? eyePitchAxis.normalized : Vector3.right;
            Vector3 yawAxis = eyeYawAxis.sqrMagnitude > 1e-6f ? eyeYawAxis.normalized : Vector3.up;
            Quaternion qPitch = Quaternion.AngleAxis(pitchDeg, pitchAxis);
            Quaternion qYaw = Quaternion.AngleAxis(yawDeg, yawAxis);

            // Base rotation goes first so pitch/yaw are applied in the base-aligned bone frame.
            Quaternion qBase = Quaternion.Euler(eyeBaseRotationEuler);
            // The result is a full local rotation, not a delta. At eye weight 1 it completely
            // replaces the animated eye rotation.
            localRotation = qBase * qPitch * qYaw;
            return true;
        }

        private void ApplyBlendShapesFromMuscles()
        {
            float lDU = ReadMuscle(leftEyeDownUpMuscle);
            float lIO = ReadMuscle(leftEyeInOutMuscle);
            float rDU = ReadMuscle(rightEyeDownUpMuscle);
            float rIO = ReadMuscle(rightEyeInOutMuscle);

            // Average L+R, remap muscle range (-1..1) into separate Up/Down/Left/Right
            // blendshape weights (0..100). The same weights go to both eyes' shapes.
            float avgUD = (lDU + rDU) * 0.5f;
            // The left muscle is subtracted, so the two eyes' In-Out values combine into one
            // shared horizontal value. Example: rIO = 0.4 and lIO = -0.4 give avgLR = 0.4, so
            // rightW = 40 and leftW = 0.
            float avgLR = (rIO - lIO) * 0.5f;
            // Each sign feeds only one shape of the pair. avgUD = -0.3 gives downW = 30 and upW =
            // 0, so opposite shapes are never both active.
            float upW = Mathf.Clamp01(avgUD) * 100f;
            float downW = Mathf.Clamp01(-avgUD) * 100f;
            float rightW = Mathf.Clamp01(avgLR) * 100f;
            float leftW = Mathf.Clamp01(-avgLR) * 100f;

            int count = blendBindings.Length;
            for (int i = 0; i < count; i++)
            {
                // Index -1 entries are skipped in SetBlend, so a renderer with only some of the
                // shapes still receives those it has.
                EyeBlendBinding b = blendBindings[i];
                SetBlend(b.renderer, b.leftUp, upW);
                SetBlend(b.renderer, b.leftDown, downW);
                SetBlend(b.renderer, b.leftLeft, leftW);
                SetBlend(b.renderer, b.leftRight, rightW);
                SetBlend(b.renderer, b.rightUp, upW);
                SetBlend(b.renderer, b.rightDown, downW);
                SetBlend(b.renderer, b.rightLeft, leftW);
                SetBlend(b.renderer, b.rightRight, rightW);
            }
        }

        private float ReadMuscle(int idx)
        {
            // Before the first GetHumanPose, muscles is null. An unresolved muscle index (-1) also
            // reads as 0, which leaves the blendshapes at neutral.
            if (idx < 0 || pose.muscles == null || idx >= pose.muscles.Length)
            {
                return 0f;
            }
            return pose.muscles[idx];
        }

        private static void SetBlend(SkinnedMeshRenderer smr, int idx, float weight)
        {
            if (idx < 0 || smr == null) return;
            smr.SetBlendShapeWeight(idx, weight);
        }

        private void ApplyRootRotation()
        {
            // This gate uses the head off-axis angle from the last look-at computation, not a
            // freshly measured angle from the root.
            if (lastOffAxisAngleDeg < rootRotationThresholdDegrees)
            {
                return;
            }
            Vector3 toTargetWorld = smoothedTargetPos - animator.transform.position;
            // Flattening to the horizontal plane keeps the root upright. Targets directly above or
            // below (under 1 cm horizontally) cause no turn.
            toTargetWorld.y = 0f; // horizontal yaw only
            if (toTargetWorld.sqrMagnitude < 1e-4f) return;
            Quaternion desired = Quaternion.LookRotation(toTargetWorld.normalized, Vector3.up);
            // Example: rate 2, factor 1, 60 fps gives t ≈ 0.033 per frame. Clamp01 stops a long
            // frame from overshooting the desired yaw.
            float t = Mathf.Clamp01(rootRotationRate * config.RootRotationFactor * Time.deltaTime);
            animator.transform.rotation = Quaternion.Slerp(animator.transform.rotation, desired, t);
        }

        // ---------- Muscle resolution helpers ----------

        // Returns the index of the humanoid muscle with exactly this name, or -1 if none matches.
        private static int FindMuscleByName(string exactName)
        {
            // Matching is exact and case-sensitive against Unity's humanoid muscle names. Any
            // mismatch yields -1, and that muscle then always reads 0.
            string[] names = HumanTrait.MuscleName;
            int count = HumanTrait.MuscleCount;
            for (int i = 0; i < count; i++)
            {
                if (names[i] == exactName) return i;
            }
            return -1;
        }
    }
}
