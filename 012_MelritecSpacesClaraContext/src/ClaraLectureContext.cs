using System;
using System.Text;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Title, summary and description of a lecture, rendered as an XML block
    /// for the LLM context.
    /// </summary>
    [Serializable]
    public class ClaraLectureContext
    {
        /// <summary>Maximum length for the title.</summary>
        public const int MaxTitleLength = 50;
        /// <summary>Maximum length for the summary.</summary>
        public const int MaxSummaryLength = 1000;
        /// <summary>Maximum length for the description.</summary>
        public const int MaxDescriptionLength = 5000;

        [SerializeField, Tooltip("Name of this lecture (max 50 characters)")]
        private string title;
        [SerializeField, TextArea(2, 4), Tooltip("Optional short summary that is always in Clara's context, " +
             "so she knows what the lecture is about without loading it (max 1.000 characters)")]
        private string summary;
        [SerializeField, TextArea(2, 4), Tooltip("What this lecture teaches (max 5.000 characters)")]
        private string description;

        /// <summary>Lecture title, emitted as the title attribute on the lecture entry.</summary>
        public string Title => title;

        /// <summary>Optional short summary that is always in
        /// Clara's context (max 1.000 characters).</summary>
        public string Summary => summary;

        /// <summary>Long form description of what this lecture teaches.</summary>
        public string Description => description;

        /// <summary>Convenience flag so callers can skip lectures that have been left blank.</summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(description);

        /// <summary>
        /// Clamps the configured strings to the documented limits. Safe to call from a
        /// MonoBehaviour.OnValidate so truncation happens instantly in the inspector.
        /// </summary>
        public void OnValidate()
        {
            if (!string.IsNullOrEmpty(title) && title.Length > MaxTitleLength)
                title = title.Substring(0, MaxTitleLength);
            if (!string.IsNullOrEmpty(summary) && summary.Length > MaxSummaryLength)
                summary = summary.Substring(0, MaxSummaryLength);
            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
                description = description.Substring(0, MaxDescriptionLength);
        }

        /// <summary>
        /// XML block for this lecture, indexed by its position in the surrounding list.
        /// <paramref name="tagName"/> lets callers split multiple lecture sources into
        /// distinct sections (e.g. "active_lecture", "program_lecture", "idle_lecture"); default stays "active_lecture".
        /// </summary>
        public string BuildContextDescription(int lectureIndex, string tagName = "active_lecture")
        {
            var sb = new StringBuilder();
            // Example: index 2 with title "Intro" gives <active_lecture index="2" title="Intro">.
            sb.Append('<').Append(tagName).Append(" index=\"").Append(lectureIndex).Append('"')
              .Append(" title=\"").Append(ClaraContextXml.EscapeAttribute(title)).Append('"');

            // Unlike ClaraContextXml.Wrap, this always emits an open and close tag pair, even when
            // the description is empty.
            sb.AppendLine(">");
            if (!string.IsNullOrEmpty(description))
                sb.AppendLine(description.TrimEnd());

            sb.Append("</").Append(tagName).Append('>');
            return sb.ToString();
        }
    }
}
