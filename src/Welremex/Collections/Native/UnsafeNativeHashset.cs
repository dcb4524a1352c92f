using System;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Set of unique values in TAlloc memory: an UnsafeNativeDictionary with no values. As with
    /// the dictionary, pass it by ref and dispose only one copy.
    /// </summary>
    public struct UnsafeNativeHashset<T, THash, TAlloc> : IDisposable
        where T : unmanaged
        where THash : struct, IUnsafeHashing<T>
        where TAlloc : struct, IUnsafeAllocator
    {
        UnsafeNativeDictionary<T, byte, THash, TAlloc> items;

        public UnsafeNativeHashset(int capacity)
        {
            items = new UnsafeNativeDictionary<T, byte, THash, TAlloc>(capacity);
        }

        public int Count => items.Count;

        /// <summary>
        /// False when the value was already present.
        /// </summary>
        public bool TryInsert(T value) => items.TryInsert(value, 0);

        public void Clear() => items.Clear();

        public void Dispose() => items.Dispose();

        public EnumeratorRaw GetEnumeratorRaw() => new EnumeratorRaw { raw = items.GetEnumeratorRaw() };

        public struct EnumeratorRaw
        {
            internal UnsafeNativeDictionary<T, byte, THash, TAlloc>.EnumeratorRaw raw;

            public bool MoveNext(out T value)
            {
                bool found = raw.MoveNext();
                value = found ? raw.GetCurrentKey() : default;
                return found;
            }
        }
    }
}
