// Stand-in for Unity's engine (UnityEngine): Time — the clock the stand-in player (StandIn.Player) advances
// once a frame: real time in the host, fixed steps in tests.
namespace UnityEngine
{
    public static partial class Time
    {
        internal static double s_time, s_unscaledTime, s_fixedTime;
        internal static float s_deltaTime, s_unscaledDeltaTime;
        internal static bool s_inFixedStep;

        public static float time => (float)(s_inFixedStep ? s_fixedTime : s_time);
        public static double timeAsDouble => s_inFixedStep ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static float unscaledDeltaTime => s_inFixedStep ? fixedDeltaTime : s_unscaledDeltaTime;
        public static float fixedTime => (float)s_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble => StandIn.Player.RealtimeNow();
    }
}
