// Stand-in for UnityEngine.Time: game time advanced by a fixed step per frame (deterministic).
namespace UnityEngine
{
    public static partial class Time
    {
        static double s_Time, s_FixedTime, s_Unscaled, s_LevelLoad;
        static float s_DeltaTime, s_UnscaledDelta;
        static int s_FrameCount;
        static bool s_InFixed;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// This is stored but never read here; in Unity a nonzero value makes each frame advance
        /// time by a fixed step.
        /// </summary>
        public static int captureFramerate { get; set; }

        public static float time => s_InFixed ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        /// <summary>
        /// This is the unsmoothed scaled delta; Unity smooths it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float unscaledTime => (float)s_Unscaled;
        public static double unscaledTimeAsDouble => s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float fixedUnscaledTime => (float)s_FixedTime;
        /// <summary>
        /// Here this is the sum of the frame times passed to BeginFrame, not a wall clock as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static double realtimeSinceStartupAsDouble => s_Unscaled;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoad);
        public static int frameCount => s_FrameCount;
        public static bool inFixedTimeStep => s_InFixed;

        internal static void ResetClock()
        {
            s_Time = s_FixedTime = s_Unscaled = s_LevelLoad = 0;
            s_DeltaTime = s_UnscaledDelta = 0;
            s_FrameCount = 0;
            s_InFixed = false;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }

        internal static void BeginFrame(float frameTime)
        {
            s_FrameCount++;
            s_UnscaledDelta = frameTime;
            s_Unscaled += frameTime;
            s_DeltaTime = System.Math.Min(frameTime, maximumDeltaTime) * timeScale;
            s_Time += s_DeltaTime;
        }

        internal static bool NextFixedStep()
        {
            if (fixedDeltaTime <= 0 || s_FixedTime + fixedDeltaTime > s_Time + 1e-7) return false;
            s_FixedTime += fixedDeltaTime;
            s_InFixed = true;
            return true;
        }
        internal static void EndFixedStep() { s_InFixed = false; }
        internal static void LevelLoaded() { s_LevelLoad = s_Time; }
    }
}
