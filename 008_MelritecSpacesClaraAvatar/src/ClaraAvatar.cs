/*
 * Gathers the sibling behaviour components on the same GameObject, hands each of them the shared
 * config once, and fans out player targets and outside commands to them. Awake caches the
 * components and claims a static local instance. Start pushes the config and then looks up the
 * player object by name, and Update repeats that lookup whenever the target is missing or
 * inactive. The public setters and ProcessCommand forward to the components and skip any that are
 * absent, so visibility, grab and model switching can be left off.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Main avatar controller for Clara - the friendly robot assistant.
    /// Coordinates all behaviors: follow, attention, animations, and expressions.
    /// </summary>
    [RequireComponent(typeof(ClaraHoverMotion))]
    [RequireComponent(typeof(ClaraAnimationController))]
    [RequireComponent(typeof(ClaraExpressionController))]
    [RequireComponent(typeof(ClaraSpeechDriver))]
    [RequireComponent(typeof(ClaraAttentionController))]
    [RequireComponent(typeof(ClaraFollowBehavior))]
    public class ClaraAvatar : MonoBehaviour, IClaraAvatarController
    {
        /// <summary>
        /// Passed to every behaviour in Start. If it is unset, none of them receive a config and an
        /// error is logged.
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private ClaraAvatarConfig config;

        /// <summary>
        /// Looked up with GameObject.Find, which only returns active objects. An empty name turns
        /// the lookup off entirely.
        /// </summary>
        [Header("Player Reference")]
        [SerializeField]
        [Tooltip("Name of the GameObject to auto-find for player reference (e.g., 'LocalPlayerHead').")]
        private string playerTargetName = "LocalPlayerHead";

        private Transform playerTarget;

        // Behavior components (auto-assigned)
        private ClaraFollowBehavior followBehavior;
        private ClaraAttentionController attentionController;
        private ClaraHoverMotion hoverMotion;
        private ClaraAnimationController animationController;
        private ClaraExpressionController expressionController;
        private ClaraSpeechDriver speechDriver;
        /// <summary>
        /// These three are not among the required components, so they may be null and every use is
        /// guarded.
        /// </summary>
        private ClaraVisibilityController visibilityController;
        private ClaraGrabHandler grabHandler;
        private ClaraModelSwitcher modelSwitcher;

        // Public state accessors
        public bool IsSpeaking => speechDriver != null && speechDriver.IsSpeaking;
        /// <summary>
        /// Each accessor falls back to a fixed default when its component is absent, so callers
        /// need no null checks.
        /// </summary>
        public ClaraModelType CurrentModel => modelSwitcher != null ? modelSwitcher.CurrentModel : ClaraModelType.Legacy;
        public ClaraExpression CurrentExpression => expressionController != null ? expressionController.CurrentExpression : ClaraExpression.Neutral;
        public ClaraAnimationState CurrentAnimationState => animationController != null ? animationController.CurrentState : ClaraAnimationState.Idle;
        public float CurrentSpeed => followBehavior != null ? followBehavior.Speed : 0f;
        public float SpeechAmplitude => speechDriver != null ? speechDriver.CurrentAmplitude : 0f;

        /// <summary>
        /// Singleton accessor for the locally instantiated avatar (set on Awake by the component itself).
        /// </summary>
        public static ClaraAvatar LocalInstance { get; private set; }

        /// <summary>
        /// Components are cached here, before any Start runs, so setters called from other objects'
        /// Start methods already reach them.
        /// </summary>
        private void Awake()
        {
            followBehavior = GetComponent<ClaraFollowBehavior>();
            attentionController = GetComponent<ClaraAttentionController>();
            hoverMotion = GetComponent<ClaraHoverMotion>();
            animationController = GetComponent<ClaraAnimationController>();
            expressionController = GetComponent<ClaraExpressionController>();
            speechDriver = GetComponent<ClaraSpeechDriver>();
            visibilityController = GetComponent<ClaraVisibilityController>();
            grabHandler = GetComponent<ClaraGrabHandler>();
            modelSwitcher = GetComponent<ClaraModelSwitcher>();

            // Claim singleton only if this instance is the active/enabled one.
            if (enabled && LocalInstance == null) LocalInstance = this;
        }

        private void OnDestroy()
        {
            // Only the instance that claimed the static clears it, so destroying a second avatar
            // leaves the first registered.
            if (LocalInstance == this) LocalInstance = null;
        }

        /// <summary>
        /// The config goes out before the target lookup. The attention controller stays idle until
        /// it has both, so a failed lookup only leaves it logging.
        /// </summary>
        private void Start()
        {
            if (config != null)
            {
                if (followBehavior != null) followBehavior.SetConfig(config);
                if (attentionController != null) attentionController.SetConfig(config);
                if (hoverMotion != null) hoverMotion.SetConfig(config);
                if (animationController != null) animationController.SetConfig(config);
                if (expressionController != null) expressionController.SetConfig(config);
                if (speechDriver != null) speechDriver.SetConfig(config);
                if (grabHandler != null) grabHandler.SetConfig(config);
                if (visibilityController != null) visibilityController.SetConfig(config);
            }
            else
            {
                Debug.LogError("[ClaraAvatar] No ClaraAvatarConfig assigned!");
            }

            FindAndSetPlayerTarget();
        }

        private void Update()
        {
            // Re-try player lookup if we don't have one — player may spawn after Clara on Start
            if (playerTarget == null || !playerTarget.gameObject.activeInHierarchy)
            {
                // This also covers a target that was deactivated: Find then picks up another
                // active object with the same name, if there is one.
                FindAndSetPlayerTarget();
            }
        }

        public void FindAndSetPlayerTarget()
        {
            if (string.IsNullOrEmpty(playerTargetName)) return;
            GameObject foundObject = GameObject.Find(playerTargetName);
            // Skipping an unchanged match avoids re-pushing the same target every retry, which
            // would reset the attention controller's movement reference each time.
            if (foundObject != null && foundObject.transform != playerTarget)
            {
                playerTarget = foundObject.transform;
                if (followBehavior != null) followBehavior.SetPlayerTarget(playerTarget);
                if (attentionController != null) attentionController.SetPlayerTarget(playerTarget);
                if (visibilityController != null) visibilityController.SetPlayerTarget(playerTarget);
                if (modelSwitcher != null) modelSwitcher.SetPlayerTarget(playerTarget);
                if (config != null && config.DebugMode)
                    Debug.Log($"[ClaraAvatar] Found and set player target: {playerTarget.name}");
            }
        }

        /// <summary>
        /// Requests are silently dropped while the expression controller is missing or disabled.
        /// </summary>
        public void SetExpression(ClaraExpression expression)
        {
            if (expressionController != null && expressionController.enabled)
            {
                expressionController.SetExpression(expression);
            }
        }

        /// <summary>
        /// Toggles the component itself, which stops Unity calling its Update. Its fields are kept
        /// for when it is enabled again.
        /// </summary>
        public void SetFollowEnabled(bool enabled)
        {
            if (followBehavior != null) followBehavior.enabled = enabled;
        }

        public void SetHoverEnabled(bool enabled)
        {
            if (hoverMotion != null) hoverMotion.enabled = enabled;
        }

        /// <summary>
        /// Unlike FindAndSetPlayerTarget, this forwards even null or an unchanged target. A null
        /// target here makes Update search by name again on the next frame.
        /// </summary>
        public void SetPlayerTarget(Transform target)
        {
            playerTarget = target;
            if (followBehavior != null) followBehavior.SetPlayerTarget(target);
            if (attentionController != null) attentionController.SetPlayerTarget(target);
            if (visibilityController != null) visibilityController.SetPlayerTarget(target);
            if (modelSwitcher != null) modelSwitcher.SetPlayerTarget(target);
        }

        /// <summary>
        /// Only follow and attention receive the list. Visibility and model switching keep the
        /// single primary target, and playerTarget here stays as it was.
        /// </summary>
        public void SetPlayerTargets(System.Collections.Generic.List<Transform> targets)
        {
            if (followBehavior != null) followBehavior.SetPlayerTargets(targets);
            if (attentionController != null) attentionController.SetPlayerTargets(targets);
        }

        /// <summary>
        /// Opens a three-second window in the attention controller; call again to extend it.
        /// </summary>
        public void SetActiveSpeaker(Transform speaker)
        {
            if (attentionController != null) attentionController.SetActiveSpeaker(speaker);
        }

        public void ClearActiveSpeaker()
        {
            if (attentionController != null) attentionController.ClearActiveSpeaker();
        }

        public void TriggerAnimation(string animationName)
        {
            if (animationController != null) animationController.TriggerAnimation(animationName);
        }

        /// <summary>
        /// Reset expression to Neutral (convenience for external callers).
        /// </summary>
        public void ResetToDefault()
        {
            if (expressionController != null && expressionController.enabled)
                expressionController.ResetToDefault();
        }

        /// <summary>
        /// Handle external animation/expression commands.
        /// </summary>
        public void ProcessCommand(AvatarCommand command)
        {
            // The type is matched case-insensitively through ToLower, and a null type falls
            // through to the default branch.
            if (command == null) return;

            switch (command.type?.ToLower())
            {
                case "expression":
                    // Parsing ignores case, so "neutral" maps to Neutral. Names that fail to parse
                    // are dropped silently.
                    if (System.Enum.TryParse<ClaraExpression>(command.value, true, out var expression))
                        SetExpression(expression);
                    break;
                case "animation":
                    TriggerAnimation(command.value);
                    break;
                case "follow":
                    // bool.TryParse accepts "true" or "false" in any case. Anything else, such as
                    // "1", leaves follow unchanged.
                    if (bool.TryParse(command.value, out bool followEnabled))
                        SetFollowEnabled(followEnabled);
                    break;
                default:
                    if (config != null && config.DebugMode)
                        Debug.LogWarning($"[ClaraAvatar] Unknown command type: {command.type}");
                    break;
            }
        }
    }

    /// <summary>
    /// Serializable, so Unity serialization, including JsonUtility, can fill its public fields.
    /// </summary>
    [System.Serializable]
    public class AvatarCommand
    {
        public string type;
        public string value;
        public float[] parameters;
    }
}
