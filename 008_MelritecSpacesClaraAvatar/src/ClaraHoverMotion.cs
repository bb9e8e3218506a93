using UnityEngine;
namespace Melritec.Spaces.Clara.Avatar
{
    /// <summary>
    /// Generates secondary hover motion (sine wave + Perlin noise) on top of the primary
    /// hover controlled by ClaraFollowBehavior. Both contribute to the final pelvis position.
    /// </summary>
    public class ClaraHoverMotion : MonoBehaviour
    {
        private ClaraAvatarConfig config;
        private float noiseOffsetX;
        private float noiseOffsetY;
        private float noiseOffsetZ;
        private Vector3 currentOffset;

        private void Start()
        {
            // Random per-instance offsets keep several avatars from drifting in lockstep along the
            // same noise curve.
            noiseOffsetX = UnityEngine.Random.Range(0f, 100f);
            noiseOffsetY = UnityEngine.Random.Range(0f, 100f);
            noiseOffsetZ = UnityEngine.Random.Range(0f, 100f);
        }

        private void Update()
        {
            if (config == null)
            {
                return;
            }

            // Only zeroes the offset when both parts are off; an amplitude of zero alone still
            // leaves horizontal noise.
            if (config.HoverAmplitude <= 0f && config.HoverNoiseScale <= 0f)
            {
                currentOffset = Vector3.zero;
                return;
            }

            // Frequency is in cycles per second: at 0.5 the vertical bob completes one cycle every
            // 2 seconds.
            float time = Time.time * config.HoverFrequency;

            float sineY = Mathf.Sin(time * Mathf.PI * 2f) * config.HoverAmplitude;

            // PerlinNoise returns roughly 0..1, so subtracting 0.5 centres the drift on zero; a
            // noise scale of 0.1 gives about ±0.05 per axis.
            float noiseX = (Mathf.PerlinNoise(time * 0.5f + noiseOffsetX, 0f) - 0.5f) * config.HoverNoiseScale;
            // X and Z sample different axes of the noise field so the two horizontal drifts do not
            // move together.
            float noiseZ = (Mathf.PerlinNoise(0f, time * 0.5f + noiseOffsetZ) - 0.5f) * config.HoverNoiseScale;

            currentOffset = new Vector3(noiseX, sineY, noiseZ);
        }

        public void SetConfig(ClaraAvatarConfig avatarConfig)
        {
            config = avatarConfig;
        }

        /// <summary>The current hover offset computed this frame. Added to the pelvis position by follow behavior when parented.</summary>
        public Vector3 GetHoverOffset()
        {
            return currentOffset;
        }

        /// <summary>Zeros the hover offset (used when Clara lands to prevent a flash from the last hover frame).</summary>
        public void Reset()
        {
            // The next Update recomputes the offset unless hover is turned off in config.
            currentOffset = Vector3.zero;
        }
    }
}
