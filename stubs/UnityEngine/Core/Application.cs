// Stand-in for Unity's Application: fixed headless player values, log events and Quit for the frame loop.
using System;
using System.IO;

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
		public static bool isPlaying => true;
		public static bool isFocused { get; internal set; } = true;
		public static bool runInBackground { get; set; } = true;
		public static int targetFrameRate { get; set; } = -1;
		public static string unityVersion => "2022.3.0f1";
		public static string version => "1.0";
		public static string productName => "Game";
		public static string companyName => "DefaultCompany";
		public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
		public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
		public static string persistentDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", companyName, productName);

		/// <summary>Ends the frame loop after this frame, once OnApplicationQuit has run.</summary>
		public static void Quit() => EngineLoop.QuitRequested = true;

		public static void OpenURL(string url)
		{
		}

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
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSaveInEditor = 4,
		NotEditable = 8,
		DontSaveInBuild = 16,
		DontUnloadUnusedAsset = 32,
		DontSave = 52,
		HideAndDontSave = 61
	}
}
