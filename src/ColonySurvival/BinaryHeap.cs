using System;

namespace ColonySurvival
{
    /// <summary>
    /// Min-heap of values ordered by their keys through the comparison given at construction.
    /// Entries with equal keys come out in no particular order.
    /// </summary>
    public class BinaryHeap<TKey, TValue>
    {
        private TKey[] keys;
        private TValue[] values;
        private readonly Comparison<TKey> comparison;

        public BinaryHeap(int capacity, Comparison<TKey> comparison)
        {
            keys = new TKey[Math.Max(capacity, 1)];
            values = new TValue[keys.Length];
            this.comparison = comparison;
        }

        public int Count { get; private set; }

        public void Add(TKey key, TValue value)
        {
            if (Count == keys.Length)
            {
                Array.Resize(ref keys, Count * 2);
                Array.Resize(ref values, Count * 2);
            }
            // Sift up: parents larger than the new key move down into the hole.
            int index = Count++;
            while (index > 0)
            {
                int parent = (index - 1) / 2;
                if (comparison(keys[parent], key) <= 0)
                    break;
                keys[index] = keys[parent];
                values[index] = values[parent];
                index = parent;
            }
            keys[index] = key;
            values[index] = value;
        }

        /// <summary>
        /// Throws when the heap is empty.
        /// </summary>
        public TKey PeekMinKey()
        {
            if (Count == 0)
                throw new InvalidOperationException("Heap is empty");
            return keys[0];
        }

        /// <summary>
        /// Removes the entry with the smallest key and returns its value; throws when empty.
        /// </summary>
        public TValue ExtractValueMin()
        {
            if (Count == 0)
                throw new InvalidOperationException("Heap is empty");
            TValue result = values[0];
            Count--;
            TKey key = keys[Count];
            TValue value = values[Count];
            keys[Count] = default;
            values[Count] = default;
            if (Count > 0)
            {
                // Sift the last entry down from the root, always following the smaller child.
                int index = 0;
                while (true)
                {
                    int child = index * 2 + 1;
                    if (child >= Count)
                        break;
                    if (child + 1 < Count && comparison(keys[child + 1], keys[child]) < 0)
                        child++;
                    if (comparison(key, keys[child]) <= 0)
                        break;
                    keys[index] = keys[child];
                    values[index] = values[child];
                    index = child;
                }
                keys[index] = key;
                values[index] = value;
            }
            return result;
        }
    }
}
