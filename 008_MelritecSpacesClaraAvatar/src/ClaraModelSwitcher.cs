using UnityEngine;
using RootMotion.FinalIK;
namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Switches Clara between the Legacy (Rob11) and Humanoid (Character_ARP) body models at runtime.
    /// Toggles both model roots, swaps Animators via ClaraAnimationController, updates expression renderer targets,
    /// repositions the InteractionBeam, and sets the FinalIK LookAtIK target to the local player's eyes.
    ///
    /// Persisted in PlayerPrefs so Clara remembers which model the player chose across sessions.
    /// World UI subscribes to <see cref="OnModelChanged"/> to highlight the active button.
    /// </summary>
    public class ClaraModelSwitcher : MonoBehaviour
    {
        [SerializeField]
        [Header("Model Roots")]
        private GameObject legacyModelRoot;

        [SerializeField]
        private GameObject humanoidModelRoot;

        [Header("Animators")]
        [Tooltip("Animator on the Legacy (Rob11) model")]
        [SerializeField]
        private Animator legacyAnimator;

        [Tooltip("Animator on the Humanoid (Character_ARP) model")]
        [SerializeField]
        private Animator humanoidAnimator;

        [SerializeField]
        [Header("Humanoid IK")]
        [Tooltip("LookAtIK on the Humanoid model (optional). Target is set to the local player automatically.")]
        private LookAtIK humanoidLookAtIK;

        [Tooltip("AimIK on the Humanoid model (optional). Activated when Clara points at objects.")]
        [SerializeField]
        private AimIK humanoidAimIK;

        [Header("Beam Origin")]
        [Tooltip("Transform the InteractionBeam is parented to on the Legacy model")]
        [SerializeField]
        private Transform legacyBeamOrigin;

        [Tooltip("Transform the InteractionBeam is parented to on the Humanoid model (e.g., hand bone)")]
        [SerializeField]
        private Transform humanoidBeamOrigin;

        [Header("Face Renderers")]
        [SerializeField]
        private Renderer legacyEyesRenderer;

        [SerializeField]
        private Renderer legacyMouthRenderer;

        [SerializeField]
        private Renderer humanoidEyesRenderer;

        [SerializeField]
        private Renderer humanoidMouthRenderer;

        [Header("Defaults & Persistence")]
        [Tooltip("Model used when no PlayerPrefs preference has been saved yet")]
        [SerializeField]
        private ClaraModelType defaultModel = ClaraModelType.Legacy;

        /// <summary>
        /// Changing the key drops every saved choice, since older saves stay under the old key.
        /// </summary>
        [SerializeField]
        private string playerPrefsKey = "Clara_ModelType";

        [Header("Debug")]
        [SerializeField]
        private bool debugMode;

        private ClaraModelType currentModel = ClaraModelType.Legacy;
        private ClaraAnimationController animationController;
        private ClaraExpressionController expressionController;
        private Transform beamTransform;

        /// <summary>Which body model Clara is currently using (Legacy = Rob11, Humanoid = Character_ARP).</summary>
        public ClaraModelType CurrentModel => currentModel;

        /// <summary>Currently-active body Animator. Consumers read this instead of holding their own.</summary>
        public Animator ActiveAnimator => currentModel == ClaraModelType.Humanoid
            ? humanoidAnimator
            : legacyAnimator;

        /// <summary>Fires after <see cref="SetModel"/> switches to a different model. World UI subscribes to refresh the active-button highlight.</summary>
        public event System.Action<ClaraModelType> OnModelChanged;

        private void Awake()
        {
            animationController = GetComponent<ClaraAnimationController>();
            expressionController = GetComponent<ClaraExpressionController>();

            // Load user's last model choice (falls back to defaultModel when nothing was saved)
            currentModel = (ClaraModelType)PlayerPrefs.GetInt(playerPrefsKey, (int)defaultModel);

            // Applied in Awake so the right root is active before other components start; Start
            // applies it again.
            ApplyModel(currentModel);
        }

        private void Start()
        {
            // Re-apply once all components have initialized
            ApplyModel(currentModel);
        }

        /// <summary>Switches to <paramref name="model"/>, persists the choice to PlayerPrefs, and fires <see cref="OnModelChanged"/>. No-op if already on that model.</summary>
        public void SetModel(ClaraModelType model)
        {
            if (currentModel == model)
            {
                return;
            }

            ApplyModel(model);

            // Only user-driven switches persist, unlike ApplyModelDirect, which changes the model
            // without saving or notifying.
            PlayerPrefs.SetInt(playerPrefsKey, (int)model);
            // Written to disk straight away so the choice survives even if the app is closed
            // without a clean quit.
            PlayerPrefs.Save();

            if (debugMode)
            {
                Debug.Log($"[ClaraModelSwitcher] Switched to {model}");
            }

            OnModelChanged?.Invoke(model);
        }

        /// <summary>Convenience toggle between Legacy and Humanoid, preserving the current persistence behavior of <see cref="SetModel"/>.</summary>
        public void ToggleModel()
        {
            // The toggle never reaches any other enum value.
            SetModel(currentModel == ClaraModelType.Legacy
                ? ClaraModelType.Humanoid
                : ClaraModelType.Legacy);
        }

        /// <summary>
        /// Local-only swap: toggles model roots, animators, renderers, and IK to match
        /// <paramref name="model"/> without persisting to PlayerPrefs and without invoking <see cref="OnModelChanged"/>.
        /// No-op if already on the requested model.
        /// </summary>
        /// <param name="model">Target body model.</param>
        public void ApplyModelDirect(ClaraModelType model)
        {
            if (currentModel == model)
            {
                return;
            }

            ApplyModel(model);
        }

        /// <summary>
        /// Sets the FinalIK LookAtIK target to the local player's head/eyes.
        /// </summary>
        public void SetPlayerTarget(Transform target)
        {
            if (humanoidLookAtIK != null)
            {
                humanoidLookAtIK.solver.target = target;
            }
        }

        /// <summary>
        /// Called when Clara starts pointing at an object (Humanoid only).
        /// Activates AimIK with a smooth weight transition.
        /// </summary>
        public void OnPointingStarted(Transform target)
        {
            // Ignored on the Legacy model, which has no AimIK path.
            if (currentModel != ClaraModelType.Humanoid || humanoidAimIK == null)
            {
                return;
            }

            humanoidAimIK.solver.target = target;

            // The weight is only restarted from 0 on a fresh start; retargeting while already
            // pointing keeps the current weight.
            if (!aimIKActive)
            {
                aimIKActive = true;
                humanoidAimIK.enabled = true;
                aimIKWeightTarget = 1f;
                // Speed is 1/duration, so a full ramp in takes 0.15 seconds.
                aimIKWeightSpeed = 1f / 0.15f;
                humanoidAimIK.solver.IKPositionWeight = 0f;
            }
        }

        /// <summary>
        /// Called when Clara stops pointing. Smoothly transitions AimIK weight back to 0.
        /// </summary>
        public void OnPointingStopped()
        {
            if (humanoidAimIK == null)
            {
                return;
            }

            aimIKActive = false;
            aimIKWeightTarget = 0f;
            // Fade out takes 0.25 seconds from full weight; Update disables the component once it
            // reaches 0.
            aimIKWeightSpeed = 1f / 0.25f;
        }

        private bool aimIKActive;
        private float aimIKWeightTarget;
        private float aimIKWeightSpeed;

        private void Update()
        {
            if (humanoidAimIK == null || !humanoidAimIK.enabled)
            {
                return;
            }

            float currentWeight = humanoidAimIK.solver.IKPositionWeight;
            // Disabling at exactly 0 target turns the solver off only after the fade-out has
            // finished.
            if (Mathf.Approximately(currentWeight, aimIKWeightTarget))
            {
                if (aimIKWeightTarget == 0f)
                {
                    humanoidAimIK.enabled = false;
                }
                return;
            }

            humanoidAimIK.solver.IKPositionWeight = Mathf.MoveTowards(
                currentWeight, aimIKWeightTarget, aimIKWeightSpeed * Time.deltaTime);
        }
        /// <summary>
        /// Stores the beam transform so it can be reparented on model switch.
        /// </summary>
        public void RegisterBeam(Transform beam)
        {
            beamTransform = beam;
            // Reparents right away in case the model was applied before the beam was registered.
            ReparentBeam();
        }

        private void ApplyModel(ClaraModelType model)
        {
            bool isLegacy = model == ClaraModelType.Legacy;

            // Toggle model roots
            if (legacyModelRoot != null)
            {
                // Both roots are set every time, so exactly one model is active whenever both are
                // assigned.
                legacyModelRoot.SetActive(isLegacy);
            }

            if (humanoidModelRoot != null)
            {
                humanoidModelRoot.SetActive(!isLegacy);
            }

            // Switch Animator
            Animator activeAnimator = isLegacy ? legacyAnimator : humanoidAnimator;

            if (animationController != null)
            {
                animationController.SetHumanoidMode(!isLegacy);

                if (activeAnimator != null)
                {
                    animationController.SetAnimator(activeAnimator);
                }
            }

            // Update expression renderer targets
            if (expressionController != null)
            {
                expressionController.SetRenderers(
                    isLegacy ? legacyEyesRenderer : humanoidEyesRenderer,
                    isLegacy ? legacyMouthRenderer : humanoidMouthRenderer);

                expressionController.SetHumanoidMode(!isLegacy);
            }

            // Must be set before ReparentBeam, which reads currentModel to pick the origin.
            currentModel = model;

            // Reparent InteractionBeam to the new model's beam origin
            ReparentBeam();

            // Reset AimIK; pointing enables it again
            if (humanoidAimIK != null)
            {
                // Any pointing in progress is dropped on a switch, so a new pointing call is
                // needed to aim again.
                humanoidAimIK.solver.IKPositionWeight = 0f;
                humanoidAimIK.enabled = false;
                aimIKActive = false;
            }
        }

        private void ReparentBeam()
        {
            if (beamTransform == null)
            {
                return;
            }

            Transform target = currentModel == ClaraModelType.Legacy
                ? legacyBeamOrigin
                : humanoidBeamOrigin;

            if (target != null)
            {
                // worldPositionStays false plus the zeroed local pose snaps the beam exactly onto
                // the origin.
                beamTransform.SetParent(target, false);
                beamTransform.localPosition = Vector3.zero;
                beamTransform.localRotation = Quaternion.identity;
            }
        }
    }
}
