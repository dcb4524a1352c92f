/*
 * Keeps the displayed time of day in step with the game clock by driving the sky's cycle ticks.
 * UpdateTime stores each received tick count and restarts a stopwatch. Update then blends from the
 * previous to the received time over the next second, and after that extrapolates at the game time
 * scale. Static shadow setters apply to the sky's light, or queue the value until a sky exists.
 * Ticks use TimeSpan units, so one day is 864,000,000,000 ticks.
 */
using System;
using Welremex;
using UnityEngine;
using UnityEngine.Rendering;

public struct TimeManager {
	public string FullDate {
		get {
		    DateTime date = new DateTime(TicksNow);
		    return string.Format("{0}-{1}-{2} {3:d2}:{4:d2}", date.Year, date.Month, date.Day, date.Hour, date.Minute);
		}
	}
	public bool IsSun {
		get {
			float hour = Hour;
			return hour > 4.5f && hour < 20f;
		}
	}

	public int HourFloored {
		get {
			// Time of day in whole hours: ticks modulo one day, divided by one hour's ticks. For
			// example, 1.5 days gives 12.
			return (int)(TicksNow % 864000000000L / 36000000000L);
		}
	}

	public int MinuteFloored {
		get {
			return (int)(TicksNow % 36000000000L / 600000000L);
		}
	}

	public float Hour {
		get {
			return TicksNow % 864000000000L / 3.6E+10f;
		}
	}

	public float Minute {
		get {
			return TicksNow % 36000000000L / 600000000f;
		}
	}

	/// <summary>
	/// Without a sky yet, the setting is kept and applied by Update once one exists. The three
	/// setters share the same pending flag, and each marks its own value as set, so Update
	/// applies only the values that were set.
	/// </summary>
	public static void SetShadowResolution(LightShadowResolution shadowRes) {
		TOD_Sky instance = TOD_Sky.Instance;
		if (instance == null) {
			ShouldUpdateSettings = true;
			HasNewShadowResolution = true;
			NewShadowResolution = shadowRes;
			return;
		}
		instance.Components.LightSource.shadowResolution = shadowRes;
	}

	public static void SetShadows(LightShadows state) {
		TOD_Sky instance = TOD_Sky.Instance;
		if (instance == null) {
			ShouldUpdateSettings = true;
			HasNewShadowsState = true;
			NewShadowsState = state;
			return;
		}
		instance.Components.LightSource.shadows = state;
	}

	public static void SetShadowBias(float bias) {
		TOD_Sky instance = TOD_Sky.Instance;
		if (instance == null) {
			ShouldUpdateSettings = true;
			HasNewShadowBias = true;
			NewShadowBias = bias;
			return;
		}
		instance.Components.LightSource.shadowBias = bias;
	}

	public void UpdateTime(long ticks, int gameTimeScale) {
		// Starts from the sky's currently shown ticks so the new blend continues from what is on
		// screen. The first call, or a missing sky, starts at the received value.
		if (TicksPrevious == 0L || TOD_Sky.Instance == null) {
			TicksPrevious = ticks;
		} else {
			TicksPrevious = TOD_Sky.Instance.Cycle.Ticks;
		}
		TicksNow = ticks;
		GameTimeScale = gameTimeScale;
		if (TimeSinceUpdate == null) {
			TimeSinceUpdate = new System.Diagnostics.Stopwatch();
		}
		TimeSinceUpdate.Reset();
		TimeSinceUpdate.Start();
		// A gap of more than three hours of game time (108,000,000,000 ticks) snaps instead of
		// blending.
		if (System.Math.Abs(TicksNow - TicksPrevious) > 108000000000L) {
			TicksPrevious = TicksNow;
		}
	}

	private bool TryGetInstance(out TOD_Sky inst) {
		inst = TOD_Sky.Instance;
		return inst != null;
	}

	public void Update() {
		TOD_Sky tod_Sky;
		if (ShouldUpdateSettings && TryGetInstance(out tod_Sky)) {
			if (HasNewShadowResolution) tod_Sky.Components.LightSource.shadowResolution = NewShadowResolution;
			if (HasNewShadowsState) tod_Sky.Components.LightSource.shadows = NewShadowsState;
			if (HasNewShadowBias) tod_Sky.Components.LightSource.shadowBias = NewShadowBias;
			// Pending flags are cleared only once a sky exists and the values have been applied.
			HasNewShadowResolution = HasNewShadowsState = HasNewShadowBias = false;
			ShouldUpdateSettings = false;
		}
		if (TimeSinceUpdate != null && TimeSinceUpdate.IsRunning) {
			if (!TryGetInstance(out tod_Sky)) {
			   return;
		    }
			double totalSeconds = TimeSinceUpdate.Elapsed.TotalSeconds;
			// After one second, extrapolates from TicksNow. 0.000277777785 is about 1/3600, so
			// each real second adds GameTimeScale game seconds. With scale 60 and 2 s elapsed, the
			// sky shows TicksNow plus one minute.
			if (totalSeconds >= 1.0) {
				if (GameTimeScale != null) {
					tod_Sky.Cycle.Ticks = TicksNow + (long)(3.6E+10 * (totalSeconds - 1.0) * ((float)GameTimeScale * 0.000277777785f));
					return;
				}
			} else {
				// Within the first second, blends linearly from the previous ticks to the received
				// ticks.
				tod_Sky.Cycle.Ticks = (long)Welremex.Math.Lerp(TicksPrevious, TicksNow, totalSeconds);
			}
		}
	}

	public void Reset() {
		// GameTimeScale is static, so this clears it for every instance.
		GameTimeScale = null;
		TicksPrevious = 0L;
		TicksNow = 0L;
	}

	public struct GameTimeSpan {
		public TimeSpan Value;

		public int TotalDayCount {
			get {
				return (int)(this.Value.Ticks / 864000000000L);
			}
		}

		public GameTimeSpan(TimeSpan val) {
			this.Value = val;
		}
		
		public static GameTimeSpan FromGameTicks(long ticks) {
			return new GameTimeSpan(new TimeSpan(ticks));
		}

		public static GameTimeSpan FromRealTicks(long ticks) {
			// The cast requires GameTimeScale to have been set by UpdateTime; real ticks times the
			// scale give game ticks.
			return new GameTimeSpan(new TimeSpan(ticks * (int)TimeManager.GameTimeScale));
		}

		public static GameTimeSpan FromGameSeconds(long seconds) {
			return new GameTimeSpan(new TimeSpan(seconds * 10000000L));
		}

		public static GameTimeSpan FromGameHours(double hours) {
			return new GameTimeSpan(TimeSpan.FromHours(hours));
		}

		public static GameTimeSpan FromRealHours(double hours) {
			return new GameTimeSpan(TimeSpan.FromHours(hours * (int)TimeManager.GameTimeScale));
		}

		public static GameTimeSpan FromGameDays(double days) {
			return new GameTimeSpan(TimeSpan.FromDays(days));
		}

		public static GameTimeSpan FromGameTimeSpan(TimeSpan timeSpan) {
			return new GameTimeSpan(timeSpan);
		}

		public static GameTimeSpan FromRealTimeSpan(TimeSpan timeSpan) {
			return new GameTimeSpan(TimeSpan.FromTicks(timeSpan.Ticks * ((long)TimeManager.GameTimeScale)));
		}

		public TimeSpan GetRealTimeSpan() {
			return TimeSpan.FromTicks(this.Value.Ticks / (int)TimeManager.GameTimeScale);
		}

		public string ColonyDate() {
			int totalDayCount = TotalDayCount - GameManager.WorldContext.ActiveColony.CreationDate.TotalDayCount;
			// The day count is relative to the active colony's creation date; hours and minutes
			// are those of the span's current day.
			return string.Format("day {0}, {1:00}:{2:00}", totalDayCount, this.Value.Hours, this.Value.Minutes);
		}
	}

	public long TicksNow;
	public long TicksPrevious;
	private static int? GameTimeScale;
	public System.Diagnostics.Stopwatch TimeSinceUpdate;
	private static bool ShouldUpdateSettings;
	private static LightShadowResolution NewShadowResolution;
	private static LightShadows NewShadowsState;
	private static float NewShadowBias;
	private static bool HasNewShadowResolution;
	private static bool HasNewShadowsState;
	private static bool HasNewShadowBias;
}
