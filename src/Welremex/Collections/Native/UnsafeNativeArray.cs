using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Fixed-length array in TAlloc memory. Copies share the memory, so dispose only one; the
    /// default value is not allocated.
    /// </summary>
    public unsafe struct UnsafeNativeArray<T, TAlloc> : IDisposable
        where T : unmanaged
        where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeReference<T, TAlloc> data;
        int length;

        public UnsafeNativeArray(int length, NativeArrayOptions options)
        {
            data = new UnsafeReference<T, TAlloc>(length, options);
            this.length = length;
        }

        /// <summary>
        /// Wraps existing memory; Dispose hands it to TAlloc, so use UnsafeDummyAllocator for a
        /// view that must not free it.
        /// </summary>
        public UnsafeNativeArray(T* pointer, int length)
        {
            data = new UnsafeReference<T, TAlloc>(pointer);
            this.length = length;
        }

        public int Length => length;

        public bool IsAllocated => data.IsAllocated;

        public T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => data.GetPointer()[index];
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => data.GetPointer()[index] = value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T GetRef(int index) => ref data.GetPointer()[index];

        public T* GetPointer() => data.GetPointer();

        /// <summary>
        /// A NativeArray view of the same memory for engine calls; disposing the borrow leaves the
        /// memory to this array.
        /// </summary>
        public Borrowed BorrowNativeArray()
            => new Borrowed { Array = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(data.GetPointer(), length, Allocator.None) };

        public struct Borrowed : IDisposable
        {
            public NativeArray<T> Array;

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Zeroes every element; the length stays.
        /// </summary>
        public void Clear()
        {
            UnsafeUtility.MemClear(data.GetPointer(), (long)sizeof(T) * length);
        }

        /// <summary>
        /// Sorts count elements from start in comparer order; equal elements may swap.
        /// </summary>
        public void SortUnstable<TComp>(int start, int count, TComp comparer)
            where TComp : struct, IUnsafeComparer<T>
        {
            UnsafeNativeHelper.SortUnstable(data.GetPointer() + start, count, comparer);
        }

        public void Dispose()
        {
            data.Dispose();
            length = 0;
        }
    }
}
