// Stand-in for UnityEngine.ParticleSystem: the component type and its colour-or-gradient setting; no particles are simulated.
using System;

namespace UnityEngine
{
    public sealed partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxGradient
        {
            [SerializeField] Color m_ColorMax;
            [SerializeField] Gradient m_GradientMax;
            public MinMaxGradient(Color color) { m_ColorMax = color; m_GradientMax = null; }
            public MinMaxGradient(Gradient gradient) { m_ColorMax = Color.white; m_GradientMax = gradient; }
            public Color color { get => m_ColorMax; set => m_ColorMax = value; }
            public Gradient gradient { get => m_GradientMax; set => m_GradientMax = value; }
            /// <summary>
            /// Any gradient that is set wins here; Unity chooses by a mode that this stub lacks.
            /// </summary>
            public Color Evaluate(float time) => m_GradientMax != null ? m_GradientMax.Evaluate(time) : m_ColorMax;
        }
    }
}
