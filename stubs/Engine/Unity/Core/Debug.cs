// Stand-in for UnityEngine.Debug and its log: messages go to standard output and to Application.logMessageReceived.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        /// <summary>Where log lines are written; Host keeps standard output.</summary>
        public static TextWriter Output = Console.Out;
        /// <summary>
        /// This is always true here. Unity returns false in player builds that are not development
        /// builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        /// <summary>
        /// The context object is ignored here, while Unity uses it to link the message to that
        /// object in the Editor console. The stack trace passed on is the current stack, not the
        /// exception's own, and log types other than Error and Exception get no trace at all.
        /// </summary>
        internal static void Write(LogType type, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Error || type == LogType.Assert ? "Error: " : type == LogType.Exception ? "Exception: " : "";
            lock (typeof(Debug)) Output?.WriteLine(prefix + text);
            Application.RaiseLog(text, type == LogType.Exception || type == LogType.Error ? Environment.StackTrace : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args), context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args), context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);
        public static void LogAssertionFormat(string format, params object[] args) => Write(LogType.Assert, string.Format(format, args), null);

        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, object message, Object context) { if (!condition) Write(LogType.Assert, message, context); }
        [Conditional("UNITY_ASSERTIONS")] public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Write(LogType.Assert, string.Format(format, args), null); }

        /// <summary>
        /// The Draw methods and Break do nothing here. Unity draws the lines in the Scene view, and
        /// Break pauses the Editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }
}
