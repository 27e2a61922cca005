// Stand-in for Unity's Time: a fixed 1/60 s a frame, so runs repeat exactly.
namespace UnityEngine
{
    public static class Time
    {
        public const float FrameStep = 1f / 60f;

        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime => FrameStep * timeScale;
        public static float unscaledDeltaTime => FrameStep;
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup => unscaledTime;
        public static double timeAsDouble => time;
        public static double realtimeSinceStartupAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time;

        internal static void Advance()
        {
            frameCount++;
            unscaledTime += FrameStep;
            time += deltaTime;
        }
    }
}
