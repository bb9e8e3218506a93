/*
 * Holds the tuning values for SALSA's audio analysis, advanced dynamics, silence analyzer and
 * viseme transitions as a ScriptableObject asset. GetOrLoad resolves one shared instance: it
 * returns the cached one, or else loads the asset from Resources, or else creates an in-memory
 * instance carrying the field defaults and logs a warning. Because the cache is static, every
 * later GetOrLoad caller gets the same object, so edits made to it at runtime are seen by all of
 * them.
 */
using CrazyMinnow.SALSA;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC.Salsa
{
    /// <summary>
    /// Tuning for the SALSA LipSync engine driven by <see cref="SalsaLipSyncBinder"/>.
    /// 
    /// Lookup order:
    ///   1) a <c>SalsaAnalysisSettings</c> asset located at
    ///      <c>Resources/SalsaAnalysisSettings</c>,
    ///   2) the instance defaults defined here.
    /// </summary>
    [CreateAssetMenu(
        menuName = "Spaces/NPC/Salsa Analysis Settings",
        fileName = "SalsaAnalysisSettings")]
    public class SalsaAnalysisSettings : ScriptableObject
    {
        /// <summary>
        /// Resources path with no extension, so the asset must be named SalsaAnalysisSettings and
        /// sit directly inside a Resources folder, not in a subfolder.
        /// </summary>
        private const string ResourcePath = "SalsaAnalysisSettings";

        /// <summary>
        /// Unity's overloaded null check treats a destroyed instance as null, so GetOrLoad resolves
        /// again instead of returning it.
        /// </summary>
        private static SalsaAnalysisSettings cached;

        /// <summary>
        /// Resolve the active settings instance. Cached after first call.
        /// </summary>
        public static SalsaAnalysisSettings GetOrLoad()
        {
            if (cached != null)
            {
                return cached;
            }

            // Resources.Load returns null when no asset of this type exists at the path, which
            // sends control to the fallback below.
            cached = Resources.Load<SalsaAnalysisSettings>(ResourcePath);
            if (cached == null)
            {
                Debug.LogWarning(
                    "[SalsaAnalysisSettings] No 'SalsaAnalysisSettings' asset found in any Resources folder. " +
                    "Using default values. Create one via: Create > Spaces > NPC > Salsa Analysis Settings and " +
                    "place it under a Resources/ folder.");
                // The fallback is cached like a loaded asset, so the warning is logged only once
                // per resolution rather than on every call.
                cached = ScriptableObject.CreateInstance<SalsaAnalysisSettings>();
            }
            return cached;
        }

        // ------------------------------------------------------------------
        // Audio Analysis
        // ------------------------------------------------------------------
        [Header("Audio Analysis")]
        [Tooltip("Let SALSA auto-tune analysis to the AudioSource's current clip. Recommended on.")]
        public bool autoAdjustAnalysis = true;

        /// <summary>
        /// At the default of 0.0875 s the audio source is sampled about 11.4 times per second.
        /// </summary>
        [Tooltip("Tick rate (seconds) for sampling the audio source. Smaller = snappier but jittery; larger = smoother but laggy.")]
        [Range(0.02f, 0.25f)]
        public float audioUpdateDelay = 0.0875f;

        [Tooltip("Audio noise floor. Below this amplitude, the mouth is treated as closed.")]
        [Range(0f, 0.5f)]
        public float loCutoff = 0.015f;

        [Tooltip("Audio upper bound. Above this amplitude, the mouth is treated as fully open.")]
        [Range(0.1f, 1f)]
        public float hiCutoff = 0.75f;

        // ------------------------------------------------------------------
        // Advanced Dynamics
        // ------------------------------------------------------------------
        [Header("Advanced Dynamics")]
        public bool useAdvDyn = true;

        /// <summary>
        /// The advanced-dynamics fields and the audio-analysis fields above are copied one-to-one
        /// onto the Salsa component's fields of the same names by SalsaLipSyncBinder.
        /// </summary>
        [Range(0f, 1f)]
        public float advDynPrimaryBias = 0.45f;

        public bool useAdvDynJitter = true;

        [Range(0f, 1f)]
        public float advDynJitterAmount = 0.1f;

        [Range(0f, 1f)]
        public float advDynJitterProb = 0.2f;

        /// <summary>
        /// This field has no initializer, so it defaults to 0.
        /// </summary>
        [Range(0f, 1f)]
        public float advDynSecondaryMix;

        [Range(0f, 1f)]
        public float emphasizerTrigger;

        // ------------------------------------------------------------------
        // Silence Analyzer
        // ------------------------------------------------------------------
        [Header("Silence Analyzer")]
        [Tooltip("Add SALSA's Silence Analyzer add-on. Detects brief audio drops so closed-mouth visemes (M/B/P, F/V) fire reliably between syllables.")]
        public bool useSilenceAnalyzer = true;

        /// <summary>
        /// The silence fields reach SalsaAdvancedDynamicsSilenceAnalyzer only when
        /// useSilenceAnalyzer is true. When it is false, the binder destroys that component.
        /// </summary>
        [Tooltip("Maximum normalized sample level still considered silence. Higher = more aggressive silence detection.")]
        [Range(0f, 1f)]
        public float silenceThreshold = 0.8f;

        [Range(0f, 1f)]
        [Tooltip("Normalized start of the analysis pulse window where silence detection runs. Skips the noisy initial transient.")]
        public float silenceTimingStartPoint = 0.4f;

        /// <summary>
        /// With the defaults of 0.4 and 1, detection runs over the last 60% of each pulse window.
        /// </summary>
        [Tooltip("Normalized end of the analysis pulse window where silence detection runs.")]
        [Range(0f, 1f)]
        public float silenceTimingEndVariance = 1f;

        [Range(0f, 1f)]
        [Tooltip("Minimum fraction of sampled points that must fall below the threshold to declare silence.")]
        public float silenceSampleWeight = 0.9f;

        /// <summary>
        /// This field has no Range attribute, so the inspector does not enforce the power-of-two
        /// advice. The default of 512 is 2^9.
        /// </summary>
        [Tooltip("Audio sample buffer size for silence detection. Power-of-two values recommended.")]
        public int silenceBufferSize = 512;

        // ------------------------------------------------------------------
        // Viseme Transitions
        // ------------------------------------------------------------------
        [Tooltip("Easing curve used for every viseme on/off transition.")]
        [Header("Viseme Transitions")]
        public LerpEasings.EasingType easing = LerpEasings.EasingType.SineInOut;

        /// <summary>
        /// Every viseme component, whether it drives a mesh or a bone, gets these same three
        /// durations and easing.
        /// </summary>
        [Tooltip("Seconds taken to lerp INTO a viseme.")]
        [Range(0.01f, 0.5f)]
        public float visemeDurationOn = 0.12f;

        [Tooltip("Seconds the viseme is held at full strength.")]
        [Range(0f, 0.5f)]
        public float visemeDurationHold;

        /// <summary>
        /// With the defaults of 0.12 + 0 + 0.06, one viseme cycle takes 0.18 s.
        /// </summary>
        [Tooltip("Seconds taken to lerp OUT of a viseme.")]
        [Range(0.01f, 0.5f)]
        public float visemeDurationOff = 0.06f;
    }
}
