/*
 * The same allocate-and-free pair as the persistent allocator, with Allocator.Temp on both sides.
 */
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Short-lived memory on one thread (Allocator.Temp); still freed by Dispose.
    /// </summary>
    public struct UnsafeTempAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length)
            where T : unmanaged
            => UnsafeNativeHelper.Malloc<T>(length, Allocator.Temp);

        public unsafe void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            UnsafeNativeHelper.Free(ptr.GetPointer(), Allocator.Temp);
            // The reference passed by ref is reset, so it no longer holds the freed pointer.
            ptr = default;
        }
    }
}
