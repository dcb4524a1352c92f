using System;
using System.Diagnostics;
using ModLoaderInterfaces;

namespace Welremex
{
    /// <summary>
    /// The game's steady clock, independent of UnityEngine.Time and readable from any thread. The plain
    /// values read the clock now; the ThisFrame/PreviousFrame values are taken once per frame at the start
    /// of the update (before the thread phase switches), so everything in one frame sees the same time.
    /// </summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static long ticksThisFrame;
        static long ticksPreviousFrame;

        public static long TicksSinceStart => clock.Elapsed.Ticks;

        public static long MillisecondsSinceStart => clock.ElapsedMilliseconds;

        public static double SecondsSinceStartDouble => clock.Elapsed.TotalSeconds;

        public static long MillisecondsSinceStartThisFrame => ticksThisFrame / TimeSpan.TicksPerMillisecond;

        public static long MillisecondsSinceStartPreviousFrame => ticksPreviousFrame / TimeSpan.TicksPerMillisecond;

        public static double SecondsSinceStartDoubleThisFrame => (double)ticksThisFrame / TimeSpan.TicksPerSecond;

        /// <summary>
        /// Length of the last frame in seconds.
        /// </summary>
        public static float SecondsLastFrame => (float)((double)(ticksThisFrame - ticksPreviousFrame) / TimeSpan.TicksPerSecond);

        public static float unscaledDeltaTime => SecondsLastFrame;

        /// <summary>
        /// Local date and time for file names, e.g. 2024-05-01_13-45-10.
        /// </summary>
        public static string FullTimeStamp()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        }

        static void NewFrame()
        {
            ticksPreviousFrame = ticksThisFrame;
            ticksThisFrame = clock.Elapsed.Ticks;
        }

        class Callbacks : IOnUpdateStart
        {
            [ModLoader.ModCallback("welremex.time.newframe", -2000000f)]
            public void OnUpdateStart()
            {
                NewFrame();
            }
        }
    }
}
