/*
 * Smooths a stream of Vector3 samples adaptively: the cutoff frequency rises with the filtered
 * speed of change, so slow motion is smoothed heavily and fast motion follows the raw input
 * closely. The constructor or Initialize seeds the previous value and zeroes the derivative. Each
 * Filter call then advances that state, so samples must arrive in order with their elapsed time.
 */
using UnityEngine;

namespace Pritatec
{
    public class OneEuroFilterVector3
    {
        const float k_DerivativeCutoff = 1.0f;

        private float m_MinCutoff;         // Minimum cutoff frequency.
        private float m_Beta;              // Cutoff slope.
        private Vector3 m_PrevValue;       // Previous value.
        private Vector3 m_PrevDerivative;  // Previous derivative.
        private bool m_Initialized;

        public OneEuroFilterVector3(Vector3 initialRawValue, float minCutoff = 1.0f, float beta = 1.0f)
        {
            m_MinCutoff = minCutoff;
            m_Beta = beta;
            Initialize(initialRawValue);
        }

        public void Initialize(Vector3 initialRawValue)
        {
            m_PrevValue = initialRawValue;
            m_PrevDerivative = Vector3.zero;
            m_Initialized = true;
        }

        public Vector3 Filter(Vector3 rawValue, float deltaTime)
        {
            // A deltaTime of zero or less would break the division below, so the filter reseeds on
            // the raw value and passes it through unchanged.
            if (!m_Initialized || deltaTime <= 0.0f)
            {
                Initialize(rawValue);
                return rawValue;
            }

            // Filter the derivative.
            var derivative = (rawValue - m_PrevValue) / deltaTime;
            var filteredDerivative = Vector3.Lerp(m_PrevDerivative, derivative, Alpha(k_DerivativeCutoff, deltaTime));

            // Filter the value based on the speed of change.
            var cutoff = m_MinCutoff + m_Beta * filteredDerivative.magnitude;
            var filteredValue = Vector3.Lerp(m_PrevValue, rawValue, Alpha(cutoff, deltaTime));

            // Save the state.
            m_PrevValue = filteredValue;
            m_PrevDerivative = filteredDerivative;

            return filteredValue;
        }

        /// <summary>
        /// The new parameters replace the stored ones for all later calls, not just this one.
        /// </summary>
        public Vector3 Filter(Vector3 rawValue, float deltaTime, float minCutoff, float beta)
        {
            m_MinCutoff = minCutoff;
            m_Beta = beta;
            return Filter(rawValue, deltaTime);
        }

        static float Alpha(float cutoff, float deltaTime)
        {
            // Turns a cutoff into a smoothing factor between 0 and 1: cutoff 1 with deltaTime 1/60
            // gives rc about 0.159 and alpha about 0.095, so about 9.5% of the gap to the new
            // value is covered.
            float rc = 1.0f / (2 * Mathf.PI * cutoff);
            return 1.0f / (1.0f + rc / deltaTime);
        }
    }
}
