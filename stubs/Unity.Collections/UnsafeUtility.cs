// Stand-in for Unity's UnsafeUtility: raw unmanaged memory through NativeMemory, with a live-allocation count for leak checks.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        static long liveAllocations;
        static NativeLeakDetectionMode leakDetectionMode = NativeLeakDetectionMode.Enabled;

        /// <summary>Temp memory is frame-scoped in Unity, so only other allocators count towards leaks.</summary>
        static bool Tracked(Allocator allocator) => allocator > Allocator.Temp;

        public static void* Malloc(long size, int alignment, Allocator allocator)
        {
            void* ptr = NativeMemory.AlignedAlloc((nuint)System.Math.Max(size, 1), (nuint)System.Math.Max(alignment, 1));
            if (Tracked(allocator))
                Interlocked.Increment(ref liveAllocations);
            return ptr;
        }

        /// <summary>Memory under Allocator.None is not owned, so it is left alone.</summary>
        public static void Free(void* memory, Allocator allocator)
        {
            if (memory == null || allocator <= Allocator.None)
                return;
            NativeMemory.AlignedFree(memory);
            if (Tracked(allocator))
                Interlocked.Decrement(ref liveAllocations);
        }

        public static void MemCpy(void* destination, void* source, long size)
            => Buffer.MemoryCopy(source, destination, size, size);

        /// <summary>Source and destination may overlap.</summary>
        public static void MemMove(void* destination, void* source, long size)
            => Buffer.MemoryCopy(source, destination, size, size);

        public static void MemClear(void* destination, long size)
            => NativeMemory.Clear(destination, (nuint)size);

        public static int SizeOf<T>() where T : struct => SysUnsafe.SizeOf<T>();

        public static int AlignOf<T>() where T : struct => System.Math.Min(SysUnsafe.SizeOf<T>() & -SysUnsafe.SizeOf<T>(), 16);

        public static void* AddressOf<T>(ref T output) where T : struct => SysUnsafe.AsPointer(ref output);

        public static void SetLeakDetectionMode(NativeLeakDetectionMode value) => leakDetectionMode = value;

        /// <summary>Number of Persistent/TempJob allocations not freed yet; 0 when leak detection is disabled.</summary>
        public static int CheckForLeaks()
            => leakDetectionMode == NativeLeakDetectionMode.Disabled ? 0 : (int)Interlocked.Read(ref liveAllocations);
    }
}
