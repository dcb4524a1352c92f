using System;
using System.Collections.Generic;

namespace Welremex.Collections
{
    /// <summary>
    /// Unique values kept sorted in an array, with index access. Without a comparer the values' own
    /// ordering (IComparable) is used.
    /// </summary>
    public class SortedSet<T>
    {
        readonly IComparer<T> comparer;
        T[] items;
        int count;

        public SortedSet(int capacity, IComparer<T> comparer)
        {
            items = new T[System.Math.Max(capacity, 1)];
            this.comparer = comparer ?? Comparer<T>.Default;
        }

        public int Count => count;

        public T this[int index] => (uint)index < (uint)count ? items[index] : throw new ArgumentOutOfRangeException(nameof(index));

        /// <summary>
        /// Inserts the value in order unless an equal one is already there.
        /// </summary>
        public void AddIfUnique(T value)
        {
            int index = Array.BinarySearch(items, 0, count, value, comparer);
            if (index >= 0)
            {
                return;
            }
            index = ~index;
            if (count == items.Length)
            {
                Array.Resize(ref items, count * 2);
            }
            Array.Copy(items, index, items, index + 1, count - index);
            items[index] = value;
            count++;
        }

        public bool Contains(T value) => Array.BinarySearch(items, 0, count, value, comparer) >= 0;

        public void Clear()
        {
            Array.Clear(items, 0, count);
            count = 0;
        }
    }
}
