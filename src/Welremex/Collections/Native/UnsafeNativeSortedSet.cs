/*
 * Keeps values sorted by TComp in one native list, using binary search both to test membership and
 * to find where a value goes. TryAdd searches once and reuses that result, inserting only when the
 * value is absent. Add with a search result inserts even when an equal value exists. Removal by
 * index leaves the rest in order.
 */
using System;

namespace Welremex.Collections.Native
{
    public struct UnsafeNativeSortedSet<T, TComp, TAlloc> : IDisposable
        where T : unmanaged
        where TComp : struct, IUnsafeComparer<T>
        where TAlloc : struct, IUnsafeAllocator
    {
        public UnsafeNativeList<T, TAlloc> values;

        public UnsafeNativeSortedSet(int capacity)
        {
            values = new UnsafeNativeList<T, TAlloc>(capacity);
        }

        public int Count => values.Count;

        public void Dispose()
        {
            values.Dispose();
        }

        public void Clear()
        {
            values.Clear();
        }

        public void RemoveAt(int idx)
        {
            values.RemoveAtVoid(idx);
        }
        
        /// <summary>
        /// Removes and returns the last value, which is the greatest by TComp while the order is
        /// kept.
        /// </summary>
        public T PopLast() => values.RemoveLast();
        
        public bool TryAdd(T val) => TryAdd(ref val);
        
        public bool TryAdd(ref T val)
        {
            if(!Contains(ref val, out var foundIndex))
            {
                Add(ref val, foundIndex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// ~ turns a negative search result into its slot, so -2 becomes 1. A slot equal to Count
        /// appends instead of inserting.
        /// </summary>
        public void Add(ref T val, int binarySearchResult)
        {
            if (binarySearchResult < 0)
                binarySearchResult = ~binarySearchResult;
                
            if (binarySearchResult < values.Count)
                values.Insert(binarySearchResult, ref val);
            else
                values.PrepareAdd() = val;
        }

        public bool Contains(ref T key)
           => this.values.BinarySearch<TComp>(ref key) >= 0;

        public bool Contains(T key) => Contains(ref key);
        
        public bool Contains(ref T key, out int foundIndex)
        {
            foundIndex = this.values.BinarySearch<TComp>(ref key);
            return foundIndex >= 0;
        }

        #region ref returns
        public ref T GetAtIndex(int idx) => ref values.GetRef(idx);
        public ref T GetAtIndex(ref int idx) => ref values.GetRef(idx);
        #endregion
    }
}
