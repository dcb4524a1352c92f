// Stand-in for Unity's Debug: log lines go to stdout and to Application's log events, from any thread.
using System;
using System.Threading;

namespace UnityEngine
{
	public static class Debug
	{
		static int mainThread;

		public static bool isDebugBuild => false;

		/// <summary>The thread that first creates a GameObject or runs a frame is the main thread.</summary>
		internal static void MarkMainThread() => Interlocked.CompareExchange(ref mainThread, Environment.CurrentManagedThreadId, 0);

		public static void Log(object message) => Write(LogType.Log, message);
		public static void LogWarning(object message) => Write(LogType.Warning, message);
		public static void LogError(object message) => Write(LogType.Error, message);
		public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
		public static void LogException(Exception exception) => LogException(exception, null);

		public static void LogException(Exception exception, Object context)
		{
			Emit(LogType.Exception, $"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "");
		}

		static void Write(LogType type, object message) => Emit(type, message?.ToString() ?? "Null", "");

		static void Emit(LogType type, string text, string stackTrace)
		{
			Console.Out.WriteLine(stackTrace.Length > 0 && type == LogType.Exception ? text + Environment.NewLine + stackTrace : text);
			Application.RaiseLog(text, stackTrace, type, mainThread == 0 || mainThread == Environment.CurrentManagedThreadId);
		}
	}
}
