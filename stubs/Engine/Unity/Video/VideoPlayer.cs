// Stand-in for UnityEngine.Video: a player that prepares its URL (fetching it) or clip and plays for the clip's length in game time (a URL's length is not known here: it plays until stopped); nothing is decoded or shown.
using System;
using System.Threading.Tasks;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoSource { VideoClip, Url }

    public partial class VideoClip : Object
    {
        [SerializeField] double m_Length;
        public double length { get => m_Length; set => m_Length = value; }
    }

    public partial class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        [SerializeField] string m_Url = "";
        [SerializeField] VideoClip m_Clip;
        [SerializeField] VideoSource m_Source = VideoSource.Url;
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] bool m_Looping;
        [SerializeField] VideoAudioOutputMode m_AudioOutputMode = VideoAudioOutputMode.Direct;
        [SerializeField] RenderTexture m_TargetTexture;
        [NonSerialized] AudioSource[] targetAudio = new AudioSource[1];
        [NonSerialized] bool prepared, preparing, playing;

        public event EventHandler prepareCompleted;
        public event EventHandler started;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public string url { get => m_Url; set { if (m_Url != value) { Stop(); m_Url = value; m_Source = VideoSource.Url; } } }
        public VideoClip clip { get => m_Clip; set { if (m_Clip != value) { Stop(); m_Clip = value; m_Source = VideoSource.VideoClip; } } }
        public VideoSource source { get => m_Source; set => m_Source = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool isLooping { get => m_Looping; set => m_Looping = value; }
        public VideoAudioOutputMode audioOutputMode { get => m_AudioOutputMode; set => m_AudioOutputMode = value; }
        public RenderTexture targetTexture { get => m_TargetTexture; set => m_TargetTexture = value; }
        public bool isPrepared => prepared;
        public bool isPlaying => playing;
        /// <summary>
        /// Setting time here only changes the counter that Tick advances. Unlike Unity, where
        /// setting time seeks the video, no frame is sought.
        /// </summary>
        public double time { get; set; }
        /// <summary>The clip's length; 0 for a URL (not known here).</summary>
        public double length => m_Source == VideoSource.VideoClip && m_Clip != null ? m_Clip.length : 0;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { if (trackIndex < targetAudio.Length) targetAudio[trackIndex] = source; }
        public AudioSource GetTargetAudioSource(ushort trackIndex) => trackIndex < targetAudio.Length ? targetAudio[trackIndex] : null;

        /// <summary>Prepares in the background: a clip at once (next frame), a URL once it could be fetched; errorReceived when it cannot.</summary>
        public void Prepare()
        {
            if (prepared || preparing) return;
            preparing = true;
            _ = Preparing();
        }

        async Task Preparing()
        {
            string error = null;
            if (m_Source == VideoSource.VideoClip) { if (m_Clip == null) error = "No video clip"; }
            else if (string.IsNullOrEmpty(m_Url)) error = "No URL";
            else try { await Download.Bytes(m_Url); } catch (Exception e) { error = e.Message; }
            await Task.Yield();
            if (this == null || !preparing) return;
            preparing = false;
            if (error != null) { errorReceived?.Invoke(this, error); return; }
            prepared = true;
            prepareCompleted?.Invoke(this);
            if (playing) BeginPlaying();
        }

        public void Play()
        {
            if (playing) return;
            playing = true;
            if (prepared) BeginPlaying(); else Prepare();
        }

        public void Pause() { playing = false; Engine.PreLateUpdate -= Tick; }

        public void Stop() { Pause(); prepared = preparing = false; time = 0; }

        void BeginPlaying()
        {
            started?.Invoke(this);
            Engine.PreLateUpdate -= Tick;
            Engine.PreLateUpdate += Tick;
        }

        // Each frame while playing: the time advances; at the clip's end it loops or stops.
        void Tick()
        {
            if (this == null) { Engine.PreLateUpdate -= Tick; return; }
            time += Time.deltaTime;
            if (length <= 0 || time < length) return;
            time = 0;
            if (!m_Looping) Pause();
            loopPointReached?.Invoke(this);
        }

        internal override void EngineEnable() { if (m_PlayOnAwake && (m_Clip != null || !string.IsNullOrEmpty(m_Url))) Play(); }
        internal override void EngineDisable() => Stop();
    }
}
