namespace Welremex.Collections.Native
{
    public static class UnsafeReferenceExtensions
    {
        /// <summary>
        /// The first element in place; every copy of the reference reaches the same value. Needs
        /// IsAllocated.
        /// </summary>
        public static unsafe ref T GetRef<T, TAlloc>(this UnsafeReference<T, TAlloc> reference)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
            => ref *reference.GetPointer();
    }
}
