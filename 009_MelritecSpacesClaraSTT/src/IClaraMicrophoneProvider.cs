/*
 * Describes a microphone source: StartRecording begins capture at a requested rate and length
 * limit, then StopRecording returns the samples with their rate, or CancelRecording ends capture.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    public interface IClaraMicrophoneProvider
    {
        bool IsAvailable { get; }
        bool IsRecording { get; }
        float RecordingDuration { get; }
        float CurrentAmplitude { get; }
        void StartRecording(int sampleRate, int maxDurationSeconds);
        (float[] samples, int sampleRate) StopRecording();
        void CancelRecording();
    }
}
