// Stand-in for ParticleSystem's play state and its main and colour-over-lifetime modules (settings held; no particles are simulated).
using System;

namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        [SerializeField] float m_Duration = 5f;
        [SerializeField] float m_StartLifetime = 5f;
        [SerializeField] bool m_ColorOverLifetimeEnabled;
        [SerializeField] MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(Color.white);
        [NonSerialized] bool playing;

        public bool isPlaying => playing;
        /// <summary>
        /// This only sets the flag; Unity's Play also starts child systems and emits particles.
        /// </summary>
        public void Play() => playing = true;
        public void Stop() => playing = false;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        [Serializable]
        public partial struct MinMaxCurve
        {
            [SerializeField] float m_ConstantMin, m_ConstantMax;
            public MinMaxCurve(float constant) { m_ConstantMin = m_ConstantMax = constant; }
            public float constant { get => m_ConstantMax; set => m_ConstantMin = m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public float duration { get => system.m_Duration; set => system.m_Duration = value; }
            /// <summary>
            /// Only constantMax is kept, so a two-constant range reads back as one constant; Unity
            /// keeps both.
            /// </summary>
            public MinMaxCurve startLifetime { get => new MinMaxCurve(system.m_StartLifetime); set => system.m_StartLifetime = value.constantMax; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.m_ColorOverLifetimeEnabled; set => system.m_ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.m_ColorOverLifetime; set => system.m_ColorOverLifetime = value; }
        }
    }
}
