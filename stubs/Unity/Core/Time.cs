// Stand-in for the Unity engine: Time. EngineHost.Frame advances it by a fixed step; only
// realtimeSinceStartup follows the wall clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        internal static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static double s_Time, s_UnscaledTime, s_FixedTime, s_FixedUnscaledTime, s_LevelLoadTime;
        internal static float s_DeltaTime, s_UnscaledDeltaTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedTimeStep;
        static float s_TimeScale = 1f;
        static float s_FixedDeltaTime = 0.02f;

        public static float time => s_InFixedTimeStep ? (float)s_FixedTime : (float)s_Time;
        public static double timeAsDouble => s_InFixedTimeStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixedTimeStep ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// Returns the unsmoothed frame delta, unlike Unity, which averages it over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        public static float fixedTime => (float)s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => (float)s_FixedUnscaledTime;
        public static double fixedUnscaledTimeAsDouble => s_FixedUnscaledTime;
        public static float fixedUnscaledDeltaTime => s_FixedDeltaTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value > 0.0001f ? value : 0.0001f; }
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = value < 0f ? 0f : value; }
        public static int frameCount => s_FrameCount;
        public static int renderedFrameCount => s_FrameCount;
        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;
        public static float timeSinceLevelLoad => (float)(s_Time - s_LevelLoadTime);
        public static double timeSinceLevelLoadAsDouble => s_Time - s_LevelLoadTime;
        public static bool inFixedTimeStep => s_InFixedTimeStep;
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime { get; set; }
    }
}
