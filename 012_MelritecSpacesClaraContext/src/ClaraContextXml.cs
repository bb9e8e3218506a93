using System.Text;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Small XML helpers shared by the Clara context providers. The backend
    /// feeds these blocks straight into the LLM prompt, so producing
    /// well-formed XML keeps attributes (e.g. trigger IDs) intact even when
    /// they contain apostrophes or any other character that used to rely on
    /// single-quoted delimiters.
    /// </summary>
    public static class ClaraContextXml
    {
        /// <summary>
        /// Escapes a value for safe use inside a double-quoted XML attribute.
        /// Always wrap the result with double quotes when emitting.
        /// </summary>
        public static string EscapeAttribute(string value)
        {
            // Null and empty input both give an empty string, so an attribute with a missing value
            // is emitted as attr="".
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder(value.Length + 8);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); continue;
                    case '<': sb.Append("&lt;"); continue;
                    case '>': sb.Append("&gt;"); continue;
                    case '"': sb.Append("&quot;"); continue;
                    // Line breaks become spaces so the attribute value stays on one line; tabs
                    // pass through unchanged.
                    case '\r':
                    case '\n': sb.Append(' '); continue;
                    default: sb.Append(c); continue;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps an inner body in a <c>&lt;tag attr="..."&gt;...&lt;/tag&gt;</c>
        /// block where the attributes are emitted with double quotes. Body is
        /// appended on its own line for readability; pass null/empty body for a
        /// self-closing tag.
        /// </summary>
        public static string Wrap(string tag, string body, string attributes = null)
        {
            var sb = new StringBuilder();
            sb.Append('<').Append(tag);
            if (!string.IsNullOrEmpty(attributes))
                sb.Append(' ').Append(attributes);

            // A body that is whitespace only also produces a self-closing tag.
            if (string.IsNullOrWhiteSpace(body))
            {
                sb.Append(" />");
                return sb.ToString();
            }

            sb.AppendLine(">");
            sb.AppendLine(body.Trim());
            sb.Append("</").Append(tag).Append('>');
            return sb.ToString();
        }
    }
}
