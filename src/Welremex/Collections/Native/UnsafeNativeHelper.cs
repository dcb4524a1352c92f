using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    public static class UnsafeNativeHelper
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T temp = a;
            a = b;
            b = temp;
        }

        /// <summary>
        /// Spreads a hash code over all bits (a murmur3 finaliser), so masking off the low bits
        /// works even for keys like chunk positions, which are multiples of 16. Never negative.
        /// </summary>
        internal static int Mix(int hash)
        {
            uint h = (uint)hash;
            h ^= h >> 16;
            h *= 0x85ebca6b;
            h ^= h >> 13;
            h *= 0xc2b2ae35;
            h ^= h >> 16;
            return (int)(h & int.MaxValue);
        }

        /// <summary>
        /// length counts elements of T; the memory is not cleared.
        /// </summary>
        internal static unsafe T* Malloc<T>(int length, Allocator allocator)
            where T : unmanaged
            => (T*)UnsafeUtility.Malloc((long)sizeof(T) * length, UnsafeUtility.AlignOf<T>(), allocator);

        internal static unsafe void Free(void* pointer, Allocator allocator)
            => UnsafeUtility.Free(pointer, allocator);

        /// <summary>
        /// Frees a pointer that came from TAlloc.
        /// </summary>
        internal static unsafe void Free<T, TAlloc>(T* pointer)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            var reference = new UnsafeReference<T, TAlloc>(pointer);
            reference.Dispose();
        }

        /// <summary>
        /// Allocates count elements from TAlloc and copies the first used ones from the old block,
        /// which is then freed. The new tail is not cleared.
        /// </summary>
        internal static unsafe T* Resize<T, TAlloc>(T* old, int used, int count)
            where T : unmanaged
            where TAlloc : struct, IUnsafeAllocator
        {
            T* pointer = new TAlloc().Malloc<T>(count);
            if (used > 0)
                UnsafeUtility.MemCpy(pointer, old, (long)sizeof(T) * used);
            Free<T, TAlloc>(old);
            return pointer;
        }

        internal static unsafe void SortUnstable<T, TComp>(T* pointer, int count, TComp comparer)
            where T : unmanaged
            where TComp : struct, IUnsafeComparer<T>
            => new Span<T>(pointer, count).Sort(new Comparer<T, TComp> { comparer = comparer });

        /// <summary>
        /// The index of an equal element, or the complement of the insertion point when there is
        /// none.
        /// </summary>
        internal static unsafe int BinarySearch<T, TComp>(T* pointer, int count, ref T key)
            where T : unmanaged
            where TComp : struct, IUnsafeComparer<T>
        {
            var comparer = new TComp();
            int low = 0, high = count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int c = comparer.Compare(ref pointer[mid], ref key);
                if (c == 0)
                    return mid;
                if (c < 0)
                    low = mid + 1;
                else
                    high = mid - 1;
            }
            return ~low;
        }

        struct Comparer<T, TComp> : IComparer<T>
            where TComp : struct, IUnsafeComparer<T>
        {
            public TComp comparer;

            public int Compare(T a, T b) => comparer.Compare(ref a, ref b);
        }
    }
}
