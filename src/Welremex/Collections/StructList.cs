using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Welremex.Collections
{
    /// <summary>
    /// A growable list that is a struct around an array and a count, used instead of List&lt;T&gt; to
    /// hand out elements by ref. The default value is unallocated (IsAllocated false, Count 0) and
    /// allocates on its first Add. Copies share the array but not the count, so keep one instance
    /// (a field) and mutate that.
    /// </summary>
    public struct StructList<T>
    {
        T[] items;
        int count;

        /// <summary>
        /// Allocates exactly capacity slots.
        /// </summary>
        public StructList(int capacity)
        {
            items = new T[capacity];
            count = 0;
        }

        public bool IsAllocated => items != null;

        public int Count => count;

        public int Capacity => items?.Length ?? 0;

        public ref T this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                CheckIndex(index);
                return ref items[index];
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref T GetAt(int index)
        {
            CheckIndex(index);
            return ref items[index];
        }

        void CheckIndex(int index)
        {
            if ((uint)index >= (uint)count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        public bool Contains(T item)
        {
            return items != null && Array.IndexOf(items, item, 0, count) >= 0;
        }

        public void Add(T item)
        {
            if (items == null || count == items.Length)
            {
                Array.Resize(ref items, System.Math.Max(4, count * 2));
            }
            items[count++] = item;
        }

        /// <summary>
        /// Add for a list known to have room.
        /// </summary>
        public void AddNoResize(T item)
        {
            items[count++] = item;
        }

        public void RemoveAt(int index)
        {
            RemoveAt(index, 1);
        }

        /// <summary>
        /// Removes count elements from index on; later elements move up in order.
        /// </summary>
        public void RemoveAt(int index, int count)
        {
            if (index < 0 || count < 0 || index + count > this.count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            Array.Copy(items, index + count, items, index, this.count - index - count);
            this.count -= count;
            Array.Clear(items, this.count, count);
        }

        public T RemoveLast()
        {
            T item = GetAt(count - 1);
            items[--count] = default;
            return item;
        }

        /// <summary>
        /// Empties the list and drops its references.
        /// </summary>
        public void Clear()
        {
            if (items != null)
            {
                Array.Clear(items, 0, count);
            }
            count = 0;
        }

        /// <summary>
        /// Empties the list without clearing the array; for element types that hold no references.
        /// </summary>
        public void ClearBlittables()
        {
            count = 0;
        }

        public void Sort(Comparison<T> comparison)
        {
            Sort(Comparer<T>.Create(comparison));
        }

        public void Sort(IComparer<T> comparer)
        {
            if (count > 1)
            {
                Array.Sort(items, 0, count, comparer);
            }
        }
    }
}
