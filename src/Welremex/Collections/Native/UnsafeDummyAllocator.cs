namespace Welremex.Collections.Native
{
    /// <summary>
    /// For views over memory someone else owns: allocates nothing (Malloc gives null) and frees
    /// nothing, so disposing a view leaves the memory alone.
    /// </summary>
    public struct UnsafeDummyAllocator : IUnsafeAllocator
    {
        public unsafe T* Malloc<T>(int length)
            where T : unmanaged
            => null;

        public void Free<T, TAlloc>(ref UnsafeReference<T, TAlloc> ptr)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            ptr = default;
        }
    }
}
