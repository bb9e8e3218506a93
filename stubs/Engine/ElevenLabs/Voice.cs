// Stand-in for the ElevenLabs Unity package's voice, a type only the TTS voice profile names.
namespace ElevenLabs.Voices
{
    [System.Serializable]
    public partial class Voice { }
}
