/*
 * Copies runs of unmanaged elements between managed arrays, UnsafeNativeArray and Unity
 * NativeArray.
 */
using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    public static class UnsafeNativeArrayUtility
    {
        public static unsafe void Copy<T, TAlloc>(T[] source, int sourceIndex,
            UnsafeNativeArray<T, TAlloc> destination, int destinationIndex, int length)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            // The Slice throws when destinationIndex plus length passes destination.Length, and
            // the source Span constructor throws for a bad source range, both before anything is
            // copied.
            var target = new Span<T>(destination.GetPointer(), destination.Length).Slice(destinationIndex, length);
            new Span<T>(source, sourceIndex, length).CopyTo(target);
        }

        /// <summary>
        /// The destination must already hold destinationIndex + length elements.
        /// </summary>
        public static void Copy<T, TAlloc>(UnsafeNativeArray<T, TAlloc> source, int sourceIndex,
            NativeArray<T> destination, int destinationIndex, int length)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            // Copies element by element through both indexers, so any range check is theirs.
            for (int i = 0; i < length; i++)
            {
                destination[destinationIndex + i] = source[sourceIndex + i];
            }
        }
    }
}
