/*
 * Keeps keys sorted by TComp in one native list, with values in a parallel list at matching
 * indices. Every insert and removal therefore touches both lists at the same index. Lookups
 * binary-search the keys. Add reuses the search result to choose the slot, inserting with a shift
 * of later entries or appending when the slot is past the end. Equal keys are not rejected.
 * Dispose frees both lists.
 */
using System;

namespace Welremex.Collections.Native
{
    public struct UnsafeNativeSortedList<TKey, TVal, TComp, TAlloc> : IDisposable
        where TKey : unmanaged
        where TVal : unmanaged
        where TComp : struct, IUnsafeComparer<TKey>
        where TAlloc : struct, IUnsafeAllocator
    {
        public UnsafeNativeList<TKey, TAlloc> keys;
        public UnsafeNativeList<TVal, TAlloc> vals;

        public UnsafeNativeSortedList(int capacity)
        {
            keys = new UnsafeNativeList<TKey, TAlloc>(capacity);
            vals = new UnsafeNativeList<TVal, TAlloc>(capacity);
        }

        public int Count => keys.Count;

        public void Dispose()
        {
            keys.Dispose();
            vals.Dispose();
        }

        public void Clear()
        {
            keys.Clear();
            vals.Clear();
        }

        /// <summary>
        /// Removes the key and the value at one index so the two lists stay aligned.
        /// </summary>
        public void RemoveAt(int idx)
        {
            keys.RemoveAtVoid(idx);
            vals.RemoveAtVoid(idx);
        }
        
        /// <summary>
        /// The key must be present, because the index from Contains goes straight to GetRef with no
        /// sign check.
        /// </summary>
        public ref TVal GetValue(ref TKey key)
        {
            Contains(ref key, out int idx);
            return ref vals.GetRef(idx);
        }

        public void Add(TKey key, TVal val)
            => Add(ref key, ref val);
        
        public void Add(ref TKey key, ref TVal val)
        {
            Contains(ref key, out int foundIndex);
            Add(ref key, ref val, foundIndex);
        }
        
        /// <summary>
        /// A negative search result becomes an index through ~, so -3 becomes 2. With keys [2, 5,
        /// 9] the new key lands before 9. Index 3 equals Count and takes the append branch.
        /// </summary>
        public void Add(ref TKey key, ref TVal val, int binarySearchResult)
        {
            if (binarySearchResult < 0)
                binarySearchResult = ~binarySearchResult;
            
            if (binarySearchResult < keys.Count)
            {
                keys.Insert(binarySearchResult, ref key);
                vals.Insert(binarySearchResult, ref val);
            }
            else
            {
                keys.PrepareAdd() = key;
                vals.PrepareAdd() = val;
            }
        }

        public bool Contains(ref TKey key)
           => this.keys.BinarySearch<TComp>(ref key) >= 0;

        public bool Contains(TKey key) => Contains(ref key);
        
        public bool Contains(ref TKey key, out int foundIndex)
        {
            foundIndex = this.keys.BinarySearch<TComp>(ref key);
            return foundIndex >= 0;
        }

        #region ref returns
        public ref TKey GetKeyAtIndex(ref int idx) => ref keys.GetRef(idx);

        public ref TKey GetKeyAtIndex(int idx) => ref keys.GetRef(idx);
        
        public ref TVal GetValueAtIndex(ref int idx) => ref vals.GetRef(idx);
        
        public ref TVal GetValueAtIndex(int idx) => ref vals.GetRef(idx);
        #endregion
    }
}
