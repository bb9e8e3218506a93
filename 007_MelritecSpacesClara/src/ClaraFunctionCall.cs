using System;
using System.Collections.Generic;
using System.Globalization;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Represents a parsed function call from Clara's response.
    /// </summary>
    public class ClaraFunctionCall
    {
        public string FunctionName { get; }
        public IReadOnlyDictionary<string, string> Parameters { get; }
        public string RawText { get; }

        public ClaraFunctionCall(string functionName, Dictionary<string, string> parameters, string rawText)
        {
            FunctionName = functionName;
            // The dictionary is stored as given; a caller who still holds it can change the
            // parameters afterwards.
            Parameters = parameters;
            RawText = rawText;
        }

        /// <summary>
        /// Get a parameter value as string, or default if not found
        /// </summary>
        public string GetParameter(string key, string defaultValue = null)
        {
            return Parameters.TryGetValue(key, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// Get a parameter value as float, or default if not found/invalid
        /// </summary>
        public float GetParameterFloat(string key, float defaultValue = 0f)
        {
            // Invariant culture makes "1.5" parse the same on every device locale; a value like
            // "1,5" falls back to the default.
            if (Parameters.TryGetValue(key, out string value) &&
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get a parameter value as int, or default if not found/invalid
        /// </summary>
        public int GetParameterInt(string key, int defaultValue = 0)
        {
            if (Parameters.TryGetValue(key, out string value) &&
                int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Get a parameter as bool (true and 1 are truthy)
        /// </summary>
        public bool GetParameterBool(string key, bool defaultValue = false)
        {
            if (Parameters.TryGetValue(key, out string value))
            {
                // Only "true" in any letter case and "1" are true; any other value present, such
                // as "yes", gives false rather than the default. Bare flags parse as "true".
                return value.ToLowerInvariant() == "true" || value == "1";
            }
            return defaultValue;
        }

        public override string ToString()
        {
            // Pairs render as "[key, value]" from KeyValuePair.ToString, so the output is not in
            // the input syntax and cannot be parsed back.
            return $"[[{FunctionName}:{string.Join(",", Parameters)}]]";
        }
    }

    /// <summary>
    /// Known function names that Clara can invoke
    /// </summary>
    public static class ClaraFunctionNames
    {
        // Spatial functions
        public const string Point = "point";
        public const string StopPoint = "stop_point";
        /// <summary>
        /// Both spellings are accepted names for stopping a point.
        /// </summary>
        public const string StopPointAlias = "stoppoint";
        public const string TriggerEvent = "trigger_event";

        // Avatar animation functions
        public const string Animate = "animate";
        public const string AnimationWait = "animation_wait";
        public const string StopAnimation = "stop_animation";

        // Portal functions
        public const string EnterSpace = "enter_space";

        // Utility functions
        public const string TakeScreenshot = "take_screenshot";
    }
}
