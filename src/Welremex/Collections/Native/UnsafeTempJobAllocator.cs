/*
 * The same allocate-and-free pair as the persistent allocator, with Allocator.TempJob on both
 * sides.
 */
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Memory handed to jobs for a few frames (Allocator.TempJob).
    /// </summary>
    public struct UnsafeTempJobAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length)
            where T : unmanaged
            => UnsafeNativeHelper.Malloc<T>(length, Allocator.TempJob);

        public unsafe void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            UnsafeNativeHelper.Free(ptr.GetPointer(), Allocator.TempJob);
            // The reference passed by ref is reset, so it no longer holds the freed pointer.
            ptr = default;
        }
    }
}
