namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// A component an author can point ClaraScriptedSpeech.TargetNpc at so scripted speech goes
    /// through that character's own AI service / TTS voice / conversation history
    /// instead of through Clara. The target owns vocalization (its TTS, its own chat display).
    /// </summary>
    public interface IClaraScriptedSpeechTarget
    {
        /// <summary>Speaks the scripted-speech instruction using this target's own configuration (AI service, voice, persona, history). Fire-and-forget; the target handles display and errors.</summary>
        void DeliverScriptedSpeech(ClaraScriptedSpeechRequest request);
    }
}
