// Stand-in for Photon Voice: the audio input interfaces, the logger type, a Recorder that takes its input from a factory, and a Speaker.
using System;
using UnityEngine;

namespace Photon.Voice
{
    public interface ILogger { }

    /// <summary>Hands out buffers for pushed audio frames.</summary>
    public interface ObjectFactory<TType, TInfo>
    {
        TType New(TInfo info);
    }

    public interface IAudioDesc : IDisposable
    {
        int SamplingRate { get; }
        int Channels { get; }
        string Error { get; }
    }

    /// <summary>An audio source that pushes frames to the callback the voice sets.</summary>
    public interface IAudioPusher<T> : IAudioDesc
    {
        void SetCallback(Action<T[]> callback, ObjectFactory<T[], int> bufferFactory);
    }
}

namespace Photon.Voice.Unity
{
    public partial class VoiceComponent : MonoBehaviour
    {
        public Photon.Voice.ILogger Logger { get; set; }
    }

    /// <summary>Transmits what its input pushes; with one local peer the frames are only counted.</summary>
    public partial class Recorder : VoiceComponent
    {
        public enum InputSourceType { Microphone, AudioClip, Factory }

        [SerializeField] InputSourceType sourceType;
        [NonSerialized] IAudioDesc input;
        [NonSerialized] bool recording;

        public InputSourceType SourceType { get => sourceType; set => sourceType = value; }
        public Func<IAudioDesc> InputFactory { get; set; }
        public int FramesSent { get; private set; }

        /// <summary>Starting takes the input from the factory and sets its callback; stopping disposes the input.</summary>
        public bool RecordingEnabled
        {
            get => recording;
            set
            {
                if (value == recording) return;
                recording = value;
                if (value && sourceType == InputSourceType.Factory && InputFactory != null)
                {
                    input = InputFactory();
                    (input as IAudioPusher<float>)?.SetCallback(frame => FramesSent++, new Buffers());
                }
                else if (!value && input != null) { input.Dispose(); input = null; }
            }
        }

        sealed class Buffers : ObjectFactory<float[], int> { public float[] New(int size) => new float[size]; }
    }

    /// <summary>Plays received voice through the AudioSource beside it; playing while that source plays.</summary>
    public partial class Speaker : VoiceComponent
    {
        public bool IsPlaying { get { var source = GetComponent<AudioSource>(); return source != null && source.isPlaying; } }
    }
}
