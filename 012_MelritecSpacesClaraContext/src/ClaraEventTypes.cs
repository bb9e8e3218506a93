namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Parameter type of a Clara event.
    /// </summary>
    public enum ClaraEventParameterType
    {
        /// <summary>
        /// Values are explicit, likely because they are serialized; reordering would change the
        /// meaning of stored data.
        /// </summary>
        None = 0,
        Int = 1,
        Float = 2,
        String = 3,
        Bool = 4
    }

    /// <summary>
    /// When a Clara event is triggered relative to her speech.
    /// </summary>
    public enum ClaraEventTriggerTiming
    {
        /// <summary>
        /// Explicit values; keep them stable for serialized assets.
        /// </summary>
        SpeechPosition = 0,
        Instant = 1,
        EndOfSpeech = 2
    }
}
