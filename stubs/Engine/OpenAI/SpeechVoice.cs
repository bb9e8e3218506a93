// Stand-in for the OpenAI Unity package's speech voice, a type only the TTS voice profile names.
namespace OpenAI.Audio
{
    public enum SpeechVoice { }
}
