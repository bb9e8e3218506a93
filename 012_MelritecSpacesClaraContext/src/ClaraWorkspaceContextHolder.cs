using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Holds the workspace context for the scene and activates it (and optionally a
    /// lecture of it) via a Unity event.
    /// Must be located in the scene and linked to a ClaraWorkspaceContext asset.
    /// </summary>
    [AddComponentMenu("Clara/Workspace Context Holder")]
    public class ClaraWorkspaceContextHolder : MonoBehaviour
    {
        [Tooltip("The workspace context for this scene")]
        [SerializeField] private ClaraWorkspaceContext workspaceContext;

        [Header("Active Lecture")]
        [Tooltip("Lecture index to activate (0-based; -1 = no active lecture)")]
        [SerializeField] private int lectureIndex;

        [Header("Events")]
        [Tooltip("Fired after the lecture is successfully activated")]
        [SerializeField] private UnityEvent onLectureActivated;

        [Tooltip("Fired if activation fails (no step tracker found)")]
        [SerializeField] private UnityEvent onActivationFailed;

        // Cached step tracker reference
        private IClaraStepTracker cachedStepTracker;

        // Static event to notify when any workspace context holder changes or becomes active
        public static event System.Action WorkspaceContextChanged;

        /// <summary>
        /// Gets or sets the workspace context
        /// </summary>
        public ClaraWorkspaceContext WorkspaceContext
        {
            get => workspaceContext;
            set => SetWorkspaceContext(value);
        }

        /// <summary>
        /// Gets or sets the lecture index (-1 = no active lecture)
        /// </summary>
        public int LectureIndex
        {
            get => lectureIndex;
            set => lectureIndex = value;
        }

        /// <summary>
        /// The clamp runs in the Editor only; the -1 floor keeps "no lecture" valid. With no
        /// lectures, MaxLectureIndex is -1, so any index becomes -1.
        /// </summary>
        private void OnValidate()
        {
            // Clamp the index to the valid range
            if (lectureIndex < ClaraWorkspaceContext.NoActiveLectureIndex)
            {
                lectureIndex = ClaraWorkspaceContext.NoActiveLectureIndex;
            }

            if (workspaceContext != null && lectureIndex > workspaceContext.MaxLectureIndex)
            {
                lectureIndex = workspaceContext.MaxLectureIndex;
            }
        }

        /// <summary>
        /// Enabling or disabling the holder both fire the static event so listeners rebuild context
        /// from whichever holders remain.
        /// </summary>
        private void OnEnable()
        {
            // Notify that a context source became active
            WorkspaceContextChanged?.Invoke();
        }

        private void OnDisable()
        {
            // Notify that the context source changed
            WorkspaceContextChanged?.Invoke();
        }


        /// <summary>
        /// Sets the workspace context and notifies the aggregator
        /// </summary>
        public void SetWorkspaceContext(ClaraWorkspaceContext context)
        {
            // Reassigning the same asset is a no-op, so lecture progress is not reset by redundant
            // sets.
            if (workspaceContext == context)
            {
                return;
            }

            workspaceContext = context;
            // The index and tracker progress are reset because old lecture indices would point at
            // the new workspace's lectures.
            lectureIndex = ClaraWorkspaceContext.NoActiveLectureIndex; // Reset lecture index when workspace changes
            var stepTracker = FindStepTracker();
            if (stepTracker != null)
            {
                stepTracker.ResetLectureProgress();
            }
            WorkspaceContextChanged?.Invoke();
        }

        /// <summary>
        /// Activates the workspace context and its lecture.
        /// </summary>
        public void Activate()
        {
            // Validate lecture index against the workspace's lectures
            if (workspaceContext != null
                && lectureIndex != ClaraWorkspaceContext.NoActiveLectureIndex
                && !workspaceContext.IsValidLectureIndex(lectureIndex))
            {
                Debug.LogWarning($"[ClaraWorkspaceContextHolder] Lecture index {lectureIndex} is out of range " +
                               $"(0-{workspaceContext.MaxLectureIndex}). Clamping.", this);
                // Example: index 7 with 3 lectures clamps to 2; -5 clamps to -1.
                lectureIndex = Mathf.Clamp(lectureIndex, ClaraWorkspaceContext.NoActiveLectureIndex, workspaceContext.MaxLectureIndex);
            }

            var stepTracker = FindStepTracker();
            if (stepTracker != null)
            {
                stepTracker.SetActiveLecture(lectureIndex);
                onLectureActivated?.Invoke();
                return;
            }

            // The failure event fires whenever no tracker exists, even though that is expected in
            // SDK use.
            Debug.LogWarning("[ClaraWorkspaceContextHolder] No IClaraStepTracker found in scene. " +
                           "This is normal for SDK usage - the StepTracker is provided by the main application.", this);
            onActivationFailed?.Invoke();
        }

        /// <summary>
        /// Activates a specific lecture (switch context + stepTracker in one call)
        /// </summary>
        public void ActivateLecture(int index)
        {
            lectureIndex = index;
            Activate();
        }

        /// <summary>
        /// Finds the Step Tracker in the scene
        /// </summary>
        private IClaraStepTracker FindStepTracker()
        {
            // Check cache validity (handle destroyed objects)
            if (cachedStepTracker != null && !(cachedStepTracker as UnityEngine.Object == null))
            {
                return cachedStepTracker;
            }

            cachedStepTracker = null;

            // Only active objects are searched, and the first tracker found is cached.
            var behaviours = FindObjectsOfType<MonoBehaviour>();
            foreach (var behaviour in behaviours)
            {
                if (behaviour is IClaraStepTracker tracker)
                {
                    cachedStepTracker = tracker;
                    return tracker;
                }
            }

            return null;
        }
    }
}
