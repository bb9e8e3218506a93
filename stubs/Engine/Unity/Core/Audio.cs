// Stand-in for Unity audio: AudioClip holds samples, AudioSource plays a clip for its length in game time,
// Microphone is a device that records silence unless Microphone.SourceWavPath (or SPACES_MIC_WAV) names a WAV file.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioVelocityUpdateMode { Auto = 0, Fixed = 1, Dynamic = 2 }
    public enum FFTWindow { Rectangular = 0, Triangle = 1, Hamming = 2, Hanning = 3, Blackman = 4, BlackmanHarris = 5 }
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

    public sealed partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        [SerializeField] internal float[] m_Data = new float[0];
        [SerializeField] int m_Samples, m_Channels = 1, m_Frequency = 44100;
        PCMReaderCallback m_Reader;

        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (channels < 1) throw new ArgumentException("Number of channels passed to AudioClip.Create() must be greater than 0");
            if (lengthSamples < 1) throw new ArgumentException("Length of created clip must be larger than 0");
            if (frequency < 1) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var c = new AudioClip { m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency, m_Data = new float[lengthSamples * channels], m_Reader = pcmreadercallback };
            c.name = name;
            // The reader callback fills the whole clip once here, and stream is ignored, whereas
            // Unity calls the callback again as a streamed clip plays.
            if (pcmreadercallback != null) pcmreadercallback(c.m_Data);
            Engine.AssetCreated(c);
            return c;
        }

        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public float length => m_Frequency == 0 ? 0 : (float)m_Samples / m_Frequency;
        /// <summary>
        /// Unlike Unity, clips never load or fail here: loadState is always Loaded, and
        /// LoadAudioData and UnloadAudioData do nothing but return true.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public bool ambisonic => false;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        /// <summary>Reads interleaved samples from offsetSamples, wrapping round the end of the clip as Unity does.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            int start = ((offsetSamples % m_Samples) + m_Samples) % m_Samples * m_Channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (m_Data.Length == 0) return false;
            int start = ((offsetSamples % m_Samples) + m_Samples) % m_Samples * m_Channels;
            for (int i = 0; i < data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    [RequireComponent(typeof(Transform))]
    public sealed partial class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_Clip;
        [SerializeField] float m_Volume = 1f;
        [SerializeField] float m_Pitch = 1f;
        [SerializeField] bool m_Loop;
        [SerializeField] bool m_Mute;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] float m_SpatialBlend;
        [SerializeField] float m_MinDistance = 1f;
        [SerializeField] float m_MaxDistance = 500f;
        [SerializeField] AudioRolloffMode m_RolloffMode;
        [SerializeField] Audio.AudioMixerGroup m_Output;
        bool m_Playing, m_Paused;
        double m_StartTime, m_PausedAt;
        readonly List<(AudioClip clip, double end)> m_OneShots = new List<(AudioClip, double)>();

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool mute { get => m_Mute; set => m_Mute = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = value; }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = value; }
        public AudioRolloffMode rolloffMode { get => m_RolloffMode; set => m_RolloffMode = value; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_Output; set => m_Output = value; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float reverbZoneMix { get; set; } = 1f;
        public bool spatialize { get; set; }
        public bool bypassEffects { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }

        /// <summary>
        /// Playback position is measured on Time.timeAsDouble, which is game time, while Unity
        /// plays audio on its own clock. Changing Time.timeScale therefore speeds up or slows down
        /// playback here. For example, a 2 s clip at timeScale 0.5 stops after 4 real seconds.
        /// </summary>
        double Elapsed => m_Paused ? m_PausedAt - m_StartTime : Time.timeAsDouble - m_StartTime;
        public float time
        {
            get
            {
                if (!m_Playing || m_Clip == null) return 0f;
                double t = Elapsed * Math.Abs(m_Pitch);
                return (float)(m_Loop && m_Clip.length > 0 ? t % m_Clip.length : Math.Min(t, m_Clip.length));
            }
            set { m_StartTime = Time.timeAsDouble - value / Math.Max(0.0001, Math.Abs(m_Pitch)); }
        }
        public int timeSamples { get => m_Clip == null ? 0 : (int)(time * m_Clip.frequency); set { if (m_Clip != null) time = (float)value / m_Clip.frequency; } }
        /// <summary>Playing while the clip has time left (or loops), and while one-shots last.</summary>
        public bool isPlaying
        {
            get
            {
                if (!IsAlive(this)) return false;
                m_OneShots.RemoveAll(s => s.end <= Time.timeAsDouble);
                if (m_OneShots.Count > 0) return true;
                if (!m_Playing || m_Paused || m_Clip == null) return false;
                if (m_Loop) return true;
                if (Elapsed * Math.Abs(m_Pitch) >= m_Clip.length) { m_Playing = false; return false; }
                return true;
            }
        }
        public bool isVirtual => false;

        internal override void EngineEnable() { if (m_PlayOnAwake && m_Clip != null && !m_Playing) Play(); }
        internal override void EngineDisable() { m_Playing = false; m_OneShots.Clear(); }

        public void Play() { m_Playing = m_Clip != null; m_Paused = false; m_StartTime = Time.timeAsDouble; }
        public void Play(ulong delay) => PlayDelayed(delay / 44100f);
        public void PlayDelayed(float delay) { Play(); m_StartTime = Time.timeAsDouble + delay; }
        public void PlayScheduled(double time) { Play(); m_StartTime = time; }
        /// <summary>
        /// Ignored here: Unity stops the source at the given time, but this source still plays to
        /// the end of its clip.
        /// </summary>
        public void SetScheduledEndTime(double time) { }
        public void Stop() { m_Playing = false; m_Paused = false; m_OneShots.Clear(); }
        public void Pause() { if (m_Playing && !m_Paused) { m_Paused = true; m_PausedAt = Time.timeAsDouble; } }
        public void UnPause() { if (m_Paused) { m_StartTime += Time.timeAsDouble - m_PausedAt; m_Paused = false; } }
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            m_OneShots.Add((clip, Time.timeAsDouble + clip.length / Math.Max(0.0001, Math.Abs(m_Pitch))));
            LastOneShot = clip;
        }
        /// <summary>The last clip given to PlayOneShot (what a listener would have heard).</summary>
        public AudioClip LastOneShot { get; private set; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.spatialBlend = 1f;
            s.Play();
            Destroy(go, clip.length);
        }
        /// <summary>The samples the source is playing now (the clip's data at the current position).</summary>
        public void GetOutputData(float[] samples, int channel)
        {
            if (!isPlaying || m_Clip == null) { Array.Clear(samples, 0, samples.Length); return; }
            var buffer = new float[samples.Length * m_Clip.channels];
            m_Clip.GetData(buffer, timeSamples);
            for (int i = 0; i < samples.Length; i++) samples[i] = buffer[i * m_Clip.channels + Math.Min(channel, m_Clip.channels - 1)] * (m_Mute ? 0 : m_Volume);
        }
        /// <summary>
        /// Unlike Unity, which runs an FFT over the output, this always returns zeros whatever the
        /// window.
        /// </summary>
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) => Array.Clear(samples, 0, samples.Length);
    }

    public static partial class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        /// <summary>
        /// Follows unscaled game time here, while Unity reads the audio hardware clock;
        /// GetDSPBufferSize below also gives fixed values.
        /// </summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
        public static AudioSpeakerMode speakerMode { get; set; } = AudioSpeakerMode.Stereo;
        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers) { bufferLength = 1024; numBuffers = 4; }
    }

    public static partial class Microphone
    {
        /// <summary>A 16-bit PCM WAV file the stand-in device "hears"; silence when null.</summary>
        public static string SourceWavPath = Environment.GetEnvironmentVariable("SPACES_MIC_WAV");
        public const string DeviceName = "Stand-in Microphone";

        sealed class Recording { public AudioClip clip; public bool loop; public double start; public int written; public float[] source; public int sourceRate; }
        static readonly Dictionary<string, Recording> recordings = new Dictionary<string, Recording>();

        static Microphone()
        {
            Engine.EarlyUpdate += Feed;
            Engine.Resetting += () => recordings.Clear();
        }

        public static string[] devices => new[] { DeviceName };
        static string Key(string deviceName) => string.IsNullOrEmpty(deviceName) ? DeviceName : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string key = Key(deviceName);
            if (key != DeviceName) return null;
            var r = new Recording { loop = loop, start = Time.unscaledTimeAsDouble, clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec * frequency), 1, frequency, false) };
            // Unlike a real device, the input is read once at Start from the WAV file, and only
            // the first channel of each frame is kept. With no file, or with one that is not
            // 16-bit, the clip records silence.
            if (!string.IsNullOrEmpty(SourceWavPath) && File.Exists(SourceWavPath)) r.source = Wav.ReadMono(File.ReadAllBytes(SourceWavPath), out r.sourceRate);
            recordings[key] = r;
            return r.clip;
        }
        public static void End(string deviceName) => recordings.Remove(Key(deviceName));
        public static bool IsRecording(string deviceName) => recordings.ContainsKey(Key(deviceName));
        public static int GetPosition(string deviceName)
        {
            if (!recordings.TryGetValue(Key(deviceName), out var r)) return 0;
            long total = Total(r);
            return r.loop ? (int)(total % r.clip.samples) : (int)Math.Min(total, r.clip.samples);
        }
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        static long Total(Recording r) => (long)((Time.unscaledTimeAsDouble - r.start) * r.clip.frequency);

        /// <summary>Writes what the device heard since the last frame into the recording clip.</summary>
        static void Feed()
        {
            foreach (var r in recordings.Values)
            {
                long total = Total(r);
                if (!r.loop) total = Math.Min(total, r.clip.samples);
                var one = new float[1];
                for (long i = r.written; i < total; i++)
                {
                    float v = 0f;
                    if (r.source != null && r.source.Length > 0)
                    {
                        // The WAV is resampled by taking the nearest earlier source sample. For
                        // example, with a 16000 Hz file and a 44100 Hz clip, clip sample 44100
                        // maps to source sample 16000, and samples past the end of the file are
                        // written as silence.
                        long si = (long)(i * (double)r.sourceRate / r.clip.frequency);
                        v = si < r.source.Length ? r.source[si] : 0f;
                    }
                    one[0] = v;
                    r.clip.SetData(one, (int)(i % r.clip.samples));
                }
                r.written = (int)Math.Max(r.written, total);
            }
        }
    }

    /// <summary>Reads 16-bit PCM WAV data (the file format the microphone stand-in plays back).</summary>
    internal static class Wav
    {
        public static float[] ReadMono(byte[] bytes, out int sampleRate)
        {
            sampleRate = 16000;
            int channels = 1, bits = 16, pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, pos + 10);
                    sampleRate = BitConverter.ToInt32(bytes, pos + 12);
                    bits = BitConverter.ToInt16(bytes, pos + 22);
                }
                else if (id == "data")
                {
                    if (bits != 16) return new float[0];
                    int frames = Math.Min(size, bytes.Length - pos - 8) / (2 * channels);
                    var result = new float[frames];
                    for (int i = 0; i < frames; i++) result[i] = BitConverter.ToInt16(bytes, pos + 8 + i * 2 * channels) / 32768f;
                    return result;
                }
                pos += 8 + size + (size & 1);
            }
            return new float[0];
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
    public partial class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        /// <summary>
        /// Unlike Unity, which returns false for a name the mixer does not expose, any name is
        /// stored here and true is returned; FindMatchingGroups always returns an empty array.
        /// </summary>
        public bool SetFloat(string name, float value) { parameters[name] = value; return true; }
        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);
        public bool ClearFloat(string name) => parameters.Remove(name);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];
    }
}
