using System;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Abstraction for Clara's speech pipeline (ClaraSpeakingBehaviorController in the project).
    /// </summary>
    public interface IClaraTTSService
    {
        /// <summary>Speaks text via TTS without doing state-to-utterance transformation</summary>
        void SpeakText(string text, Action onComplete = null, Action<string> onError = null);

        /// <summary>
        /// Queues a speech clip to play with moderation
        /// </summary>
        /// <param name="text">Speech clip text to relay</param>
        /// <param name="displayInChat">Whether to show in chat</param>
        /// <param name="openChat">Whether to open chat window</param>
        /// <param name="onComplete">Optional speech clip completion callback</param>
        /// <param name="onError">Optional speech clip error callback (with error message when speech clip fails to play)</param>
        /// <param name="isForStationaryClara">Whether the speech clip is for Stationary Clara (bubble display)</param>
        /// <param name="playbackDurationSeconds">Scripted-speech clips: the exact display/animation duration in seconds (e.g. the WAV length). 0 = estimate from word count.</param>
        void QueueSpeechClip(string text, bool displayInChat, bool openChat,
            Action onComplete = null, Action<string> onError = null, bool isForStationaryClara = false,
            float playbackDurationSeconds = 0f);

        /// <summary>Fires when Clara starts playback of one sentence (after synthesis completes).</summary>
        event Action<string> OnSentencePlaybackStarted;

        /// <summary>Called after SpeakWithTTS completes (sentence played or skipped). Receives subpart text.</summary>
        event Action<string> OnSpeechSyncedCallScheduled;

        /// <summary>Called when a sentence's audio is ready to play (early — for async event triggers)</summary>
        event Action<string> OnSpeechSyncedCallReady;

        /// <summary>Fires when Clara has finished saying everything in her speech-clip queue</summary>
        event Action OnSpeechComplete;

        /// <summary>True while sentences are queued or playing</summary>
        bool IsPlaying { get; }
    }
}
