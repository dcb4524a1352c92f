using System;
using System.Collections;
using System.Collections.Generic;

namespace Welremex.Collections
{
    /// <summary>
    /// Pairs kept sorted by key in two arrays, with index access. Contains gives the key's index, or the
    /// index where it belongs, which Add/AddOverride take to skip a second search. Without a comparer the
    /// keys' own ordering (IComparable) is used.
    /// </summary>
    public class SortedList<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>
    {
        readonly IComparer<TKey> comparer;
        TKey[] keys;
        TValue[] values;
        int count;

        public SortedList(int capacity) : this(capacity, null)
        {
        }

        public SortedList(int capacity, Func<TKey, TKey, int> comparer)
        {
            keys = new TKey[System.Math.Max(capacity, 1)];
            values = new TValue[keys.Length];
            this.comparer = comparer == null ? Comparer<TKey>.Default : Comparer<TKey>.Create((a, b) => comparer(a, b));
        }

        public int Count => count;

        public IEnumerable<TKey> Keys => new ArraySegment<TKey>(keys, 0, count);

        public IEnumerable<TValue> Values => new ArraySegment<TValue>(values, 0, count);

        /// <summary>
        /// Setting adds the key if it isn't there yet.
        /// </summary>
        public TValue this[TKey key]
        {
            get => Contains(key, out int index) ? values[index] : throw new KeyNotFoundException(key?.ToString());
            set => AddOverride(key, value, Search(key));
        }

        /// <summary>
        /// True with the key's index, or false with the index where the key would be inserted.
        /// </summary>
        public bool Contains(TKey key, out int index)
        {
            index = Search(key);
            return index < count && comparer.Compare(keys[index], key) == 0;
        }

        public bool ContainsKey(TKey key) => Contains(key, out _);

        public bool TryGetValue(TKey key, out TValue value)
        {
            bool found = Contains(key, out int index);
            value = found ? values[index] : default;
            return found;
        }

        /// <summary>
        /// Adds the pair, or replaces the value when the key is already there.
        /// </summary>
        public void Add(TKey key, TValue value) => AddOverride(key, value, Search(key));

        /// <summary>
        /// Inserts at index, which must be the one Contains gave for this key.
        /// </summary>
        public void Add(TKey key, TValue value, int index)
        {
            if (count == keys.Length)
            {
                Array.Resize(ref keys, count * 2);
                Array.Resize(ref values, count * 2);
            }
            Array.Copy(keys, index, keys, index + 1, count - index);
            Array.Copy(values, index, values, index + 1, count - index);
            keys[index] = key;
            values[index] = value;
            count++;
        }

        /// <summary>
        /// Like Add with an index, but replaces the value if the key is already at index.
        /// </summary>
        public void AddOverride(TKey key, TValue value, int index)
        {
            if (index < count && comparer.Compare(keys[index], key) == 0)
            {
                values[index] = value;
            }
            else
            {
                Add(key, value, index);
            }
        }

        public TKey GetKeyAtIndex(int index) => keys[CheckIndex(index)];

        public TValue GetValueAtIndex(int index) => values[CheckIndex(index)];

        public ref TValue GetValueAtIndexRef(int index) => ref values[CheckIndex(index)];

        public void SetValueAtIndex(int index, TValue value) => values[CheckIndex(index)] = value;

        public bool Remove(TKey key)
        {
            if (!Contains(key, out int index))
            {
                return false;
            }
            RemoveAt(index, 1);
            return true;
        }

        public void RemoveAt(int index) => RemoveAt(index, 1);

        /// <summary>
        /// Removes count pairs from index on.
        /// </summary>
        public void RemoveAt(int index, int count)
        {
            if (index < 0 || count < 0 || index + count > this.count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            Array.Copy(keys, index + count, keys, index, this.count - index - count);
            Array.Copy(values, index + count, values, index, this.count - index - count);
            this.count -= count;
            Array.Clear(keys, this.count, count);
            Array.Clear(values, this.count, count);
        }

        /// <summary>
        /// Empties the list; clearMemory (the default) also drops the references it held.
        /// </summary>
        public void Clear(bool clearMemory = true)
        {
            if (clearMemory)
            {
                Array.Clear(keys, 0, count);
                Array.Clear(values, 0, count);
            }
            count = 0;
        }

        public List<TValue> CloneValues() => new List<TValue>(Values);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            for (int i = 0; i < count; i++)
            {
                yield return new KeyValuePair<TKey, TValue>(keys[i], values[i]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        int Search(TKey key)
        {
            int low = 0;
            int high = count - 1;
            while (low <= high)
            {
                int middle = low + (high - low) / 2;
                int c = comparer.Compare(keys[middle], key);
                if (c == 0)
                {
                    return middle;
                }
                if (c < 0)
                {
                    low = middle + 1;
                }
                else
                {
                    high = middle - 1;
                }
            }
            return low;
        }

        int CheckIndex(int index)
        {
            if ((uint)index >= (uint)count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            return index;
        }
    }
}
