/*
 * Replaces this transform's localPosition each LateUpdate with a One Euro filtered copy to damp
 * hand tremor. The first LateUpdate after enabling only seeds a new filter with the current
 * position and leaves it unchanged. ResetFilter reseeds the existing filter the same way.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Smooths high-frequency hand tremor by filtering this transform's localPosition
    /// with a One Euro filter every LateUpdate.
    /// </summary>
    [RequireComponent(typeof(SYLERIX_Controller))]
    public class SYLERIX_HandSmoothingFilter : MonoBehaviour
    {
        [Tooltip("One Euro min cutoff (Hz). Lower = more smoothing and more lag at low speed. ~5-15 for hands.")]
        [SerializeField] private float minCutoff = 10f;

        [Tooltip("One Euro beta. Higher = more responsive (less lag) during fast movement. ~0-2 for hands.")]
        [SerializeField] private float beta = 1f;

        private OneEuroFilterVector3 m_Filter;
        private bool m_Initialized;

        private void OnEnable()
        {
            // Clearing the flag makes the next LateUpdate rebuild the filter from the current
            // pose, so smoothing never starts from a pose held before disabling.
            m_Initialized = false;
        }

        private void LateUpdate()
        {
            if (!m_Initialized)
            {
                m_Filter = new OneEuroFilterVector3(transform.localPosition, minCutoff, beta);
                m_Initialized = true;
                return;
            }

            float dt = Time.deltaTime;
            // Frames with zero elapsed time, such as when timeScale is 0, are skipped and leave
            // the position untouched.
            if (dt <= 0f) return;

            transform.localPosition = m_Filter.Filter(transform.localPosition, dt);
        }

        /// <summary>Reset the filter state (e.g. after a teleport).</summary>
        public void ResetFilter()
        {
            // Before the first LateUpdate the filter is null, so this does nothing; that first
            // LateUpdate seeds from the current position anyway.
            if (m_Filter != null)
                m_Filter.Initialize(transform.localPosition);
        }
    }
}
