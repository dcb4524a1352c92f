using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using UnityEngine;
using Unity.Burst.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Binary max-heap stored 1-based: entry i has parent i &gt;&gt; 1 and children 2i and 2i + 1,
    /// so index 5 sits under 2. Index 0 holds a sentinel Pair that is never part of the heap.
    /// </summary>
    public struct UnsafeNativeMaxHeap<TKey, TValue, TKeyComparer, TAlloc> : IDisposable
        where TKey : unmanaged
        where TValue : unmanaged
        where TKeyComparer : struct, IUnsafeComparer<TKey>
        where TAlloc : struct, IUnsafeAllocator
    {
        /// <summary>
        /// Always holds the sentinel at index 0, so data.Count is one more than the number of
        /// entries.
        /// </summary>
        UnsafeNativeList<Pair, TAlloc> data;

        public int Count => data.Count - 1;
        public bool IsEmpty => data.Count == 1;
        /// <summary>
        /// One slot of the list's capacity goes to the sentinel.
        /// </summary>
        public int Capacity => data.Capacity - 1;

        public UnsafeNativeMaxHeap(int capacity)
        {
            // One extra slot for the sentinel.
            data = new UnsafeNativeList<Pair, TAlloc>(capacity + 1);
            // set this out of bounds entry in case of some crazy look up
            data.Add(new Pair());
        }

        public void Clear()
        {
            // This also drops the sentinel, so it must be re-added at once or Count would read -1.
            data.Clear();
            
            // set this out of bounds entry in case of some crazy look up
            data.Add(new Pair());
        }

        public bool TryPeekMax(out Pair data)
        {
            if (IsEmpty)
            {
                data = default;
                return false;
            }
            data = this.data[1];
            return true;
        }

        /// <summary>
        /// The heap must not be empty; use TryPeekMax when Count may be 0.
        /// </summary>
        public Pair PeekMax() => data[1];

        /// <summary>
        /// Writing a new key through this ref does not re-sift, so changing it can break heap
        /// order.
        /// </summary>
        public ref TKey PeekMaxKeyRef() => ref data.GetRef(1).key;

        /// <summary>
        /// index is 0-based over the heap layout, not sorted order; index 0 is the max.
        /// </summary>
        public ref TValue PeekAtIndexValueRef(int index) => ref data.GetRef(index + 1).value;

        public Pair PeekAtIndex(int index) => data[index + 1];

        /// <summary>
        /// Sift-up: only a strictly greater child swaps, so equal keys stop the climb and their
        /// order is not kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(TKey key, TValue value)
        {
            // add it at the end
            int childIndex = data.Count;
            data.PrepareAdd() = new Pair() { key = key, value = value };

            // first entry, don't need to keep sorted
            if (Hint.Unlikely(childIndex <= 1))
                return;
            
            ref var child = ref data.GetRef(childIndex);
            // The parent ref is taken before childIndex is tested, so at the root this reads index
            // 0, which the sentinel keeps in bounds.
            ref var parent = ref data.GetRef(childIndex >> 1);
            while ( childIndex > 1 && (new TKeyComparer()).Compare(ref child.key, ref parent.key) > 0 )
            {
                // the child is greater than the parent, so swap them and look at the parent
                UnsafeNativeHelper.Swap(ref child, ref parent);
                
                childIndex >>= 1;

                // child now follows the moved value into the parent slot.
                child = ref parent;
                // Same as above: at childIndex 1 this reads the sentinel, and the loop then ends
                // on childIndex > 1.
                parent = ref data.GetRef(childIndex >> 1);
            }
        }

        /// <summary>
        /// Same sift-up as Add(TKey, TValue).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Add(ref TKey key, ref TValue value)
        {
            // add it at the end
            int childIndex = data.Count;
            data.PrepareAdd() = new Pair() { key = key, value = value };

            // first entry, don't need to keep sorted
            if (Hint.Unlikely(childIndex <= 1))
                return;
            
            ref var child = ref data.GetRef(childIndex);
            ref var parent = ref data.GetRef(childIndex >> 1);
            while ( childIndex > 1 && (new TKeyComparer()).Compare(ref child.key, ref parent.key) > 0 )
            {
                UnsafeNativeHelper.Swap(ref child, ref parent);
                
                childIndex >>= 1;

                child = ref parent;
                parent = ref data.GetRef(childIndex >> 1);
            }
        }
        
        /// <summary>
        /// The heap must not be empty; use TryExtractMax when Count may be 0.
        /// </summary>
        public Pair ExtractMax()
        {
            var maximal = data[1];
            RemoveMaximal();
            return maximal;
        }
        
        public bool TryExtractMax(out Pair pair)
        {
            if (Hint.Likely(data.Count > 1))
            {
                pair = data[1];
                RemoveMaximal();
                return true;
            }
            pair = default;
            return false;
        }

        public bool TryExtractMaxValue(out TValue val)
        {
            if (Hint.Likely(data.Count > 1))
            {
                val = data.GetRef(1).value;
                RemoveMaximal();
                return true;
            }
            val = default;
            return false;
        }

        /// <summary>
        /// Sift-down from index 1 after the top entry is removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        void RemoveMaximal()
        {
            // don't need to null the front since it's value types
            data.RemoveSwapBackVoid(1);
            
            // Zero or one entry left: nothing to reorder.
            if (Hint.Unlikely(data.Count <= 1))
                return;
            
            // Indices below maxIndex have a left child. With data.Count 5 (entries 1..4), maxIndex
            // is 3: index 2 has child 4, index 3 has none.
            int maxIndex = (data.Count + 1) >> 1;

            var index = 1;
            while (index < maxIndex)
            {
                var leftIndex = index << 1;
                var rightIndex = leftIndex + 1;
                
                ref var parent = ref data.GetRef(index);
                ref var left = ref data.GetRef(leftIndex);
                if ((new TKeyComparer()).Compare(ref left.key, ref parent.key) > 0)
                {
                    // the left child is greater than the parent
                    // we want to bring the greater child up to get the max heap property
                    // if it exists, else just swap us with the left
                    if (rightIndex < data.Count)
                    {
                        ref var right = ref data.GetRef(rightIndex);
                        if ((new TKeyComparer()).Compare(ref right.key, ref left.key) > 0)
                        {
                            UnsafeNativeHelper.Swap(ref right, ref parent);
                            index = rightIndex;
                            continue;
                        }
                        
                        // falls through to final swap since left >= right
                    }

                    UnsafeNativeHelper.Swap(ref left, ref parent);
                    index = leftIndex;
                }
                else
                {
                    // stop if right doesn't exist (we know left <= parent)
                    if (rightIndex >= data.Count)
                        break;
                    
                    // left <= parent here, so if right beats parent it is also the larger child.
                    ref var right = ref data.GetRef(rightIndex);
                    if ((new TKeyComparer()).Compare(ref right.key, ref parent.key) <= 0)
                        break; // the right child is smaller than the parent, we're done
                    
                    // the right child is greater than the parent, so swap them
                    UnsafeNativeHelper.Swap(ref right, ref parent);
                    index = rightIndex;
                }
            }
        }

        public void Dispose()
        {
            this.data.Dispose();
        }

        public struct Pair
        {
            public TKey key;
            public TValue value;
        }
    }
}
