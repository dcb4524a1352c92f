// Stand-in for Unity's Profiler, as in a development player: it can be switched on, but records nothing; the memory figures come from the .NET runtime.
using System;

namespace UnityEngine.Profiling
{
	public static class Profiler
	{
		public static bool supported => true;
		public static bool enabled { get; set; }
		public static bool enableBinaryLog { get; set; }
		public static string logFile { get; set; } = "";

		public static void EndThreadProfiling()
		{
		}

		public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
		public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
		public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
		public static long GetTotalReservedMemoryLong() => Environment.WorkingSet;
	}
}
