/*
 * Turns animation function calls into a first-in, first-out queue of body animations and pauses,
 * played one at a time by a coroutine that drives a ClaraAnimationController found at Awake. On
 * enable it registers "animate", "animation_wait" and "stop_animation" handlers with the
 * ClaraFunctionExecutor singleton. On disable it removes them and passes registration to another
 * live queue controller. Handlers only enqueue items and start the processor when it is idle.
 * While the processor runs it suppresses idle animations and sets a custom-animation override,
 * then restores both when the queue drains or StopAnimation cancels it. The tracked queue state
 * also feeds GetAnimationStateContext, which summarises what Clara is doing as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Melritec.Spaces.Clara.Avatar;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Controls sequential processing of animation function calls.
    /// Animations are queued and executed one at a time.
    /// Also provides function descriptions so Clara always knows what she's doing.
    /// </summary>
    public class ClaraAnimationQueueController : MonoBehaviour
    {
        /// <summary>
        /// Optional in the Inspector; Awake searches for a controller when this is left empty.
        /// </summary>
        [Header("References")]
        [SerializeField] private ClaraAnimationController animationController;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        /// <summary>
        /// Resolves friendly function-call names to ClaraBodyAnimation enum values.
        /// </summary>
        private static readonly Dictionary<string, ClaraBodyAnimation> AnimationNameMap = new Dictionary<string, ClaraBodyAnimation>(StringComparer.OrdinalIgnoreCase)
        {
            // One-shot gestures
            { "wave", ClaraBodyAnimation.Wave0 },
            { "wave2", ClaraBodyAnimation.Wave1 },
            { "wave3", ClaraBodyAnimation.Wave2 },
            { "laugh", ClaraBodyAnimation.Laughing },
            { "nod", ClaraBodyAnimation.Nod },
            { "head_shake", ClaraBodyAnimation.HeadShake },
            { "shrug", ClaraBodyAnimation.Shrug },
            { "thumbs_up", ClaraBodyAnimation.ThumbsUp },
            { "thumbs_down", ClaraBodyAnimation.ThumbsDown },
            { "victory", ClaraBodyAnimation.Victory },
            { "yawn", ClaraBodyAnimation.Yawn },
            { "stumble", ClaraBodyAnimation.Stumble },

            // Dance animations
            { "chicken_dance", ClaraBodyAnimation.ChickenDance },
            { "maraschino", ClaraBodyAnimation.MarschinoStep },
            { "hip_hop", ClaraBodyAnimation.HipHop1 },
            { "hip_hop_2", ClaraBodyAnimation.HipHop2 },
            { "hip_hop_3", ClaraBodyAnimation.HipHop3 },
            { "rumba", ClaraBodyAnimation.RumbaDance },
            { "samba", ClaraBodyAnimation.SambaDance },
            { "twist", ClaraBodyAnimation.TwistDance },
        };

        /// <summary>
        /// Maps animations to human-readable display names.
        /// </summary>
        private static readonly Dictionary<ClaraBodyAnimation, string> AnimationDisplayNames = new Dictionary<ClaraBodyAnimation, string>
        {
            { ClaraBodyAnimation.Wave0, "wave" },
            { ClaraBodyAnimation.Wave1, "wave (variant 2)" },
            { ClaraBodyAnimation.Wave2, "wave (variant 3)" },
            { ClaraBodyAnimation.Laughing, "laughing" },
            { ClaraBodyAnimation.Nod, "nod" },
            { ClaraBodyAnimation.HeadShake, "head shake" },
            { ClaraBodyAnimation.Shrug, "shrug" },
            { ClaraBodyAnimation.ThumbsUp, "thumbs up" },
            { ClaraBodyAnimation.ThumbsUp2, "thumbs up" },
            { ClaraBodyAnimation.ThumbsDown, "thumbs down" },
            { ClaraBodyAnimation.ThumbsDown2, "thumbs down" },
            { ClaraBodyAnimation.Victory, "victory" },
            { ClaraBodyAnimation.Yawn, "yawn" },
            { ClaraBodyAnimation.Stumble, "stumble" },
            { ClaraBodyAnimation.ChickenDance, "chicken dance" },
            { ClaraBodyAnimation.MarschinoStep, "maraschino step" },
            { ClaraBodyAnimation.HipHop1, "hip hop" },
            { ClaraBodyAnimation.HipHop2, "hip hop (variant 2)" },
            { ClaraBodyAnimation.HipHop3, "hip hop (variant 3)" },
            { ClaraBodyAnimation.RumbaDance, "rumba" },
            { ClaraBodyAnimation.SambaDance, "samba" },
            { ClaraBodyAnimation.TwistDance, "twist" },
            { ClaraBodyAnimation.Hello, "hello" },
            { ClaraBodyAnimation.Thumb, "thumbs up" },
            { ClaraBodyAnimation.Win, "win" },
            { ClaraBodyAnimation.Laught, "laughing" },
            { ClaraBodyAnimation.LookingFor, "looking around" },
            { ClaraBodyAnimation.Dance0, "dance" },
            { ClaraBodyAnimation.Dance1, "dance (variant 2)" },
            { ClaraBodyAnimation.Jump, "jump" },
        };

        /// <summary>
        /// One queued step: either an animation to play or, when IsWait is set, a pause whose only
        /// meaningful field is Duration.
        /// </summary>
        private struct AnimationQueueItem
        {
            public ClaraBodyAnimation Animation;
            /// <summary>
            /// Seconds for loops and waits; values of zero or below fall back to the defaults at
            /// play time. One-shot playback does not read it.
            /// </summary>
            public float Duration;
            public bool IsWait;
            /// <summary>
            /// Captured from the controller when queued, and decides whether playback waits a fixed
            /// time or until the clip reports it has ended.
            /// </summary>
            public bool IsLoop;
        }

        /// <summary>
        /// Drained front to back by ProcessQueue; calls that arrive mid-run are appended and played
        /// in the same run.
        /// </summary>
        private readonly Queue<AnimationQueueItem> queue = new Queue<AnimationQueueItem>();

        /// <summary>
        /// Guards EnsureProcessorRunning so only one processor coroutine drains the queue at a
        /// time.
        /// </summary>
        private bool isProcessing = false;
        private Coroutine processorCoroutine;

        // Track currently playing animation so we can report it to the LLM
        private bool currentAnimationIsLoop = false;

        // Store/restore idle suppression around queue processing
        private bool wasIdleSuppressed = false;

        // Queue state tracking for function descriptions
        private ClaraBodyAnimation? currentQueuedAnimation = null;
        /// <summary>
        /// True only while ProcessAnimation is playing an item; waits and idle time clear it, and
        /// GetAnimationStateContext checks it first.
        /// </summary>
        private bool isPlayingFromQueue = false;

        // Default durations
        private const float DefaultLoopDuration = 10f;
        private const float DefaultWaitDuration = 2f;
        /// <summary>
        /// Upper bound on waiting for a one-shot clip to report its end, so a clip that never
        /// signals cannot stall the queue.
        /// </summary>
        private const float OneShotFallbackMaxDuration = 10f;

        /// <summary>
        /// Looks for the controller on this object, then in children, then in parents, then
        /// anywhere in the scene, stopping at the first hit.
        /// </summary>
        private void Awake()
        {
            if (animationController == null)
            {
                animationController = GetComponent<ClaraAnimationController>();
            }
            if (animationController == null)
            {
                animationController = GetComponentInChildren<ClaraAnimationController>();
            }
            if (animationController == null)
            {
                animationController = GetComponentInParent<ClaraAnimationController>();
            }
            if (animationController == null)
            {
                animationController = FindObjectOfType<ClaraAnimationController>();
            }

            if (animationController == null)
            {
                Debug.LogError("[ClaraAnimationQueueController] No ClaraAnimationController found! Animation functions will not work.");
            }
        }

        /// <summary>
        /// Components under a ClaraGhost neither register functions nor stop animations on enable
        /// or disable.
        /// </summary>
        private bool IsGhostProxy => GetComponentInParent<Networking.ClaraGhost>() != null;

        private void OnEnable()
        {
            if (IsGhostProxy) return;

            // The executor singleton may not exist yet at this point, so registration is retried
            // once a frame later.
            if (!RegisterAnimationFunctions())
            {
                StartCoroutine(RegisterFunctionsDelayed());
            }
        }

        private void OnDisable()
        {
            if (IsGhostProxy) return;

            // Discards pending items before the handlers are removed, so nothing keeps playing
            // from a disabled component.
            StopAnimation();

            var executor = ClaraFunctionExecutor.Instance;
            if (executor == null) return;

            // Each handler is removed with the same delegate it was registered with; unregistered
            // becomes true if any of the three removals reports success.
            bool unregistered = executor.UnregisterFunction("animate", HandleAnimate);
            unregistered |= executor.UnregisterFunction("animation_wait", HandleAnimationWait);
            unregistered |= executor.UnregisterFunction("stop_animation", HandleStopAnimation);
            if (unregistered)
            {
                // Hands the three functions to the first other enabled, non-ghost queue controller
                // found, so animation calls keep working after this one goes away.
                foreach (var controller in FindObjectsOfType<ClaraAnimationQueueController>())
                {
                    if (controller != this && controller.isActiveAndEnabled && !controller.IsGhostProxy)
                    {
                        controller.RegisterAnimationFunctions();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when no executor instance exists; OnEnable and the delayed retry use
        /// that result.
        /// </summary>
        private bool RegisterAnimationFunctions()
        {
            var executor = ClaraFunctionExecutor.Instance;
            if (executor == null) return false;

            executor.RegisterFunction("animate", HandleAnimate);
            executor.RegisterFunction("animation_wait", HandleAnimationWait);
            executor.RegisterFunction("stop_animation", HandleStopAnimation);

            Log("Registered animation functions with ClaraFunctionExecutor");
            return true;
        }

        private IEnumerator RegisterFunctionsDelayed()
        {
            // Waiting one frame gives the executor a chance to appear before the single retry.
            yield return null;

            if (!RegisterAnimationFunctions())
            {
                Debug.LogWarning("[ClaraAnimationQueueController] ClaraFunctionExecutor not found. Animation functions will not work.");
            }
        }

        // MARK: - Function Handlers

        private void HandleAnimate(ClaraFunctionCall function)
        {
            // A missing or empty name, a null controller, or an unresolved name each log and drop
            // the call without queuing anything.
            string animName = function.GetParameter("name", (string)null);
            if (string.IsNullOrEmpty(animName))
            {
                Debug.LogWarning("[ClaraAnimationQueueController] animate: missing 'name' parameter");
                return;
            }

            if (animationController == null)
            {
                Debug.LogError("[ClaraAnimationQueueController] animate: animationController is null!");
                return;
            }

            if (!TryResolveAnimation(animName, out ClaraBodyAnimation anim))
            {
                Debug.LogWarning($"[ClaraAnimationQueueController] animate: unknown animation '{animName}'");
                return;
            }

            // Loops default to 10 seconds; one-shots default to -1, which playback never reads
            // because it waits for the clip to finish. Example: "samba" with no duration, reported
            // as a loop, queues a 10 second item.
            bool isLoop = animationController.IsLoopAnimation(anim);
            float defaultDuration = isLoop ? DefaultLoopDuration : -1f;
            float duration = function.GetParameterFloat("duration", defaultDuration);

            Log($"Queuing animation: {anim} (loop={isLoop}, duration={duration})");

            queue.Enqueue(new AnimationQueueItem
            {
                Animation = anim,
                Duration = duration,
                IsWait = false,
                IsLoop = isLoop,
            });

            // Starts the processor only if it is not already draining; otherwise the item waits
            // its turn.
            EnsureProcessorRunning();
        }

        private void HandleAnimationWait(ClaraFunctionCall function)
        {
            // Waits share the queue with animations, so animate, wait, animate plays two
            // animations with a pause between them rather than overlapping.
            float duration = function.GetParameterFloat("duration", DefaultWaitDuration);

            Log($"Queuing animation wait: {duration}s");

            queue.Enqueue(new AnimationQueueItem
            {
                Duration = duration,
                IsWait = true,
            });

            EnsureProcessorRunning();
        }

        private void HandleStopAnimation(ClaraFunctionCall function)
        {
            Log("Stop animation requested");
            // Takes no parameters; it cancels the current item and discards everything queued.
            StopAnimation();
        }

        // MARK: - Queue Processor

        private void EnsureProcessorRunning()
        {
            if (!isProcessing)
            {
                // Unity runs the coroutine up to its first yield before StartCoroutine returns, so
                // isProcessing is already true afterwards and a second call in the same frame does
                // not start another processor.
                processorCoroutine = StartCoroutine(ProcessQueue());
            }
        }

        private IEnumerator ProcessQueue()
        {
            isProcessing = true;

            // Store and enable idle suppression during queue processing
            wasIdleSuppressed = animationController.SuppressIdleAnimations;
            // The prior value is saved so FinishProcessing and StopAnimation can put it back
            // rather than forcing it off.
            animationController.SuppressIdleAnimations = true;

            // Count is rechecked after every item, so items enqueued during playback extend the
            // current run.
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();

                if (item.IsWait)
                {
                    // Yielding the nested enumerator makes the processor wait until that item
                    // finishes before dequeuing the next.
                    yield return ProcessWait(item);
                }
                else
                {
                    yield return ProcessAnimation(item);
                }
            }

            // Reached only when the queue empties; StopAnimation does its own cleanup when it
            // cancels the run, because this line is then never reached.
            FinishProcessing();
        }

        private IEnumerator ProcessAnimation(AnimationQueueItem item)
        {
            currentQueuedAnimation = item.Animation;
            isPlayingFromQueue = true;
            currentAnimationIsLoop = item.IsLoop;

            // Protect custom animation from idle broadcasts
            animationController.SetCustomAnimationOverride(true);
            // The override is set before playing so idle broadcasts cannot replace the clip; a
            // preceding wait item turns it off, which is why each animation sets it again.
            animationController.PlayBodyAnimation(item.Animation);

            // Loops have no natural end, so they run for a fixed time: a duration of 0 or -5
            // becomes 10 seconds, while 4 stays 4.
            if (item.IsLoop)
            {
                // Loop animation: wait for specified duration, then transition to idle
                float loopDuration = item.Duration > 0 ? item.Duration : DefaultLoopDuration;
                Log($"Playing loop animation {item.Animation} for {loopDuration}s");

                yield return new WaitForSeconds(loopDuration);

                // Transition to idle before releasing override to prevent visible clip change
                animationController.PlayBodyAnimation(ClaraBodyAnimation.Reset);
            }
            else
            {
                // One-shot animation: wait until the custom animation has ended or safety timeout
                animationController.ResetCustomAnimationEnded();
                float elapsed = 0f;

                // ResetCustomAnimationEnded clears any end flag left by an earlier clip, so this
                // loop waits on the new one; adding deltaTime each frame bounds the wait at
                // roughly 10 seconds.
                while (!animationController.CustomAnimationEnded && elapsed < OneShotFallbackMaxDuration)
                {
                    yield return null;
                    elapsed += Time.deltaTime;
                }

                Log($"One-shot {item.Animation} finished after {elapsed:F2}s");
            }

            // Cleared after every item, so the state context stops reporting it whether a wait,
            // another animation or nothing follows.
            currentQueuedAnimation = null;
            isPlayingFromQueue = false;
            currentAnimationIsLoop = false;
        }

        private IEnumerator ProcessWait(AnimationQueueItem item)
        {
            // Same fallback rule as loops: a duration of 0 or below becomes 2 seconds.
            float duration = item.Duration > 0 ? item.Duration : DefaultWaitDuration;

            Log($"Animation wait: {duration}s (talking animation resumes if speaking)");

            // During a wait the context reports the controller's own state rather than a queued
            // animation.
            currentQueuedAnimation = null;
            isPlayingFromQueue = false;

            // Release override during the wait.
            animationController.SetCustomAnimationOverride(false);

            yield return new WaitForSeconds(duration);
        }

        /// <summary>
        /// Returns the controller to how ProcessQueue found it: override off and idle suppression
        /// back to its saved value.
        /// </summary>
        private void FinishProcessing()
        {
            isProcessing = false;
            processorCoroutine = null;

            // Clear queue state
            currentQueuedAnimation = null;
            isPlayingFromQueue = false;
            currentAnimationIsLoop = false;

            // Release idle animation override
            animationController.SetCustomAnimationOverride(false);

            // Restore idle suppression to its prior state
            animationController.SuppressIdleAnimations = wasIdleSuppressed;

            Log("Animation queue finished");
        }

        /// <summary>
        /// Stop animation and clear the queue entirely.
        /// </summary>
        public void StopAnimation()
        {
            // Pending items are discarded first, then the running coroutine is stopped where it
            // is, which skips FinishProcessing.
            queue.Clear();

            if (processorCoroutine != null)
            {
                StopCoroutine(processorCoroutine);
                processorCoroutine = null;
            }

            // Reset is played only when a run was active, so stopping while idle does not
            // interrupt an animation started elsewhere.
            if (isProcessing)
            {
                // Snap back to idle before clearing the override
                animationController.PlayBodyAnimation(ClaraBodyAnimation.Reset);
            }

            isProcessing = false;

            // Clear queue state
            currentQueuedAnimation = null;
            isPlayingFromQueue = false;
            currentAnimationIsLoop = false;

            // Repeats FinishProcessing's restoration, since a stopped coroutine never reaches it.
            animationController.SetCustomAnimationOverride(false);
            animationController.SuppressIdleAnimations = wasIdleSuppressed;

            Log("Animation stopped and queue cleared");
        }

        // MARK: - Function Descriptions

        /// <summary>
        /// Get context string describing current animation state for LLM context.
        /// Covers locally queued animations, otherwise playing animations, and idle state.
        /// </summary>
        public string GetAnimationStateContext()
        {
            var sb = new StringBuilder();

            // Three cases in order: a queued animation this component started, any animation the
            // controller reports as playing, or plain idle.
            if (isPlayingFromQueue && currentQueuedAnimation.HasValue)
            {
                // Clara is playing a queued animation she initiated
                string name = GetDisplayName(currentQueuedAnimation.Value);
                bool isLoop = animationController.IsLoopAnimation(currentQueuedAnimation.Value);

                sb.Append("You are currently playing: " + name);
                sb.Append(isLoop ? " (dance, queued)" : " (gesture, queued)");

                // The playing item was already dequeued, so this counts only what follows, wait
                // items included. Example: three animate calls with the first playing gives ". 2
                // more animation(s) queued."
                int remaining = queue.Count;
                if (remaining > 0)
                {
                    sb.Append($". {remaining} more animation(s) queued.");
                }
            }
            else if (animationController.CurrentPlayingAnimation != null)
            {
                // Another source has set the current animation
                var current = animationController.CurrentPlayingAnimation.Value;
                string name = GetDisplayName(current);
                bool isLoop = animationController.IsLoopAnimation(current);

                sb.Append("You are currently playing: " + name);
                sb.Append(isLoop ? " (dance, idle animation)" : " (gesture, idle animation)");
            }
            else
            {
                sb.Append("You are in your normal idle/talking state.");
            }

            // Append last played animation for conversational recall
            if (animationController.LastPlayedAnimation.HasValue)
            {
                float secondsAgo = Time.time - animationController.LastPlayedAnimationTime;
                string lastName = GetDisplayName(animationController.LastPlayedAnimation.Value);

                // Older animations are left out. Example: 45.6 seconds ago appends "(46 seconds
                // ago)", while 130 seconds ago appends nothing.
                if (secondsAgo < 120f)
                {
                    int rounded = Mathf.RoundToInt(secondsAgo);
                    sb.Append($" Your last animation was: {lastName} ({rounded} seconds ago).");
                }
            }

            return sb.ToString();
        }

        // MARK: - Animation Resolution

        /// <summary>
        /// Resolve an animation name string to a ClaraBodyAnimation using explicit
        /// friendly mappings first, then falling back to enum parsing.
        /// </summary>
        private bool TryResolveAnimation(string name, out ClaraBodyAnimation animation)
        {
            // Friendly names are checked first, so "wave2" resolves to Wave1 and "head_shake" to
            // HeadShake. Lookups ignore case.
            if (AnimationNameMap.TryGetValue(name, out animation))
            {
                return true;
            }

            // Enum names not covered by the map, such as Jump or Dance0, resolve here. Because the
            // case-insensitive map is checked first, "Wave2" resolves to Wave1 rather than the
            // enum member Wave2.
            if (Enum.TryParse<ClaraBodyAnimation>(name, ignoreCase: true, out animation))
            {
                return true;
            }

            // Resets the out value so a failed lookup leaves the enum default.
            animation = default(ClaraBodyAnimation);
            return false;
        }

        /// <summary>
        /// Get a friendly display name for an animation.
        /// </summary>
        public static string GetDisplayName(ClaraBodyAnimation animation)
        {
            // Unmapped values such as Reset fall back to the enum name; several values share one
            // label, for example ThumbsUp, ThumbsUp2 and Thumb all read "thumbs up".
            return AnimationDisplayNames.TryGetValue(animation, out string name) ? name : animation.ToString();
        }

        private void Log(string message)
        {
            // Messages are written only when debugMode is set in the Inspector; warnings and
            // errors elsewhere are logged directly and ignore this flag.
            if (debugMode)
            {
                Debug.Log($"[ClaraAnimationQueueController] {message}");
            }
        }
    }
}
