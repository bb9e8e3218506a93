/*
 * Holds the recording limits and debug flag that the microphone service reads for its sample rate,
 * duration cap and logging. The inspector limits the maximum duration to 10–120 seconds, while
 * Validate applies looser runtime bounds.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    [CreateAssetMenu(fileName = "ClaraSTTConfig", menuName = "Clara/STT Configuration")]
    public class ClaraSTTConfig : ScriptableObject
    {
        [Header("Recording Settings")]
        [Range(10, 120)]
        [Tooltip("Maximum recording duration in seconds")]
        [SerializeField] private int maxRecordingSeconds = 20;
        
        [Tooltip("Sample rate for recording (16000 recommended for speech recognition)")]
        [SerializeField] private int sampleRate = 16000;

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        public int MaxRecordingSeconds => maxRecordingSeconds;
        public int SampleRate => sampleRate;
        public bool DebugMode => debugMode;
        
        /// <summary>
        /// Logs and returns false on the first failing rule: a maximum below 1 second, or a sample
        /// rate outside 8000–48000 Hz. Both bounds are inclusive.
        /// </summary>
        public bool Validate()
        {
            if (maxRecordingSeconds < 1)
            {
                Debug.LogError("[ClaraSTTConfig] Max recording seconds must be at least 1");
                return false;
            }

            if (sampleRate < 8000 || sampleRate > 48000)
            {
                Debug.LogError("[ClaraSTTConfig] Sample rate must be between 8000 and 48000");
                return false;
            }

            return true;
        }
    }
}
