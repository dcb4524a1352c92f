using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Growable list in TAlloc memory. Count and capacity live in the struct, so a copy does not
    /// see later adds: pass it by ref (or hold it in an UnsafeReference) and dispose only one copy.
    /// Growing moves the elements, so refs taken before an add may dangle.
    /// </summary>
    public unsafe struct UnsafeNativeList<T, TAlloc> : IDisposable
        where T : unmanaged
        where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeReference<T, TAlloc> data;
        int count;
        int capacity;

        public UnsafeNativeList(int capacity)
        {
            this.capacity = Math.Max(capacity, 1);
            data = new UnsafeReference<T, TAlloc>(this.capacity, NativeArrayOptions.UninitializedMemory);
            count = 0;
        }

        public int Count => count;

        public int Capacity => capacity;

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

        /// <summary>
        /// A view of the first Count elements; it is not allocated separately, so disposing it
        /// does nothing, and it goes stale once the list grows.
        /// </summary>
        public UnsafeNativeArray<T, UnsafeDummyAllocator> BorrowArray()
            => new UnsafeNativeArray<T, UnsafeDummyAllocator>(data.GetPointer(), count);

        public void Add(T item) => PrepareAdd() = item;

        public void Add(ref T item) => PrepareAdd() = item;

        /// <summary>
        /// Adds an element with undefined content and returns it to be filled in.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T PrepareAdd()
        {
            if (count == capacity)
                Grow(count + 1);
            return ref data.GetPointer()[count++];
        }

        /// <summary>
        /// As PrepareAdd, but the caller guarantees spare capacity (see EnsureSpareCapacity).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T PrepareAddNoResize() => ref data.GetPointer()[count++];

        public void EnsureSpareCapacity(int spare)
        {
            if (count + spare > capacity)
                Grow(count + spare);
        }

        public void Insert(int index, T item) => Insert(index, ref item);

        /// <summary>
        /// Shifts the elements from index on up by one; index may equal Count.
        /// </summary>
        public void Insert(int index, ref T item)
        {
            if (count == capacity)
                Grow(count + 1);
            T* pointer = data.GetPointer();
            UnsafeUtility.MemMove(pointer + index + 1, pointer + index, (long)sizeof(T) * (count - index));
            pointer[index] = item;
            count++;
        }

        public T RemoveAt(int index)
        {
            T item = data.GetPointer()[index];
            RemoveAtVoid(index);
            return item;
        }

        /// <summary>
        /// Keeps the order: the elements after index shift down by one.
        /// </summary>
        public void RemoveAtVoid(int index)
        {
            T* pointer = data.GetPointer();
            count--;
            UnsafeUtility.MemMove(pointer + index, pointer + index + 1, (long)sizeof(T) * (count - index));
        }

        /// <summary>
        /// Moves the last element into index, so the order is not kept.
        /// </summary>
        public void RemoveSwapBackVoid(int index)
        {
            T* pointer = data.GetPointer();
            pointer[index] = pointer[--count];
        }

        /// <summary>
        /// The list must not be empty.
        /// </summary>
        public T RemoveLast() => data.GetPointer()[--count];

        public void Clear() => count = 0;

        /// <summary>
        /// Drops the elements from newCount on; a larger newCount is ignored.
        /// </summary>
        public void TruncateTo(int newCount) => count = Math.Min(count, newCount);

        /// <summary>
        /// Sets Count without touching the memory; newCount must not exceed Capacity, and any
        /// elements it exposes hold whatever was there.
        /// </summary>
        public void SetCountUnsafe(int newCount) => count = newCount;

        public void SortUnstable<TComp>(TComp comparer)
            where TComp : struct, IUnsafeComparer<T>
        {
            UnsafeNativeHelper.SortUnstable(data.GetPointer(), count, comparer);
        }

        /// <summary>
        /// The list must be sorted by TComp. Gives the index of an equal element, or the
        /// complement of the insertion point.
        /// </summary>
        public int BinarySearch<TComp>(ref T key)
            where TComp : struct, IUnsafeComparer<T>
            => UnsafeNativeHelper.BinarySearch<T, TComp>(data.GetPointer(), count, ref key);

        /// <summary>
        /// Capacity at least doubles, so adds stay amortised O(1).
        /// </summary>
        void Grow(int needed)
        {
            capacity = Math.Max(needed, capacity * 2);
            data = new UnsafeReference<T, TAlloc>(UnsafeNativeHelper.Resize<T, TAlloc>(data.GetPointer(), count, capacity));
        }

        public void Dispose()
        {
            data.Dispose();
            count = 0;
            capacity = 0;
        }
    }
}
