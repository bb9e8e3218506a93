/*
 * A ScriptableObject asset holding a workspace's name, description and an ordered list of
 * lectures, and rendering them as XML-like text for Clara's context. In the editor, OnValidate
 * trims text to the length limits and forwards validation to each lecture. Lecture lookups are
 * bounds-checked. BuildCourseProgressDescription combines the lecture list with an active index
 * and a set of completed indices supplied by the caller into one lectures block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// ScriptableObject for workspace (e.g. classroom) context that can be assigned in the Inspector
    /// </summary>
    [CreateAssetMenu(fileName = "ClaraWorkspaceContext", menuName = "Clara/Workspace Context", order = 0)]
    public class ClaraWorkspaceContext : ScriptableObject
    {
        public const int MaxNameLength = 50;
        public const int MaxDescriptionLength = 10000;
        /// <summary>
        /// Marks that no lecture is active; MaxLectureIndex also returns this value when the list
        /// is empty.
        /// </summary>
        public const int NoActiveLectureIndex = -1;

        [Tooltip("Short name of the workspace (max 50 characters)")]
        [SerializeField] private string workspaceName;

        [Tooltip("General description of the workspace (max 10.000 characters)")]
        [TextArea(3, 6)]
        [SerializeField] private string workspaceDescription;

        [Tooltip("Optional lecture definitions for multi-lecture workspaces (index 0..n-1)")]
        [SerializeField] private List<ClaraLectureContext> lectures = new List<ClaraLectureContext>();

        public string WorkspaceName => workspaceName;
        public string WorkspaceDescription => workspaceDescription;
        public IReadOnlyList<ClaraLectureContext> Lectures => lectures;
        public bool HasLectures => lectures != null && lectures.Count > 0;
        public int LectureCount => lectures?.Count ?? 0;
        /// <summary>
        /// Returns -1 when there are no lectures, so clamping to the range from
        /// NoActiveLectureIndex to MaxLectureIndex leaves only -1.
        /// </summary>
        public int MaxLectureIndex => LectureCount - 1;

        /// <summary>
        /// Runs in the editor when values change; truncation cuts at a fixed character count,
        /// possibly mid-word.
        /// </summary>
        private void OnValidate()
        {
            // Enforce character limits
            if (!string.IsNullOrEmpty(workspaceName) && workspaceName.Length > MaxNameLength)
            {
                workspaceName = workspaceName.Substring(0, MaxNameLength);
            }

            if (!string.IsNullOrEmpty(workspaceDescription) && workspaceDescription.Length > MaxDescriptionLength)
            {
                workspaceDescription = workspaceDescription.Substring(0, MaxDescriptionLength);
            }

            if (lectures != null)
            {
                foreach (var lecture in lectures)
                {
                    // Null entries in the list are skipped.
                    lecture?.OnValidate();
                }
            }
        }

        /// <summary>
        /// Builds the workspace context description for the user message
        /// </summary>
        public string BuildWorkspaceContextDescription()
        {
            // The name goes through attribute escaping; the description is passed to Wrap as the
            // element body.
            return ClaraContextXml.Wrap("workspace", workspaceDescription, $"name=\"{ClaraContextXml.EscapeAttribute(workspaceName)}\"");
        }

        /// <summary>
        /// Gets a lecture by index; returns null if it does not exist
        /// </summary>
        public ClaraLectureContext GetLecture(int index)
        {
            // A null list or any out-of-range index, including -1, yields null instead of
            // throwing.
            if (lectures == null || index < 0 || index >= lectures.Count)
            {
                return null;
            }
            return lectures[index];
        }

        /// <summary>
        /// Checks whether the given index refers to an existing lecture
        /// </summary>
        public bool IsValidLectureIndex(int index)
        {
            return index >= 0 && index < LectureCount;
        }

        /// <summary>
        /// Returns the lecture title, or "Lektion {index}" if no title is set.
        /// </summary>
        public string GetLectureTitle(int index)
        {
            string title = GetLecture(index)?.Title;
            if (string.IsNullOrWhiteSpace(title))
            {
                // Example: a blank title at index 2 yields "Lektion 2", which keeps the 0-based
                // index visible.
                return $"Lektion {index}";
            }
            return title;
        }

        /// <summary>
        /// The workspace's share of the runtime context: all lectures with title,
        /// summary and status. When a lecture is active, its full description is
        /// appended as well.
        ///
        /// The indices match get_lecture_context.index.
        /// </summary>
        public string BuildCourseProgressDescription(int activeLectureIndex, HashSet<int> completedLectures)
        {
            if (!HasLectures)
            {
                return string.Empty;
            }

            // An out-of-range active index is treated as no active lecture, so the header then
            // reports active="-1".
            if (!IsValidLectureIndex(activeLectureIndex))
            {
                activeLectureIndex = NoActiveLectureIndex;
            }

            var sb = new StringBuilder();
            sb.Append("<lectures count=\"").Append(LectureCount).Append("\" active=\"").Append(activeLectureIndex).AppendLine("\">");
            sb.AppendLine("Der index ist zugleich der Parameter für get_lecture_context. Höchstens eine Lektion hat status=\"aktiv\"; active=\"-1\" bedeutet, dass noch keine Lektion gestartet wurde.");

            for (int i = 0; i < LectureCount; i++)
            {
                // Active takes priority over completed: with three lectures, active 1 and
                // completed {0, 1}, the statuses are abgeschlossen, aktiv, offen. A null completed
                // set marks every non-active lecture offen.
                string status = i == activeLectureIndex ? "aktiv"
                    : (completedLectures != null && completedLectures.Contains(i) ? "abgeschlossen" : "offen");
                sb.Append("<lecture index=\"").Append(i).Append("\" title=\"").Append(ClaraContextXml.EscapeAttribute(GetLectureTitle(i))).Append("\" status=\"").Append(status).Append('"');
                string summary = GetLecture(i)?.Summary;
                // A blank summary produces a self-closing element; otherwise the trimmed summary
                // becomes the element body.
                if (string.IsNullOrWhiteSpace(summary))
                {
                    sb.AppendLine(" />");
                }
                else
                {
                    sb.Append('>').Append(summary.Trim()).AppendLine("</lecture>");
                }
            }

            if (activeLectureIndex != NoActiveLectureIndex)
            {
                var lecture = GetLecture(activeLectureIndex);
                // A lecture with a description renders its own block under the active_lecture tag;
                // otherwise only an empty element with index and title is written.
                if (lecture != null && !string.IsNullOrWhiteSpace(lecture.Description))
                {
                    sb.AppendLine(lecture.BuildContextDescription(activeLectureIndex, "active_lecture"));
                }
                else
                {
                    sb.Append("<active_lecture index=\"").Append(activeLectureIndex).Append("\" title=\"").Append(ClaraContextXml.EscapeAttribute(GetLectureTitle(activeLectureIndex))).AppendLine("\" />");
                }
            }

            sb.Append("</lectures>");
            return sb.ToString();
        }

        /// <summary>
        /// Validates the required fields.
        /// </summary>
        public bool Validate()
        {
            // Only the name is required; an empty description or lecture list still passes.
            if (string.IsNullOrEmpty(workspaceName))
            {
                Debug.LogError($"[ClaraWorkspaceContext] Workspace name is not configured on {name}");
                return false;
            }

            return true;
        }
    }
}
