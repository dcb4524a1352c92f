/*
 * Wraps a Dictionary and adds three struct enumerators built on its enumerator, so walking the map
 * allocates nothing when they are used directly. RawEnumerator yields keys and a ref to each
 * stored value. ValueEnumerator and PairEnumerator build on it and return copies.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Welremex.Collections
{
    /// <summary>
    /// A hash map with enumerators that need no allocation; the raw enumerator hands out values by ref.
    /// Don't insert or remove while enumerating.
    /// </summary>
    public class Hashmap<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> map;

        public Hashmap(int capacity)
        {
            map = new Dictionary<TKey, TValue>(capacity);
        }

        /// <summary>
        /// Adds the pair, or replaces the value of an existing key.
        /// </summary>
        public void Insert(TKey key, TValue value) => map[key] = value;

        public bool Remove(TKey key) => map.Remove(key);

        public bool TryGetValue(TKey key, out TValue value) => map.TryGetValue(key, out value);

        public void Clear() => map.Clear();

        public RawEnumerator GetRawEnumerator() => new RawEnumerator(map);

        public ValueEnumerator GetValueEnumerator() => new ValueEnumerator(map);

        public PairEnumerator GetPairEnumerator() => new PairEnumerator(map);

        public struct RawEnumerator
        {
            /// <summary>
            /// Kept beside the enumerator so CurrentValue can look the current key up again.
            /// </summary>
            readonly Dictionary<TKey, TValue> map;
            Dictionary<TKey, TValue>.Enumerator inner;

            internal RawEnumerator(Dictionary<TKey, TValue> map)
            {
                this.map = map;
                inner = map.GetEnumerator();
            }

            public bool MoveNext() => inner.MoveNext();

            public TKey CurrentKey => inner.Current.Key;

            /// <summary>
            /// Finds the key a second time and returns a ref into the dictionary's storage.
            /// Assigning through it changes the stored value without counting as a modification, so
            /// enumeration carries on.
            /// </summary>
            public ref TValue CurrentValue => ref CollectionsMarshal.GetValueRefOrNullRef(map, inner.Current.Key);
        }

        public struct ValueEnumerator
        {
            RawEnumerator raw;

            internal ValueEnumerator(Dictionary<TKey, TValue> map)
            {
                raw = new RawEnumerator(map);
            }

            public bool MoveNext() => raw.MoveNext();

            /// <summary>
            /// Returns a copy of the value; changes to it do not reach the map.
            /// </summary>
            public TValue Current => raw.CurrentValue;
        }

        public struct PairEnumerator
        {
            RawEnumerator raw;

            internal PairEnumerator(Dictionary<TKey, TValue> map)
            {
                raw = new RawEnumerator(map);
            }

            public bool MoveNext() => raw.MoveNext();

            public (TKey, TValue) Current => (raw.CurrentKey, raw.CurrentValue);
        }
    }
}
