// Stand-in for UnityEngine.ParticleSystem playback: Play and Stop switch whether it plays (no particles are simulated).
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        [System.NonSerialized] bool playing;
        public bool isPlaying => playing;
        public void Play() => playing = true;
        public void Stop() => playing = false;
    }
}
