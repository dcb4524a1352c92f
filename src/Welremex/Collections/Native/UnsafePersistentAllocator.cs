/*
 * Backs containers such as UnsafeNativeArray with Allocator.Persistent memory through
 * UnsafeNativeHelper.
 */
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Long-lived memory, freed only by Dispose (Allocator.Persistent).
    /// </summary>
    public struct UnsafePersistentAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length)
            where T : unmanaged
            => UnsafeNativeHelper.Malloc<T>(length, Allocator.Persistent);

        public unsafe void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            UnsafeNativeHelper.Free(ptr.GetPointer(), Allocator.Persistent);
            // Clearing the caller's reference by ref leaves it holding no pointer to the freed
            // block.
            ptr = default;
        }
    }
}
