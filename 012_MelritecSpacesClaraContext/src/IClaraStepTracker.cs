namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Non-generic abstraction for Step Tracker systems
    /// Allows ClaraContext SDK to interact with Step Tracker without knowing the concrete state type
    /// </summary>
    public interface IClaraStepTracker
    {
        /// <summary>
        /// Sets a manual step and explicit state name (disables state automation and auto-sync)
        /// </summary>
        /// <param name="stepDescription">Description of the current step</param>
        /// <param name="stateName">Explicit state name from Step Tracker</param>
        void SetCurrentStep(string stepDescription, string stateName);

        /// <summary>
        /// Marks the current step as completed
        /// </summary>
        void CompleteCurrentStep();

        /// <summary>
        /// Activates the given lecture (creates progress tracking and enables automation).
        /// Lecture indices correspond to ClaraWorkspaceContext.Lectures (0-based).
        /// </summary>
        /// <param name="lectureIndex">Index into the workspace's lectures list (0..n-1; -1 = no lecture)</param>
        void SetActiveLecture(int lectureIndex);

        /// <summary>
        /// Marks the given lecture as completed (even without it being currently active)
        /// </summary>
        /// <param name="lectureIndex">Completed lecture (matches the index in the workspace's lectures list)</param>
        void CompleteLecture(int lectureIndex);

        /// <summary>
        /// Resets all lecture progress (no active lecture, no completed lectures)
        /// </summary>
        void ResetLectureProgress();

        /// <summary>
        /// Index of the active lecture (-1 if none).
        /// Corresponds to the index in ClaraWorkspaceContext.Lectures (0-based).
        /// </summary>
        int ActiveLectureIndex { get; }

        /// <summary>
        /// Description of the current step
        /// </summary>
        string CurrentStepDescription { get; }
    }
}
