// Stand-in for Unity: Time. Each frame is a fixed step of game time: 1/60 s, or 1/captureFramerate
// when that is set, times timeScale. realtimeSinceStartup is the wall clock.
using System.Diagnostics;

namespace UnityEngine
{
    /// <summary>The frame clock, advanced by the frame loop at the start of every frame.</summary>
    public class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_time;
        private static double s_unscaledTime;
        private static float s_deltaTime;
        private static float s_unscaledDeltaTime;
        private static int s_frameCount;
        private static float s_timeScale = 1f;
        private static int s_captureFramerate;

        /// <summary>Game seconds that the current frame adds (the step times timeScale).</summary>
        public static float deltaTime
        {
            get { return s_deltaTime; }
        }

        /// <summary>The same as deltaTime: the step is fixed, so its smoothed value is the step itself.</summary>
        public static float smoothDeltaTime
        {
            get { return s_deltaTime; }
        }

        /// <summary>Seconds of the current frame's step, whatever timeScale is.</summary>
        public static float unscaledDeltaTime
        {
            get { return s_unscaledDeltaTime; }
        }

        /// <summary>Game seconds since the start, as of the current frame.</summary>
        public static float time
        {
            get { return (float)s_time; }
        }

        /// <summary>Seconds since the start as of the current frame, whatever timeScale is.</summary>
        public static float unscaledTime
        {
            get { return (float)s_unscaledTime; }
        }

        /// <summary>Game seconds since the scene was loaded; with the one scene, the same as time.</summary>
        public static float timeSinceLevelLoad
        {
            get { return (float)s_time; }
        }

        /// <summary>Wall-clock seconds since the run started.</summary>
        public static float realtimeSinceStartup
        {
            get { return (float)s_clock.Elapsed.TotalSeconds; }
        }

        /// <summary>The number of the current frame; the first frame is 1 and set-up before it sees 0.</summary>
        public static int frameCount
        {
            get { return s_frameCount; }
        }

        /// <summary>How fast game time runs: 1 is normal, 0 stops deltaTime (pause).</summary>
        public static float timeScale
        {
            get { return s_timeScale; }
            set { s_timeScale = value; }
        }

        /// <summary>When above 0, each frame's step is 1/captureFramerate seconds instead of 1/60.</summary>
        public static int captureFramerate
        {
            get { return s_captureFramerate; }
            set { s_captureFramerate = value; }
        }

        /// <summary>Starts the next frame: the frame count goes up and the clocks move by one step.</summary>
        internal static void Advance()
        {
            s_frameCount++;
            s_unscaledDeltaTime = s_captureFramerate > 0 ? 1f / s_captureFramerate : 1f / 60f;
            s_deltaTime = s_unscaledDeltaTime * s_timeScale;
            s_time += s_deltaTime;
            s_unscaledTime += s_unscaledDeltaTime;
        }

        /// <summary>Back to the start: frame 0, no time passed, normal speed, wall clock restarted.</summary>
        internal static void Reset()
        {
            s_time = 0;
            s_unscaledTime = 0;
            s_deltaTime = 0f;
            s_unscaledDeltaTime = 0f;
            s_frameCount = 0;
            s_timeScale = 1f;
            s_captureFramerate = 0;
            s_clock.Restart();
        }
    }
}
