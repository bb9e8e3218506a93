using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Parses [[function:params]] syntax from Clara streaming text.
    /// Handles partial match buffering for streaming responses.
    ///
    /// Syntax: [[function_name:key1=value1,key2=value2]]
    /// Example: [[point:target=hotspot_id]]
    /// </summary>
    public class ClaraFunctionParser
    {
        // Matches: [[function_name:params]] or [[function_name]]
        private static readonly Regex FunctionPattern = new Regex(
            @"\[\[([a-zA-Z_][a-zA-Z0-9_]*):?([^\]]*)\]\]",
            RegexOptions.Compiled
        );

        private readonly StringBuilder partialBuffer = new StringBuilder();
        private readonly bool debugMode;

        // Track separator-only text after functions to avoid including it as DisplayText
        private bool lastProcessedWasFunction = false;
        /// <summary>
        /// Matches text made only of whitespace and commas, the filler a reply puts between or
        /// after commands.
        /// </summary>
        private static readonly Regex SeparatorOnlyPattern = new Regex(@"^[\s,]+$", RegexOptions.Compiled);

        public ClaraFunctionParser(bool debugMode = false)
        {
            this.debugMode = debugMode;
        }

        public class ParseResult
        {
            public string DisplayText { get; set; }
            public List<ClaraFunctionCall> Functions { get; set; } = new List<ClaraFunctionCall>();
            public bool HasPendingPartial { get; set; }
        }

        /// <summary>
        /// Process a streaming chunk. Returns displayable text and any complete function calls.
        /// Partial matches like "[[point" are buffered until complete.
        /// </summary>
        public ParseResult ParseStreamingChunk(string chunk)
        {
            if (string.IsNullOrEmpty(chunk))
            {
                return new ParseResult { DisplayText = string.Empty };
            }

            // Append to partial buffer
            partialBuffer.Append(chunk);
            // The buffer holds any partial command kept from the previous chunk plus this chunk,
            // so a command split across chunks is matched whole.
            string fullText = partialBuffer.ToString();
            Log($"Buffer content: \"{fullText}\"");

            var result = new ParseResult();
            var displayBuilder = new StringBuilder();
            int lastEnd = 0;

            // Find all complete function matches
            var matches = FunctionPattern.Matches(fullText);
            Log($"Found {matches.Count} function match(es)");

            // Local copy of the flag so separator trimming can carry over from the previous chunk;
            // the field is written back only once the chunk is finished.
            bool wasLastProcessedFunction = lastProcessedWasFunction;
            foreach (Match match in matches)
            {
                Log($"Match found at {match.Index}: \"{match.Value}\"");

                // Add text before this function (but skip separator-only text between functions)
                if (match.Index > lastEnd)
                {
                    string textBefore = fullText.Substring(lastEnd, match.Index - lastEnd);
                    // Text such as ", " between two commands is dropped entirely; real text after
                    // a command only loses its leading commas and spaces.
                    if (wasLastProcessedFunction && IsOnlySeparators(textBefore))
                    {
                        Log($"Skipping separator between functions: \"{textBefore}\"");
                    }
                    else if (wasLastProcessedFunction)
                    {
                        displayBuilder.Append(TrimLeadingSeparators(textBefore));
                    }
                    else
                    {
                        displayBuilder.Append(textBefore);
                    }
                }

                // Parse the function
                ClaraFunctionCall func = ParseFunctionFromMatch(match);
                if (func != null)
                {
                    result.Functions.Add(func);
                    Log($"Parsed function: {func.FunctionName} with target={func.GetParameter("target")}");
                }

                // Pattern matches never overlap, so lastEnd only moves forward and the Substring
                // calls never go negative.
                lastEnd = match.Index + match.Length;
                wasLastProcessedFunction = true; // Mark that we just processed a function
            }

            // Check remaining text for potential partial match
            string remaining = fullText.Substring(lastEnd);
            // Only the tail after the last full match is checked, so a finished command is never
            // held back, only the unfinished one after it.
            int potentialStart = FindPotentialFunctionStart(remaining);
            Log($"Remaining after matches: \"{remaining}\", potentialStart={potentialStart}");

            if (potentialStart >= 0)
            {
                // Output text before potential function start
                string beforePartial = remaining.Substring(0, potentialStart);
                string partialMatch = remaining.Substring(potentialStart);
                Log($"Buffering partial: \"{partialMatch}\", outputting: \"{beforePartial}\"");

                // Skip separator-only text that followed a function call
                if (!(wasLastProcessedFunction && IsOnlySeparators(beforePartial)))
                {
                    if (wasLastProcessedFunction && !string.IsNullOrEmpty(beforePartial))
                    {
                        displayBuilder.Append(TrimLeadingSeparators(beforePartial));
                    }
                    else
                    {
                        displayBuilder.Append(beforePartial);
                    }
                }

                // Keep partial in buffer
                partialBuffer.Clear();
                partialBuffer.Append(partialMatch);
                result.HasPendingPartial = true;
                lastProcessedWasFunction = wasLastProcessedFunction;
            }
            else
            {
                // No potential match, output everything
                if (!(wasLastProcessedFunction && IsOnlySeparators(remaining)))
                {
                    if (wasLastProcessedFunction && !string.IsNullOrEmpty(remaining))
                    {
                        displayBuilder.Append(TrimLeadingSeparators(remaining));
                        // Once real text has been shown, later commas are kept as written.
                        lastProcessedWasFunction = false; // Now we have real text
                    }
                    else
                    {
                        displayBuilder.Append(remaining);
                        // The flag stays set only when nothing followed the command, so separators
                        // in the next chunk are still dropped.
                        lastProcessedWasFunction = wasLastProcessedFunction && string.IsNullOrEmpty(remaining);
                    }
                }
                // With no pending partial, every character has been handled and nothing carries
                // over.
                partialBuffer.Clear();
                result.HasPendingPartial = false;
            }

            result.DisplayText = displayBuilder.ToString();
            Log($"Output DisplayText: \"{result.DisplayText}\"");
            return result;
        }

        /// <summary>
        /// Flush any buffered text (call when stream ends)
        /// </summary>
        public string FlushBuffer()
        {
            // Holds a partial that never completed, such as "[[point" at the end of a stream; it
            // is returned as plain text instead of being lost.
            string remaining = partialBuffer.ToString();
            partialBuffer.Clear();

            // If last function was processed and remaining is just separators, skip it
            if (lastProcessedWasFunction && IsOnlySeparators(remaining))
            {
                lastProcessedWasFunction = false;
                return string.Empty;
            }

            // Trim any leading separators if this follows a function
            if (lastProcessedWasFunction && !string.IsNullOrEmpty(remaining))
            {
                remaining = TrimLeadingSeparators(remaining);
            }

            lastProcessedWasFunction = false;
            return remaining;
        }

        /// <summary>
        /// Reset parser state for new conversation
        /// </summary>
        public void Reset()
        {
            partialBuffer.Clear();
            lastProcessedWasFunction = false;
        }

        /// <summary>
        /// Parse a complete text string (non-streaming).
        /// Returns clean display text and all function calls found.
        /// </summary>
        public ParseResult ParseComplete(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new ParseResult { DisplayText = string.Empty };
            }

            var result = new ParseResult();
            var displayBuilder = new StringBuilder();
            int lastEnd = 0;
            // A local flag, so a complete parse neither reads nor changes the streaming state.
            bool lastProcessedWasFunction = false;

            var matches = FunctionPattern.Matches(text);
            foreach (Match match in matches)
            {
                // Add text before function (but skip separator-only text between functions)
                if (match.Index > lastEnd)
                {
                    string textBefore = text.Substring(lastEnd, match.Index - lastEnd);
                    if (!(lastProcessedWasFunction && IsOnlySeparators(textBefore)))
                    {
                        if (lastProcessedWasFunction)
                        {
                            displayBuilder.Append(TrimLeadingSeparators(textBefore));
                        }
                        else
                        {
                            displayBuilder.Append(textBefore);
                        }
                    }
                }

                ClaraFunctionCall func = ParseFunctionFromMatch(match);
                if (func != null)
                {
                    result.Functions.Add(func);
                }

                lastEnd = match.Index + match.Length;
                lastProcessedWasFunction = true;
            }

            // Add remaining text
            if (lastEnd < text.Length)
            {
                string remaining = text.Substring(lastEnd);
                if (!(lastProcessedWasFunction && IsOnlySeparators(remaining)))
                {
                    if (lastProcessedWasFunction)
                    {
                        displayBuilder.Append(TrimLeadingSeparators(remaining));
                    }
                    else
                    {
                        displayBuilder.Append(remaining);
                    }
                }
            }

            // Only trailing whitespace is trimmed; leading text before the first command is kept
            // as it is.
            result.DisplayText = displayBuilder.ToString().TrimEnd();
            return result;
        }

        private int FindPotentialFunctionStart(string text)
        {
            if (string.IsNullOrEmpty(text)) return -1;

            // Check for single "[" at end (might become "[[")
            if (text.EndsWith("["))
            {
                // A lone trailing "[" could be the start of "[["; it is held back unless the
                // character before it is also "[".
                int idx = text.Length - 1;
                // A trailing "[[" is handled by the search below
                if (idx == 0 || text[idx - 1] != '[')
                {
                    return idx;
                }
            }

            // Check for "[[" that might not be complete function yet
            int searchIdx = 0;
            while (searchIdx < text.Length)
            {
                int bracketIdx = text.IndexOf("[[", searchIdx);
                if (bracketIdx < 0) break;

                // Check if this could be a complete function
                string candidate = text.Substring(bracketIdx);
                // Matching against the substring means match.Index == 0 proves the command begins
                // exactly at this "[[".
                var match = FunctionPattern.Match(candidate);
                if (match.Success && match.Index == 0)
                {
                    // Complete function found, continue past it
                    searchIdx = bracketIdx + match.Length;
                    continue;
                }

                // "[[" without valid completion - might be partial
                return bracketIdx;
            }

            return -1;
        }

        private static bool IsOnlySeparators(string text)
        {
            // Empty text counts as not-separator, so callers treat it as ordinary text, which
            // appends nothing.
            if (string.IsNullOrEmpty(text)) return false;
            return SeparatorOnlyPattern.IsMatch(text);
        }

        private static string TrimLeadingSeparators(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            int start = 0;
            while (start < text.Length && (text[start] == ',' || char.IsWhiteSpace(text[start])))
            {
                start++;
            }
            return start > 0 ? text.Substring(start) : text;
        }

        private ClaraFunctionCall ParseFunctionFromMatch(Match match)
        {
            try
            {
                string functionName = match.Groups[1].Value;
                string paramString = match.Groups[2].Value;

                var parameters = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(paramString))
                {
                    // Parse key=value pairs separated by commas
                    string[] pairs = paramString.Split(',');
                    foreach (string pair in pairs)
                    {
                        string trimmed = pair.Trim();
                        if (string.IsNullOrEmpty(trimmed)) continue;

                        int equalsIdx = trimmed.IndexOf('=');
                        // equalsIdx > 0 means a leading "=" with no key falls through to the flag
                        // branch and is stored under the whole token.
                        if (equalsIdx > 0)
                        {
                            string key = trimmed.Substring(0, equalsIdx).Trim();
                            string value = trimmed.Substring(equalsIdx + 1).Trim();
                            // If a key repeats, the later value wins.
                            parameters[key] = value;
                        }
                        else
                        {
                            // Boolean flag without value (e.g., [[animate:wait]])
                            parameters[trimmed] = "true";
                        }
                    }
                }

                return new ClaraFunctionCall(functionName, parameters, match.Value);
            }
            catch (Exception ex)
            {
                Log($"Error parsing function: {ex.Message}");
                // A failing match yields null; callers skip it, and the command text is still
                // removed from the display text.
                return null;
            }
        }

        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[ClaraFunctionParser] {message}");
            }
        }
    }
}
