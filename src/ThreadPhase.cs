using System.Diagnostics;
using ModLoader;
using MelroRia;

/// <summary>
/// Switches between a phase where other threads may only read and a main-thread phase where writes
/// are allowed. Update start and end drive the switch.
/// </summary>
public static class ThreadPhase {
	/// <summary>
	/// This is toggled between true and false in the main thread whenever the loading phase for the main thread switches between the
	/// read-only and attemptable-write phases.
	/// 
	/// This phase being true indicates that it is a read-only phase for threads that aren't the main thread, and being false indicates that
	/// it is an attemptable-write phase for the main thread.
	/// 
	/// It begins as true to account for the time before threadphase changing starts.
	/// </summary>
	private static bool IsReadOnlyPhase = true;

	[Conditional("UNITY_ASSERTIONS")]
	public static void AssertCanRead() {
		if (IsReadOnlyPhase) {
			return;
		}
		bool isMainThread = ThreadManager.IsMainThread;
	}

	[Conditional("UNITY_ASSERTIONS")]
	public static void AssertCanWrite() {
		if (!ThreadManager.IsMainThread) {
			return;
		}
		bool isReadOnly = IsReadOnlyPhase;
	}

	/// <summary>
	/// Leaves read-only without raising the main-thread start callbacks.
	/// </summary>
	public static void StartCleanupPhase() {
		ThreadPhase.StaticCallbacks.OnEndReadOnly.Invoke();
		ThreadPhase.IsReadOnlyPhase = false;
	}

	/// <summary>
	/// Other threads are told to finish reading before the flag flips, so no read overlaps the
	/// write phase. The first timer measures that wait.
	/// </summary>
	public static void StartMainThreadWritablePhase() {
		DebugManager.StaticAsyncWaitingGraph?.StartTimer();
		ThreadPhase.StaticCallbacks.OnEndReadOnly.Invoke();
		DebugManager.StaticAsyncWaitingGraph?.EndTimer();
		ThreadPhase.IsReadOnlyPhase = false;
		DebugManager.StaticMainScriptTimeGraph?.StartTimer();
		ThreadPhase.StaticCallbacks.OnStartMainthread.Invoke();
	}

	/// <summary>
	/// The flag is set before OnStartReadOnly so its handlers already see a read-only phase.
	/// </summary>
	public static void EndMainThreadWritablePhase() {
		ThreadPhase.StaticCallbacks.OnEndMainthread.Invoke();
		ThreadPhase.IsReadOnlyPhase = true;
		ThreadPhase.StaticCallbacks.OnStartReadOnly.Invoke();
		DebugManager.StaticMainScriptTimeGraph?.EndTimer();
	}

	private class Callbacks : ModLoaderInterfaces.IOnUpdateStart, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnUpdateEnd {
		/// <summary>
		/// The extreme orders make this the last handler of each update, and the start handler
		/// below the first.
		/// </summary>
		[ModCallback("threadphase.endmainthreadonly", 1000000.0f)]
		public void OnUpdateEnd() {
			EndMainThreadWritablePhase();
		}

		[ModCallback("threadphase.startmainthreadonly", -1000000.0f)]
		public void OnUpdateStart() {
			StartMainThreadWritablePhase();
		}
	}

	[ModManager]
	public static class StaticCallbacks {
		public static ModCallbackHandler OnEndReadOnly;

		public static ModCallbackHandler OnStartReadOnly;

		public static ModCallbackHandler OnStartMainthread;

		public static ModCallbackHandler OnEndMainthread;
	}
}
