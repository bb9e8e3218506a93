using System;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Unlike scripted speech there is no rate limit here; the text is spoken as given.
    /// </summary>
    public interface IClaraManualSpeechTarget
    {
        /// <summary>Sends the request onward; the host is responsible for surfacing its own toasts/errors; the SDK side wires optional UI events on top (chat bubble, OnStarted/OnComplete/OnError).</summary>
        void DeliverManualSpeech(ClaraManualSpeechRequest request);
    }


    /// <summary>
    /// Request handed to IClaraManualSpeechTarget.DeliverManualSpeech. Deliberately free of Unity-Clara
    /// platform types so the SDK-side implementation can build a pure TTS/chat payload.
    /// </summary>
    public class ClaraManualSpeechRequest
    {
        /// <summary>
        /// The callbacks may be null; they are optional hooks.
        /// </summary>
        public string Text;
        public System.Action OnStarted;
        public System.Action OnComplete;
        public System.Action<string> OnError;

        /// <summary>Whether the text becomes part of the LLM conversation history. This defaults to true. When false, Clara says exactly this text without turning it into an LLM context.</summary>
        public bool AppendToHistory = true;

        /// <summary>Whether a bubble is shown alongside the avatar. Disable this when the consumer owns the text channel (e.g. a dialog list already displaying the speakers text). Only effective in the non-history (AppendToHistory=false) path.</summary>
        public bool ShowBubble = true;
    }
}
