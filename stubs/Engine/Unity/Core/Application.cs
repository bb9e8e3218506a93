// Stand-in for UnityEngine.Application: paths under a temp folder, platform facts, the log event, Quit/OpenURL.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum SystemLanguage { Afrikaans = 0, Arabic = 1, Chinese = 6, Czech = 7, Danish = 8, Dutch = 9, English = 10, French = 14, German = 15, Italian = 21, Japanese = 22, Korean = 23, Polish = 27, Portuguese = 28, Russian = 30, Spanish = 34, Swedish = 35, Turkish = 37, Unknown = 43 }
    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>
        /// Unlike Unity, which gives each platform its own data folders, every path here sits under
        /// one temp folder named with the process id, so two processes never share files and
        /// ResetState deletes the whole tree.
        /// </summary>
        static readonly string root = Path.Combine(Path.GetTempPath(), "spaces-standin-" + Environment.ProcessId);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;

        public static string persistentDataPath { get { var p = Path.Combine(root, "persistent"); Directory.CreateDirectory(p); return p; } }
        public static string temporaryCachePath { get { var p = Path.Combine(root, "cache"); Directory.CreateDirectory(p); return p; } }
        public static string dataPath { get { var p = Path.Combine(root, "data"); Directory.CreateDirectory(p); return p; } }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// Fixed values: isPlaying is always true and isEditor false, whereas Unity reports false
        /// for isPlaying in the editor outside play mode.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Spaces";
        public static string companyName { get; set; } = "Melritec";
        public static string identifier { get; set; } = "com.melritec.spaces";
        public static string unityVersion => "2022.3.0f1";
        public static string absoluteURL => "";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.DeveloperBuild;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>URLs the code asked to open (there is no browser here).</summary>
        public static string lastOpenedURL { get; private set; }
        public static bool hasQuit { get; private set; }

        public static void OpenURL(string url) { lastOpenedURL = url; Debug.Log("OpenURL: " + url); }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Unlike Unity, which ends the player, this ignores exitCode and keeps the process
        /// running: it only sets hasQuit, raises quitting and sends OnApplicationQuit.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            hasQuit = true;
            quitting?.Invoke();
            foreach (var go in Engine.gameObjects.ToArray())
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && Object.IsAlive(mb)) Messages.Call(mb, "OnApplicationQuit");
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        internal static void ResetState()
        {
            lastOpenedURL = null;
            hasQuit = false;
            quitting = null;
            wantsToQuit = null;
            focusChanged = null;
            platform = RuntimePlatform.LinuxPlayer;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
