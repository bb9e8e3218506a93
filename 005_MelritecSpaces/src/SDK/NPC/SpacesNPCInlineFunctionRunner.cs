/*
 * Strips inline [[name: key=value, ...]] calls out of streamed NPC text and runs them against
 * scene event triggers. ProcessToken keeps incomplete markup in a shared buffer between calls,
 * returns only the plain text, and passes each complete call to ExecuteOrQueue. A trigger_event
 * either fires through a one-at-a-time coroutine queue that it shares with waits, or is held. Held
 * triggers fire when a playback mark with the same raw call text comes due, or when
 * FlushEndOfSpeech is called. Cancel stops queued work and mark timers, drops held triggers and
 * buffered text, and detaches from the playback queue's sentence event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>Handles inline <c>[[...]]</c> markup during NPC response streaming.
    /// Tokens are stitched into a rolling buffer; the buffer is scanned for <c>[[call]]</c>
    /// segments. Text outside brackets passes through unchanged. Events fire via
    /// <see cref="ClaraEventTrigger.Trigger(string)"/> according to the trigger's timing;
    /// immediate triggers and waits (e.g. <c>animation_wait: duration=X</c>) are queued
    /// as FIFO coroutines. Cancelled on interrupt via <see cref="Cancel"/>.</summary>
    internal sealed class SpacesNPCInlineFunctionRunner
    {
        /// <summary>
        /// Hosts every coroutine. When it is null, queued steps and mark timers are skipped, but
        /// held triggers still fire from FlushEndOfSpeech.
        /// </summary>
        private readonly MonoBehaviour coroutineRunner;
        /// <summary>
        /// Between ProcessToken calls, this holds only a trailing lone '[' or an unclosed [[ call,
        /// with its brackets.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// Steps run strictly in order, one at a time. worker is non-null only while ProcessQueue
        /// is draining them, which is how Enqueue decides whether to start it.
        /// </summary>
        private readonly Queue<IEnumerator> pending = new Queue<IEnumerator>();
        private Coroutine worker;
        private readonly string npcName;
        private readonly bool debugMode;

        // Deferred trigger_event calls.
        // SPEECH_SYNC triggers are held until the matching mark fires;
        // END_OF_SPEECH triggers wait until FlushEndOfSpeech is called.
        private struct DeferredTrigger
        {
            public string Target;
            public string Value;
            public string RawCallText; // original [[...]] text, for mark matching
        }

        /// <summary>
        /// Kept in parse order. Marks remove the first entry that matches, so two identical calls
        /// fire in sequence.
        /// </summary>
        private readonly List<DeferredTrigger> deferredSpeechSync = new List<DeferredTrigger>();
        private readonly List<DeferredTrigger> deferredEndOfSpeech = new List<DeferredTrigger>();
        /// <summary>
        /// Each timer started for a sentence's marks is recorded so Cancel can stop it. Only
        /// CancelMarkCoroutines empties this list.
        /// </summary>
        private readonly List<Coroutine> markCoroutines = new List<Coroutine>();

        // Optional reference to the playback queue for subscribing to sentence events.
        private readonly AudioPlaybackQueue playbackQueue;

        public SpacesNPCInlineFunctionRunner(MonoBehaviour coroutineRunner, string npcName, bool debugMode, AudioPlaybackQueue playbackQueue = null)
        {
            this.coroutineRunner = coroutineRunner;
            this.npcName = npcName;
            this.debugMode = debugMode;
            this.playbackQueue = playbackQueue;

            // This is the only place that subscribes, so once Cancel unsubscribes, marks are never
            // dispatched to this instance again.
            if (playbackQueue != null)
                playbackQueue.OnSentencePlaybackStartedWithMarks += HandleMarksOnPlayback;
        }

        /// <summary>
        /// Returns the displayable text for this token and executes any calls it completes. For
        /// example, "Hi [" returns "Hi " and keeps "[". A following "[wave]] there" completes
        /// "[[wave]]", runs it as an unknown function, and returns " there".
        /// </summary>
        public string ProcessToken(string token)
        {
            if (string.IsNullOrEmpty(token))
                return string.Empty;

            buffer.Append(token);
            string working = buffer.ToString();
            StringBuilder cleaned = new StringBuilder();

            while (true)
            {
                int openIdx = working.IndexOf("[[", StringComparison.Ordinal);
                if (openIdx < 0)
                {
                    // Hold back a trailing single '[' until the next token confirms or rejects.
                    if (working.Length > 0 && working[working.Length - 1] == '[')
                    {
                        cleaned.Append(working, 0, working.Length - 1);
                        working = "[";
                        break;
                    }
                    cleaned.Append(working);
                    working = string.Empty;
                    break;
                }

                cleaned.Append(working, 0, openIdx);

                // The search starts after the opener, so its brackets can't double as the closer.
                // "[[]]" yields an empty name, which is logged as unknown.
                int closeIdx = working.IndexOf("]]", openIdx + 2, StringComparison.Ordinal);
                if (closeIdx < 0)
                {
                    // Everything from the opener onward waits here, so later text is withheld
                    // until some token closes the call.
                    working = working.Substring(openIdx);
                    break;
                }

                string call = working.Substring(openIdx + 2, closeIdx - openIdx - 2);
                // Runs at parse time, before the surrounding text reaches the caller.
                ExecuteOrQueue(call);
                working = working.Substring(closeIdx + 2);
            }

            buffer.Clear();
            buffer.Append(working);
            return cleaned.ToString();
        }

        /// <summary>
        /// Returns buffered text as raw output, without executing it. For example, an unclosed
        /// "[[trigger_event: target=A" comes back verbatim with its brackets, and a lone "[" comes
        /// back as "[".
        /// </summary>
        public string Finalize()
        {
            string leftover = buffer.ToString();
            buffer.Clear();
            return leftover;
        }

        public void Cancel()
        {
            // After this, ProcessToken and Enqueue still work. New SpeechPosition triggers,
            // though, can only fire from FlushEndOfSpeech, because the mark subscription is gone.
            pending.Clear();
            if (worker != null && coroutineRunner != null)
            {
                coroutineRunner.StopCoroutine(worker);
                worker = null;
            }

            CancelMarkCoroutines();
            deferredSpeechSync.Clear();
            deferredEndOfSpeech.Clear();

            if (playbackQueue != null)
                playbackQueue.OnSentencePlaybackStartedWithMarks -= HandleMarksOnPlayback;

            buffer.Clear();
        }

        /// <summary>Called after all playback stops (final sentence finished or interrupted).
        /// Fires any trigger_event calls that were held for END_OF_SPEECH.</summary>
        public void FlushEndOfSpeech()
        {
            // Fire any SPEECH_SYNC calls that never found their mark (defensive).
            for (int i = 0; i < deferredSpeechSync.Count; i++)
                FireTrigger(deferredSpeechSync[i].Target, deferredSpeechSync[i].Value);
            deferredSpeechSync.Clear();

            // These fire synchronously on the caller, not through the queue, so pending
            // animation_wait steps don't delay them.
            for (int i = 0; i < deferredEndOfSpeech.Count; i++)
                FireTrigger(deferredEndOfSpeech[i].Target, deferredEndOfSpeech[i].Value);
            deferredEndOfSpeech.Clear();
        }

        private void CancelMarkCoroutines()
        {
            for (int i = 0; i < markCoroutines.Count; i++)
            {
                if (markCoroutines[i] != null && coroutineRunner != null)
                    coroutineRunner.StopCoroutine(markCoroutines[i]);
            }
            markCoroutines.Clear();
        }

        private void ExecuteOrQueue(string call)
        {
            // For "trigger_event: target=Door, value=1", the name is "trigger_event" and the args
            // are target="Door" and value="1". Function names are compared case-sensitively after
            // trimming.
            int colonIdx = call.IndexOf(':');
            string functionName = colonIdx < 0 ? call.Trim() : call.Substring(0, colonIdx).Trim();
            string paramStr = colonIdx < 0 ? string.Empty : call.Substring(colonIdx + 1);
            Dictionary<string, string> args = ParseParams(paramStr);

            switch (functionName)
            {
                case "trigger_event":
                {
                    string target = args.TryGetValue("target", out var t) ? t : null;
                    if (string.IsNullOrEmpty(target))
                    {
                        Log("trigger_event without target — ignored");
                        return;
                    }
                    string value = args.TryGetValue("value", out var v) ? v : null;

                    // This lookup only chooses the timing. FireTrigger resolves the target again
                    // when it fires, so a trigger that appears or disappears in between changes
                    // the result.
                    var trigger = FindActiveTrigger(target);
                    // A target that matches no active trigger yet is treated as SpeechPosition and
                    // held.
                    var timing = trigger != null ? trigger.TriggerTiming : ClaraEventTriggerTiming.SpeechPosition;

                    // Queue for immediate firing unless the trigger asks to be held.
                    string rawCallText = "[[" + call + "]]";
                    switch (timing)
                    {
                        case ClaraEventTriggerTiming.SpeechPosition:
                            // Defer — will fire when the matching mark is reached during playback.
                            deferredSpeechSync.Add(new DeferredTrigger
                            {
                                Target = target, Value = value, RawCallText = rawCallText
                            });
                            break;

                        case ClaraEventTriggerTiming.EndOfSpeech:
                            deferredEndOfSpeech.Add(new DeferredTrigger
                            {
                                Target = target, Value = value, RawCallText = rawCallText
                            });
                            break;

                        default:
                            // Any other timing fires in queue order, after any earlier queued
                            // waits finish.
                            Enqueue(FireTriggerCoroutine(target, value));
                            break;
                    }
                    break;
                }
                case "animation_wait":
                {
                    string durStr = args.TryGetValue("duration", out var d) ? d : null;
                    // The invariant culture requires a '.' decimal point. "duration=1,5" is split
                    // by ParseParams into "duration=1" and "5", so it waits 1 second.
                    if (!float.TryParse(durStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float duration)) break;
                    // The negated comparison rejects NaN as well as zero and negative durations.
                    if (!(duration > 0f)) break;
                    Enqueue(WaitCoroutine(duration));
                    break;
                }
                default:
                    Log("unknown inline function '" + functionName + "' — ignored");
                    break;
            }
        }

        // Resolves a scene trigger by exact TargetId, then normalized TargetId or
        // normalized EventName, then a fallback where the tokens of one name contain
        // all tokens of the other (closest token count wins).
        private static ClaraEventTrigger FindActiveTrigger(string targetId)
        {
            if (string.IsNullOrEmpty(targetId)) return null;

            var triggers = ClaraEventTrigger.ActiveTriggers;

            // Exact TargetId match comes first. Ties go to the earliest entry in ActiveTriggers
            // order.
            foreach (var t in triggers)
            {
                if (t != null && t.TargetId == targetId) return t;
            }

            string normTarget = NormalizeForMatch(targetId);
            foreach (var t in triggers)
            {
                if (t == null) continue;
                // "door_open" normalizes to "dooropen", so it matches an EventName of "Door Open".
                if (NormalizeForMatch(t.TargetId) == normTarget || NormalizeForMatch(t.EventName) == normTarget)
                    return t;
            }

            // A target with no letters or digits, such as "--", has no tokens and so gets no fuzzy
            // match.
            var targetTokens = Tokenize(targetId);
            if (targetTokens.Count == 0) return null;

            ClaraEventTrigger best = null;
            int bestDelta = int.MaxValue;
            foreach (var t in triggers)
            {
                if (t == null) continue;
                // Only EventName takes part in the token fallback, not TargetId.
                var eventTokens = Tokenize(t.EventName);
                if (eventTokens.Count == 0) continue;
                bool eventContainsTarget = ContainsAllTokens(eventTokens, targetTokens);
                bool targetContainsEvent = ContainsAllTokens(targetTokens, eventTokens);
                if (!eventContainsTarget && !targetContainsEvent) continue;

                // For the target "open door" ([open, door]) and the EventName "Open Front Door"
                // ([open, front, door]), the event contains the target, so delta is 1.
                int delta = Math.Abs(eventTokens.Count - targetTokens.Count);
                // The strict comparison keeps the earliest trigger when deltas tie.
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = t;
                }
            }
            return best;
        }

        /// <summary>
        /// Removes every character that isn't a letter or digit and lowercases with the invariant
        /// culture, so "Door_Open" and "door open" both become "dooropen".
        /// </summary>
        private static string NormalizeForMatch(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Splits on runs of characters that aren't letters or digits, so "Door-Open_2" becomes
        /// [door, open, 2].
        /// </summary>
        private static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(s)) return tokens;
            var current = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) current.Append(char.ToLowerInvariant(c));
                else if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>
        /// Checks membership only. Order and repeats are ignored, so [door, door] counts as
        /// contained in [door].
        /// </summary>
        private static bool ContainsAllTokens(List<string> haystack, List<string> needles)
        {
            foreach (var n in needles) if (!haystack.Contains(n)) return false;
            return true;
        }

        private void HandleMarksOnPlayback(string sentence, ClaraFunctionMark[] marks)
        {
            if (marks == null || marks.Length == 0 || coroutineRunner == null) return;

            // The sentence has started playing — start a timer for each mark.
            // When its time arrives, fire the matching deferred trigger.
            float sentenceStart = Time.unscaledTime;
            for (int i = 0; i < marks.Length; i++)
            {
                var mark = marks[i];
                var coroutine = coroutineRunner.StartCoroutine(
                    DispatchMarkAfterDelay(mark, sentenceStart));
                markCoroutines.Add(coroutine);
            }
        }

        private IEnumerator DispatchMarkAfterDelay(ClaraFunctionMark mark, float startTime)
        {
            // A zero or negative offset sets targetTime to the start time, so the loop never
            // yields and the trigger fires inside StartCoroutine. With a start of 10.0 and a mark
            // at 1.2, it fires on the first frame at or after 11.2.
            float targetTime = startTime + Mathf.Max(0f, mark.TimeSeconds);
            // Unscaled time means a changed Time.timeScale doesn't stretch or freeze mark timing.
            while (Time.unscaledTime < targetTime)
                yield return null;

            // Fire the first SPEECH_SYNC deferred trigger whose rawCallText matches this
            // mark's FunctionCall. Matching is by raw call text rather than position;
            // each mark fires at most one trigger to preserve sequence.
            for (int i = 0; i < deferredSpeechSync.Count; i++)
            {
                if (deferredSpeechSync[i].RawCallText == mark.FunctionCall)
                {
                    var dt = deferredSpeechSync[i];
                    // The entry is removed before firing, so another mark with identical text
                    // takes the next matching entry instead.
                    deferredSpeechSync.RemoveAt(i);
                    FireTrigger(dt.Target, dt.Value);
                    yield break;
                }
            }
        }

        private void FireTrigger(string target, string value)
        {
            var trigger = FindActiveTrigger(target);
            if (trigger == null)
            {
                Log("trigger_event target '" + target + "' not found among active triggers");
                return;
            }
            Log("firing trigger '" + target + "'" + (value != null ? " with value='" + value + "'" : ""));
            // value is null when the call had no value parameter.
            trigger.Trigger(value);
        }

        private void Enqueue(IEnumerator step)
        {
            // Without a host, the step is dropped instead of being queued.
            if (coroutineRunner == null) return;
            pending.Enqueue(step);
            if (worker == null) worker = coroutineRunner.StartCoroutine(ProcessQueue());
        }

        private IEnumerator ProcessQueue()
        {
            while (pending.Count > 0)
                yield return coroutineRunner.StartCoroutine(pending.Dequeue());
            // Cleared after the last step, so the next Enqueue starts a fresh worker.
            worker = null;
        }

        /// <summary>
        /// Wrapped as a coroutine so an immediate trigger takes its turn behind any queued waits.
        /// </summary>
        private IEnumerator FireTriggerCoroutine(string target, string value)
        {
            FireTrigger(target, value);
            yield break;
        }

        private static IEnumerator WaitCoroutine(float seconds)
        {
            // This wait uses scaled time, unlike mark timing, so Time.timeScale affects it.
            yield return new WaitForSeconds(seconds);
        }

        private static Dictionary<string, string> ParseParams(string paramStr)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(paramStr)) return result;

            // Values can't contain commas. Parts without '=' are skipped.
            string[] parts = paramStr.Split(',');
            foreach (string part in parts)
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                // Only the first '=' splits a part. Keys are case-sensitive, and a repeated key
                // keeps its last value, so "a=1, a=2" gives a="2".
                result[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return result;
        }

        private void Log(string message)
        {
            // Nothing is logged unless debugMode was set at construction.
            if (debugMode) Debug.Log("[SpacesNPCInlineFunctionRunner:" + npcName + "] " + message);
        }
    }
}
