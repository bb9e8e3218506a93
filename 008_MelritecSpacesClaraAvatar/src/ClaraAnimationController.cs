using System;
using UnityEngine;

namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Drives Clara's body Animator: the locomotion speed, the talking pose, gestures and dances
    /// (Animator states named after <see cref="ClaraBodyAnimation"/>), random idle animations and
    /// the greeting. Every body animation started on this client is announced through
    /// <see cref="OnBodyAnimationTriggered"/> so networking can replay it elsewhere with
    /// <see cref="PlayBodyAnimationDirect"/>, which announces nothing.
    /// </summary>
    public class ClaraAnimationController : MonoBehaviour
    {
        private static readonly int SpeedParam = Animator.StringToHash("Speed");

        /// <summary>Base state while silent (the locomotion blend tree driven by Speed).</summary>
        private const string IdleStateName = "Idle";

        /// <summary>Share of the blend tree's full speed above which Clara counts as moving; her hover bob stays below it.</summary>
        private const float MovingBlendThreshold = 0.1f;

        /// <summary>Dances loop until stopped; every other body animation plays once.</summary>
        private static readonly ClaraBodyAnimation[] LoopAnimations =
        {
            ClaraBodyAnimation.Dance0, ClaraBodyAnimation.Dance1, ClaraBodyAnimation.ChickenDance,
            ClaraBodyAnimation.MarschinoStep, ClaraBodyAnimation.HipHop1, ClaraBodyAnimation.HipHop2,
            ClaraBodyAnimation.HipHop3, ClaraBodyAnimation.RumbaDance, ClaraBodyAnimation.SambaDance,
            ClaraBodyAnimation.TwistDance,
        };

        // Idle pools: the Legacy model has the members below 100, the Humanoid model those from 100.
        private static readonly ClaraBodyAnimation[] LegacyIdleAnimations =
        {
            ClaraBodyAnimation.LookingFor, ClaraBodyAnimation.DontKnow, ClaraBodyAnimation.Dance0, ClaraBodyAnimation.Dance1,
        };

        private static readonly ClaraBodyAnimation[] HumanoidIdleAnimations =
        {
            ClaraBodyAnimation.Yawn, ClaraBodyAnimation.Shrug, ClaraBodyAnimation.Victory, ClaraBodyAnimation.ChickenDance,
            ClaraBodyAnimation.SambaDance,
        };

        [Tooltip("Animator of the active body model (the model switcher sets it on a switch)")]
        [SerializeField] private Animator animator;

        [Tooltip("Cross-fade time (seconds) into and out of body animations")]
        [SerializeField] private float crossFadeDuration = 0.25f;

        [Tooltip("Seconds after the first frame before the hello she plays on spawn")]
        [SerializeField] private float initialHelloDelay = 1f;

        [SerializeField] private bool debugMode;

        private ClaraAvatarConfig config;
        private ClaraFollowBehavior followBehavior;
        private bool isHumanoid;
        private bool isTalking;
        private bool customOverride;
        private bool customEnded = true;
        private string shownState;

        private ClaraBodyAnimation? currentPlaying;
        private bool currentIsIdle;
        private float currentStartTime;
        private ClaraBodyAnimation? lastPlayed;
        private float lastPlayedTime;

        private float idleTimer;
        private float nextIdleTime;

        private bool pendingHello = true;
        private float helloTime = float.MaxValue;

        /// <summary>Raised with (int)ClaraBodyAnimation whenever a body animation starts on this client.</summary>
        public event Action<int> OnBodyAnimationTriggered;

        public ClaraAnimationState CurrentState => isTalking
            ? ClaraAnimationState.Talking
            : (NormalizedSpeed > MovingBlendThreshold ? ClaraAnimationState.Moving : ClaraAnimationState.Idle);

        /// <summary>Follow speed on the blend tree's scale (1.0 = AnimationSpeedNormalization m/s).</summary>
        private float NormalizedSpeed => followBehavior != null
            ? followBehavior.Speed / Mathf.Max(0.01f, config != null ? config.AnimationSpeedNormalization : 1f)
            : 0f;

        public bool IsTalking => isTalking;

        /// <summary>While true no random idle animation starts (networked copies, queued animations).</summary>
        public bool SuppressIdleAnimations { get; set; }

        /// <summary>True once the last started one-shot has finished (or was stopped).</summary>
        public bool CustomAnimationEnded => customEnded;

        public ClaraBodyAnimation? CurrentPlayingAnimation => currentPlaying;
        public ClaraBodyAnimation? LastPlayedAnimation => lastPlayed;
        public float LastPlayedAnimationTime => lastPlayedTime;

        private void Awake()
        {
            // The model switcher may have set the animator already, from its own Awake.
            if (animator == null) animator = GetComponentInChildren<Animator>();
            followBehavior = GetComponent<ClaraFollowBehavior>();
        }

        private void Start()
        {
            if (pendingHello) helloTime = Time.time + initialHelloDelay;
        }

        private void Update()
        {
            if (animator != null && config != null && followBehavior != null && followBehavior.enabled)
            {
                animator.SetFloat(SpeedParam, NormalizedSpeed);
            }

            if (pendingHello && Time.time >= helloTime)
            {
                pendingHello = false;
                PlayGreeting();
            }

            if (currentPlaying.HasValue)
            {
                UpdatePlayingAnimation();
            }

            UpdateIdleAnimations();
        }

        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
            config = avatarConfig;
            ScheduleNextIdle();
        }

        /// <summary>Switches to another body's Animator and shows the current state on it.</summary>
        public void SetAnimator(Animator newAnimator)
        {
            animator = newAnimator;
            shownState = null;
            ShowState(currentPlaying.HasValue ? currentPlaying.Value.ToString() : BaseStateName);
        }

        public void SetHumanoidMode(bool humanoid)
        {
            isHumanoid = humanoid;
        }

        /// <summary>Talking pose on or off; a queued animation keeps playing and talking resumes after it.</summary>
        public void SetTalking(bool talking)
        {
            if (isTalking == talking) return;
            isTalking = talking;
            ResetIdleTimer();

            // Speech ends a random idle animation; anything else keeps playing.
            if (talking && currentIsIdle && !customOverride)
            {
                PlayBodyAnimation(ClaraBodyAnimation.Reset);
                return;
            }

            if (!currentPlaying.HasValue && !customOverride) ShowState(BaseStateName);
        }

        /// <summary>Plays the body animation of this name (any ClaraBodyAnimation member, case ignored).</summary>
        public void TriggerAnimation(string animationName)
        {
            if (Enum.TryParse(animationName, true, out ClaraBodyAnimation animation) && Enum.IsDefined(typeof(ClaraBodyAnimation), animation))
            {
                PlayBodyAnimation(animation);
            }
            else
            {
                Debug.LogWarning($"[ClaraAnimationController] Unknown animation '{animationName}'");
            }
        }

        /// <summary>Bump reaction: 0 front, 1 left, 2 right. The Humanoid model stumbles in every case.</summary>
        public void PlayHitAnimation(int direction)
        {
            ClaraBodyAnimation hit = isHumanoid
                ? ClaraBodyAnimation.Stumble
                : direction == 1 ? ClaraBodyAnimation.FallFront : direction == 2 ? ClaraBodyAnimation.FallBack : ClaraBodyAnimation.Hit;
            PlayBodyAnimation(hit);
        }

        /// <summary>Waves hello, unless a queued animation is playing.</summary>
        public void PlayGreeting()
        {
            if (customOverride) return;
            PlayBodyAnimation(isHumanoid ? ClaraBodyAnimation.Wave0 : ClaraBodyAnimation.Hello);
        }

        /// <summary>Drops the hello she would play on spawn (networked copies).</summary>
        public void SkipInitialHello()
        {
            pendingHello = false;
        }

        public bool IsLoopAnimation(ClaraBodyAnimation animation) => Array.IndexOf(LoopAnimations, animation) >= 0;

        /// <summary>Protects a queued animation from idle animations and the talking pose while true.</summary>
        public void SetCustomAnimationOverride(bool active)
        {
            customOverride = active;
            if (!active && !currentPlaying.HasValue) ShowState(BaseStateName);
        }

        public void ResetCustomAnimationEnded()
        {
            customEnded = false;
        }

        /// <summary>Plays a body animation and announces it; Reset returns to idle or talking.</summary>
        public void PlayBodyAnimation(ClaraBodyAnimation animation)
        {
            PlayBodyAnimationDirect(animation);
            OnBodyAnimationTriggered?.Invoke((int)animation);
        }

        /// <summary>Plays a body animation without announcing it (replay of another client's animation).</summary>
        public void PlayBodyAnimationDirect(ClaraBodyAnimation animation)
        {
            ResetIdleTimer();
            if (animation == ClaraBodyAnimation.Reset)
            {
                currentPlaying = null;
                currentIsIdle = false;
                customEnded = true;
                ShowState(BaseStateName);
                return;
            }

            currentPlaying = animation;
            currentIsIdle = false;
            currentStartTime = Time.time;
            customEnded = false;
            lastPlayed = animation;
            lastPlayedTime = Time.time;
            ShowState(animation.ToString(), true);
            Log($"Playing {animation}");
        }

        private string BaseStateName => isTalking ? ClaraBodyAnimation.Talk.ToString() : IdleStateName;

        private void UpdatePlayingAnimation()
        {
            ClaraBodyAnimation playing = currentPlaying.Value;
            float elapsed = Time.time - currentStartTime;

            if (currentIsIdle && config != null && elapsed >= config.IdleAnimationMaxDuration)
            {
                PlayBodyAnimation(ClaraBodyAnimation.Reset);
                return;
            }

            if (IsLoopAnimation(playing) || elapsed < crossFadeDuration) return;

            // A one-shot ends when its clip has run through, or when the Animator left its state.
            bool finished = animator == null || !animator.isActiveAndEnabled;
            if (!finished)
            {
                AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);
                finished = !info.IsName(playing.ToString()) || info.normalizedTime >= 1f;
            }
            if (!finished) return;

            currentPlaying = null;
            currentIsIdle = false;
            customEnded = true;
            ResetIdleTimer();
            ShowState(BaseStateName);
        }

        private void UpdateIdleAnimations()
        {
            bool canIdle = config != null && animator != null && !SuppressIdleAnimations && !customOverride
                && !currentPlaying.HasValue && CurrentState == ClaraAnimationState.Idle;
            if (!canIdle)
            {
                ResetIdleTimer();
                return;
            }

            idleTimer += Time.deltaTime;
            if (idleTimer < nextIdleTime) return;

            ClaraBodyAnimation[] pool = isHumanoid ? HumanoidIdleAnimations : LegacyIdleAnimations;
            PlayBodyAnimation(pool[UnityEngine.Random.Range(0, pool.Length)]);
            currentIsIdle = true;
            ScheduleNextIdle();
        }

        private void ResetIdleTimer()
        {
            idleTimer = 0f;
        }

        private void ScheduleNextIdle()
        {
            idleTimer = 0f;
            nextIdleTime = config != null ? UnityEngine.Random.Range(config.IdleAnimationMinTime, config.IdleAnimationMaxTime) : float.MaxValue;
        }

        /// <summary>Cross-fades to the state; the shown state is entered again only on restart.</summary>
        private void ShowState(string stateName, bool restart = false)
        {
            if (animator == null || (stateName == shownState && !restart)) return;
            shownState = stateName;
            animator.CrossFadeInFixedTime(stateName, crossFadeDuration);
        }

        private void Log(string message)
        {
            if (debugMode || (config != null && config.DebugMode))
            {
                Debug.Log($"[ClaraAnimationController] {message}");
            }
        }
    }
}
