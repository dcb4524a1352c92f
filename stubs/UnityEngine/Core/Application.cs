// Stand-in for Unity's Application: fixed headless player values, log events and Quit for the frame loop.
using System;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;
		public static event LogCallback logMessageReceivedThreaded;
		public static event Action quitting;

		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static bool isEditor => false;
		public static bool isFocused { get; internal set; } = true;
		public static string unityVersion => "2022.3.0f1";

		/// <summary>Ends the frame loop after this frame, once OnApplicationQuit has run.</summary>
		public static void Quit() => EngineLoop.QuitRequested = true;

		internal static void RaiseQuitting() => quitting?.Invoke();

		internal static void RaiseLog(string condition, string stackTrace, LogType type, bool mainThread)
		{
			logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
			if (mainThread)
			{
				logMessageReceived?.Invoke(condition, stackTrace, type);
			}
		}
	}

	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	public enum LogType
	{
		Error,
		Assert,
		Warning,
		Log,
		Exception
	}

	[Flags]
	public enum HideFlags
	{
		None = 0,
		DontSave = 52
	}
}
