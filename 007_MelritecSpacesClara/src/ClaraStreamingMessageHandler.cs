using System.Collections.Generic;
using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Writes one streamed Clara reply into its chat bubble and routes the inline function calls
    /// found in it. Markup is stripped from the displayed text by a single streaming parser.
    /// trigger_event calls follow their trigger's timing (instant, speech position or end of
    /// speech); every other call is held until TTS reports the speech mark for its raw text.
    /// Calls still held when speech ends are run by FlushEndOfSpeechCalls.
    /// </summary>
    internal sealed class ClaraStreamingMessageHandler
    {
        private readonly ClaraChatUI chatUI;
        private readonly IClaraFunctionExecutor functionExecutor;
        private readonly bool debugMode;
        private readonly ClaraFunctionParser parser;

        private ClaraChatMessageUI bubble;
        private readonly List<ClaraFunctionCall> speechSyncedCalls = new List<ClaraFunctionCall>();
        private readonly List<ClaraFunctionCall> endOfSpeechCalls = new List<ClaraFunctionCall>();
        // Raw calls whose speech mark fired before their text arrived; the text occurrence is then
        // not run a second time.
        private readonly List<string> dispatchedAhead = new List<string>();
        // Raw calls run at once or held for the end of speech; a speech mark for them is ignored.
        private readonly List<string> notSpeechSynced = new List<string>();

        public bool IsStreaming { get; private set; }

        public ClaraStreamingMessageHandler(ClaraChatUI chatUI, IClaraFunctionExecutor functionExecutor, bool debugMode)
        {
            this.chatUI = chatUI;
            this.functionExecutor = functionExecutor;
            this.debugMode = debugMode;
            parser = new ClaraFunctionParser(debugMode);
        }

        public void BeginStream()
        {
            Reset();
            IsStreaming = true;
        }

        public void AttachBubble(ClaraChatMessageUI bubble)
        {
            this.bubble = bubble;
        }

        /// <summary>Parses one token, appends its display text to the bubble and returns that text.</summary>
        public string AppendLocalToken(string token)
        {
            var result = parser.ParseStreamingChunk(token);
            if (!string.IsNullOrEmpty(result.DisplayText) && bubble != null)
            {
                bubble.AppendText(result.DisplayText);
                chatUI?.ScrollToBottom();
            }
            foreach (var call in result.Functions)
            {
                Route(call);
            }
            return result.DisplayText;
        }

        /// <summary>Closes the current bubble on a message end; the stream itself goes on.</summary>
        public void FlushAndResetForContinuation()
        {
            CloseBubble();
            parser.Reset();
        }

        /// <summary>Closes the bubble and returns the full reply with the markup removed.</summary>
        public string FinalizeLocalResponse(string fullResponse)
        {
            CloseBubble();
            parser.Reset();
            IsStreaming = false;
            return parser.ParseComplete(fullResponse).DisplayText;
        }

        public void FlushEndOfSpeechCalls()
        {
            // Speech-synced calls whose mark never came (no TTS, muted, skipped) run before the
            // end-of-speech ones, in the order they were written.
            var calls = new List<ClaraFunctionCall>(speechSyncedCalls);
            calls.AddRange(endOfSpeechCalls);
            speechSyncedCalls.Clear();
            endOfSpeechCalls.Clear();
            dispatchedAhead.Clear();
            notSpeechSynced.Clear();
            foreach (var call in calls)
            {
                Execute(call);
            }
        }

        /// <summary>Ends the stream after an error or a limit; held calls are dropped.</summary>
        public void EndStream()
        {
            CloseBubble();
            parser.Reset();
            IsStreaming = false;
            DropCalls();
        }

        public void Reset()
        {
            parser.Reset();
            bubble = null;
            IsStreaming = false;
            DropCalls();
        }

        public string StripFunctionCalls(string content)
        {
            return parser.ParseComplete(content).DisplayText;
        }

        public void OnSpeechSyncedCallScheduled(string rawCall)
        {
            Log($"Speech mark scheduled for {rawCall}");
        }

        /// <summary>Runs the held call whose raw text matches the speech mark that has been reached.</summary>
        public void DispatchSpeechSyncedCall(string rawCall)
        {
            if (string.IsNullOrEmpty(rawCall))
            {
                return;
            }
            int index = speechSyncedCalls.FindIndex(c => c.RawText == rawCall);
            if (index >= 0)
            {
                var call = speechSyncedCalls[index];
                speechSyncedCalls.RemoveAt(index);
                Execute(call);
                return;
            }
            if (notSpeechSynced.Remove(rawCall))
            {
                return;
            }
            // The mark came before the call's text (or the text is streamed elsewhere): the call is
            // read from the mark itself.
            dispatchedAhead.Add(rawCall);
            foreach (var call in parser.ParseComplete(rawCall).Functions)
            {
                Execute(call);
            }
        }

        private void Route(ClaraFunctionCall call)
        {
            // recall_context is ClaraAIService's own: it reads the key from the full reply and asks again.
            if (dispatchedAhead.Remove(call.RawText) || call.FunctionName == "recall_context")
            {
                return;
            }
            var timing = ClaraEventTriggerTiming.SpeechPosition;
            if (call.FunctionName == ClaraFunctionNames.TriggerEvent)
            {
                string target = call.GetParameter("target");
                foreach (var trigger in ClaraEventTrigger.ActiveTriggers)
                {
                    if (trigger != null && trigger.TargetId == target)
                    {
                        timing = trigger.TriggerTiming;
                        break;
                    }
                }
            }
            if (timing != ClaraEventTriggerTiming.SpeechPosition)
            {
                notSpeechSynced.Add(call.RawText);
            }
            switch (timing)
            {
                case ClaraEventTriggerTiming.Instant:
                    Execute(call);
                    break;
                case ClaraEventTriggerTiming.EndOfSpeech:
                    endOfSpeechCalls.Add(call);
                    break;
                default:
                    speechSyncedCalls.Add(call);
                    break;
            }
        }

        private void Execute(ClaraFunctionCall call)
        {
            if (functionExecutor == null)
            {
                Log($"Function call not executed (no executor): {call.RawText}");
                return;
            }
            Log($"Executing {call.RawText}");
            functionExecutor.Execute(call);
        }

        private void CloseBubble()
        {
            if (bubble != null)
            {
                // A partial "[[" that never completed is shown as the plain text it was.
                string rest = parser.FlushBuffer();
                if (!string.IsNullOrEmpty(rest))
                {
                    bubble.AppendText(rest);
                }
                bubble.TrimTrailingWhitespace();
            }
            bubble = null;
        }

        private void DropCalls()
        {
            speechSyncedCalls.Clear();
            endOfSpeechCalls.Clear();
            dispatchedAhead.Clear();
            notSpeechSynced.Clear();
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[{nameof(ClaraStreamingMessageHandler)}] {message}");
            }
        }
    }
}
