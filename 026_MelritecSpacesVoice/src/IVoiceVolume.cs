/*
 * Read-only contract pairing a locality flag with a normalized volume value.
 */
namespace Melritec.Spaces.Voice {
    public interface IVoiceVolume
    {
        bool IsLocal { get; }
        float NormalizedVolume { get; }
    }
}
