// Stand-in for Unity's Time: frame and fixed-step clocks advanced by the frame loop from a steady clock.
using System;
using System.Diagnostics;
using System.Threading;

namespace UnityEngine
{
	public static class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double lastReal, fixedTimeD, timeD;
		static float dt, unscaledDt;
		static bool inFixed;

		public static int frameCount { get; private set; }
		public static int renderedFrameCount => frameCount;
		public static float time => inFixed ? (float)fixedTimeD : (float)timeD;
		public static double timeAsDouble => inFixed ? fixedTimeD : timeD;
		public static float deltaTime => inFixed ? fixedDeltaTime : dt;
		public static float unscaledDeltaTime => unscaledDt;
		public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
		public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float maximumDeltaTime { get; set; } = 1f / 3f;
		public static float timeScale { get; set; } = 1f;

		internal static void BeginFrame()
		{
			double now = clock.Elapsed.TotalSeconds;
			unscaledDt = frameCount == 0 ? 0.02f : (float)(now - lastReal);
			lastReal = now;
			frameCount++;
			dt = Math.Min(unscaledDt, maximumDeltaTime) * timeScale;
			timeD += dt;
		}

		/// <summary>True while a fixed step is due; Time then reads the fixed clock.</summary>
		internal static bool StepFixed()
		{
			if (fixedDeltaTime <= 0f || fixedTimeD + fixedDeltaTime > timeD)
			{
				return false;
			}
			fixedTimeD += fixedDeltaTime;
			inFixed = true;
			return true;
		}

		internal static void EndFixed() => inFixed = false;

		/// <summary>Waits out the rest of the frame when a frame rate is asked for (vSyncCount at 60 Hz).</summary>
		internal static void Pace()
		{
			int rate = QualitySettings.vSyncCount > 0 ? 60 / QualitySettings.vSyncCount : 0;
			if (rate > 0)
			{
				double wait = lastReal + 1.0 / rate - clock.Elapsed.TotalSeconds;
				if (wait > 0)
				{
					Thread.Sleep(TimeSpan.FromSeconds(wait));
				}
			}
		}
	}
}
