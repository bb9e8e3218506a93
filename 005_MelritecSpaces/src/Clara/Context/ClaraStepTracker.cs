using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Tracks the current step and lecture in Clara's guided workflow system.
    /// Provides context about what the user is currently doing and what steps have been completed.
    /// </summary>
    public class ClaraStepTracker : MonoBehaviour, IClaraStepTracker
    {
        /// <summary>
        /// Singleton slot owned by the enabled instance; a duplicate logs an error and does not
        /// take over.
        /// </summary>
        public static ClaraStepTracker Instance { get; private set; }

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        [Header("Configuration")]
        [SerializeField]
        [Tooltip("Maximum number of steps to keep in history")]
        private int maxHistoryEntries = 20;

        // Step history
        private List<StepHistoryEntry> stepHistory = new List<StepHistoryEntry>();
        /// <summary>
        /// At most one step is open. It joins stepHistory only once it is completed, so history
        /// holds completed steps only.
        /// </summary>
        private StepHistoryEntry currentStep;

        // Lecture tracking
        private int activeLectureIndex = ClaraWorkspaceContext.NoActiveLectureIndex;
        /// <summary>
        /// Lesson indices completed through forward moves or CompleteLecture; a HashSet keeps
        /// repeated completions from counting twice.
        /// </summary>
        private HashSet<int> completedLectures = new HashSet<int>();

        #region Events

        /// <summary>
        /// Fired when a new step begins.
        /// </summary>
        public event Action<string> OnStepStarted;

        /// <summary>
        /// Fired when a step is completed.
        /// </summary>
        public event Action<string> OnStepCompleted;

        /// <summary>
        /// Fired when the active lecture changes.
        /// </summary>
        public event Action<int> OnLectureChanged;

        /// <summary>
        /// Fired when a lecture is marked as completed.
        /// </summary>
        public event Action<int> OnLectureCompleted;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the description of the current step, or null if no step is active.
        /// </summary>
        public string CurrentStepDescription => currentStep?.StepDescription;

        /// <summary>
        /// Gets the index of the currently active lecture, or -1 if none is active.
        /// </summary>
        public int ActiveLectureIndex => activeLectureIndex;

        #endregion

        #region Lifecycle

        protected virtual void OnEnable()
        {
            if (Instance != null && Instance != this)
            {
                Debug.LogError($"[{nameof(ClaraStepTracker)}] Multiple instances detected.", this);
                return;
            }
            Instance = this;
        }

        protected virtual void OnDisable()
        {
            if (Instance == this) Instance = null;
        }

        #endregion

        #region Step Management

        /// <summary>
        /// Sets the current step. Marks any previous step as completed.
        /// </summary>
        /// <param name="stepDescription">Human-readable description of the step.</param>
        /// <param name="stateName">Internal state name for tracking.</param>
        public void SetCurrentStep(string stepDescription, string stateName)
        {
            // Complete the previous step if one was active
            if (currentStep != null && !currentStep.Completed)
            {
                // Starting a new step first completes the open one, which raises its completion
                // event and history entry before the new start event.
                CompleteCurrentStep();
            }

            // Start new step
            currentStep = new StepHistoryEntry
            {
                StepDescription = stepDescription,
                StateName = stateName,
                StartTime = Time.time,
                Completed = false
            };

            Log($"Step started: {stepDescription} (State: {stateName})");
            OnStepStarted?.Invoke(stepDescription);

            // Log to event stream
            ClaraEventStream.Instance?.LogEvent(ClaraContextEvent.StepStartedEvent(stepDescription));
        }

        /// <summary>
        /// Marks the current step as completed and moves it to history.
        /// </summary>
        public void CompleteCurrentStep()
        {
            // Calling with no open step, or a second time, does nothing and raises no events.
            if (currentStep == null || currentStep.Completed)
            {
                return;
            }

            currentStep.EndTime = Time.time;
            currentStep.Completed = true;

            // Add to history
            stepHistory.Add(currentStep);

            // Limit history size
            while (stepHistory.Count > maxHistoryEntries)
            {
                stepHistory.RemoveAt(0);
            }

            Log($"Step completed: {currentStep.StepDescription} (Duration: {currentStep.Duration:F1}s)");
            OnStepCompleted?.Invoke(currentStep.StepDescription);

            // Log to event stream
            ClaraEventStream.Instance?.LogEvent(ClaraContextEvent.StepCompletedEvent(currentStep.StepDescription));

            currentStep = null;
        }

        #endregion

        #region Lecture Management

        /// <summary>
        /// Sets the active lecture by index.
        /// </summary>
        /// <param name="lectureIndex">Zero-based index of the lecture, or -1 to clear.</param>
        public void SetActiveLecture(int lectureIndex)
        {
            // Setting the same index again raises no events.
            if (activeLectureIndex == lectureIndex)
            {
                return;
            }

            // Mark the old lecture as completed if we're moving forward
            if (activeLectureIndex >= 0 && lectureIndex > activeLectureIndex)
            {
                completedLectures.Add(activeLectureIndex);
                OnLectureCompleted?.Invoke(activeLectureIndex);
            }

            activeLectureIndex = lectureIndex;

            Log($"Active lecture set to: {lectureIndex}");
            OnLectureChanged?.Invoke(lectureIndex);

            // Uses the workspace title when one is known, otherwise "Lektion N"; -1 is logged as
            // no active lesson.
            string title = lectureIndex >= 0
                ? (ClaraContextBuilder.Instance?.WorkspaceContext?.GetLectureTitle(lectureIndex) ?? $"Lektion {lectureIndex}")
                : "Keine aktive Lektion";

            // Log to event stream
            ClaraEventStream.Instance?.LogEvent(ClaraContextEvent.LectureChangedEvent(lectureIndex, title));
        }

        /// <summary>
        /// Marks a specific lecture as completed.
        /// </summary>
        /// <param name="lectureIndex">Zero-based index of the completed lecture.</param>
        public void CompleteLecture(int lectureIndex)
        {
            if (!completedLectures.Contains(lectureIndex))
            {
                completedLectures.Add(lectureIndex);
                Log($"Lecture {lectureIndex} marked as completed");
                OnLectureCompleted?.Invoke(lectureIndex);
            }
        }

        /// <summary>
        /// Resets lecture progress (clears completed lectures).
        /// </summary>
        public void ResetLectureProgress()
        {
            completedLectures.Clear();
            Log("Lecture progress reset");
            // Clears progress before resetting the index, so moving to -1 completes nothing;
            // lecture-changed events fire only if a lesson was active.
            SetActiveLecture(ClaraWorkspaceContext.NoActiveLectureIndex);
        }

        #endregion

        #region Query Methods

        /// <summary>
        /// Gets the step history (read-only).
        /// </summary>
        public IReadOnlyList<StepHistoryEntry> GetStepHistory()
        {
            // Hands out the live list through a read-only view, so callers see later changes and
            // should not hold it while the tracker changes it.
            return stepHistory;
        }

        /// <summary>
        /// Gets the set of completed lecture indices (read-only).
        /// </summary>
        public IReadOnlyCollection<int> GetCompletedLectures()
        {
            return completedLectures;
        }

        /// <summary>
        /// Gets the set of completed lecture indices as a HashSet copy.
        /// </summary>
        public HashSet<int> GetCompletedLecturesSet()
        {
            return new HashSet<int>(completedLectures);
        }

        /// <summary>
        /// Checks if a specific lecture is completed.
        /// </summary>
        public bool IsLectureCompleted(int lectureIndex)
        {
            return completedLectures.Contains(lectureIndex);
        }

        /// <summary>
        /// Resets all tracking data.
        /// </summary>
        public void Reset()
        {
            // Clears state without raising any events or writing to the event stream.
            stepHistory.Clear();
            currentStep = null;
            activeLectureIndex = ClaraWorkspaceContext.NoActiveLectureIndex;
            completedLectures.Clear();
            Log("Step tracker reset");
        }

        #endregion

        #region Context Building

        /// <summary>
        /// Builds XML-wrapped context about current step and lecture progress.
        /// </summary>
        public string BuildContextDescription()
        {
            // An empty string, not an empty <steps> block, when nothing has started, so callers
            // can leave the section out.
            if (currentStep == null && stepHistory.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<steps>");

            // Current step
            if (currentStep != null)
            {
                sb.AppendLine(ClaraContextXml.Wrap("current_step", currentStep.StepDescription, "status=\"aktiv\""));
            }

            // Recent completed steps (last 5)
            if (stepHistory.Count > 0)
            {
                // Shows at most the last 5 completed steps, numbered by their place in history.
                // Example: with 8 entries, shown=5 total=8 and n runs 6 to 8.
                int startIndex = Math.Max(0, stepHistory.Count - 5);
                sb.Append("<completed_steps shown=\"").Append(stepHistory.Count - startIndex)
                  .Append("\" total=\"").Append(stepHistory.Count).AppendLine("\">");
                for (int i = startIndex; i < stepHistory.Count; i++)
                {
                    StepHistoryEntry entry = stepHistory[i];
                    sb.AppendLine(ClaraContextXml.Wrap("step", entry.StepDescription,
                        $"n=\"{i + 1}\" status=\"abgeschlossen\""));
                }
                sb.AppendLine("</completed_steps>");
            }

            sb.Append("</steps>");
            return sb.ToString();
        }

        #endregion

        private void Log(string message)
        {
            if (debugMode)
                Debug.Log($"[ClaraStepTracker] {message}");
        }

        #region Inner Types

        /// <summary>
        /// Represents a step in the conversation/guidance history.
        /// </summary>
        [Serializable]
        public class StepHistoryEntry
        {
            public string StepDescription;
            public string StateName;
            public float StartTime;
            public float EndTime;
            public bool Completed;

            /// <summary>
            /// An open step measures up to now; a completed one uses its stored end time.
            /// </summary>
            public float Duration => Completed ? (EndTime - StartTime) : (Time.time - StartTime);
        }

        #endregion
    }
}
