// Stand-in of the engine's Time: advanced by EngineLoop.Frame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_time, s_unscaled;

        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)s_unscaled;
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;

        /// <summary>True once the clock is at the moment; a microsecond short counts, as summed frame times round.</summary>
        internal static bool Reached(double at) => s_time + 1e-6 >= at;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            s_unscaled += dt;
            // Unlike Unity, which caps deltaTime at Time.maximumDeltaTime, this stub scales a
            // frame of any length as given, however long it is.
            deltaTime = dt * timeScale;
            s_time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            s_time = s_unscaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
            frameCount = 0;
        }
    }
}
