using System;
using System.Runtime.CompilerServices;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Chained hash map in TAlloc memory. Entries sit in one array and keep their internal index
    /// until removed, so TryFindInternalEntryIndex + GetInternalValueRef reach a value in place.
    /// State lives in the struct: pass it by ref and dispose only one copy. Adding may move the
    /// entries, so refs taken before an insert may dangle.
    /// </summary>
    public unsafe struct UnsafeNativeDictionary<TKey, TValue, THash, TAlloc> : IDisposable
        where TKey : unmanaged
        where TValue : unmanaged
        where THash : struct, IUnsafeHashing<TKey>
        where TAlloc : struct, IUnsafeAllocator
    {
        public struct Entry
        {
            public TKey key;
            public TValue value;
            /// <summary>
            /// Next entry in the bucket (or in the free list) plus one; 0 ends the chain.
            /// </summary>
            public int next;
            /// <summary>
            /// -1 while the entry is free.
            /// </summary>
            public int hash;
        }

        public struct KeyValue
        {
            public TKey key;
            public TValue value;
        }

        /// <summary>
        /// First entry of each bucket plus one; the length is a power of two.
        /// </summary>
        UnsafeNativeArray<int, TAlloc> buckets;
        UnsafeNativeArray<Entry, TAlloc> entries;
        /// <summary>
        /// Entries handed out so far, free ones included.
        /// </summary>
        int used;
        int freeList;
        int freeCount;

        public UnsafeNativeDictionary(int capacity)
        {
            int size = 4;
            while (size < capacity)
                size <<= 1;
            buckets = new UnsafeNativeArray<int, TAlloc>(size, NativeArrayOptions.ClearMemory);
            entries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
            used = 0;
            freeList = 0;
            freeCount = 0;
        }

        public int Count => used - freeCount;

        public bool IsAllocated => buckets.IsAllocated;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int Hash(ref TKey key) => UnsafeNativeHelper.Mix(new THash().GetHashCode(ref key));

        public bool TryFindInternalEntryIndex(TKey key, out int index)
        {
            if (used - freeCount > 0)
            {
                int hash = Hash(ref key);
                var hasher = new THash();
                for (int i = buckets[hash & (buckets.Length - 1)] - 1; i >= 0; i = entries.GetRef(i).next - 1)
                {
                    ref Entry entry = ref entries.GetRef(i);
                    if (entry.hash == hash && hasher.Equals(ref entry.key, ref key))
                    {
                        index = i;
                        return true;
                    }
                }
            }
            index = -1;
            return false;
        }

        /// <summary>
        /// index must come from TryFindInternalEntryIndex or an enumerator, with no removal since.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ref TValue GetInternalValueRef(int index) => ref entries.GetRef(index).value;

        public bool HasKey(TKey key) => TryFindInternalEntryIndex(key, out _);

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (TryFindInternalEntryIndex(key, out int index))
            {
                value = entries.GetRef(index).value;
                return true;
            }
            value = default;
            return false;
        }

        public TValue? Insert(TKey key, TValue value) => Insert(ref key, ref value);

        /// <summary>
        /// Adds or overwrites; gives the value that was replaced, if the key was present.
        /// </summary>
        public TValue? Insert(ref TKey key, ref TValue value)
        {
            if (TryFindInternalEntryIndex(key, out int index))
            {
                ref TValue slot = ref entries.GetRef(index).value;
                TValue old = slot;
                slot = value;
                return old;
            }
            InsertNewInline(ref key, ref value);
            return null;
        }

        /// <summary>
        /// Adds only when the key is missing; an existing value stays.
        /// </summary>
        public bool TryInsert(TKey key, TValue value)
        {
            if (HasKey(key))
                return false;
            InsertNewInline(ref key, ref value);
            return true;
        }

        /// <summary>
        /// The key must not be present: this does not look for it, so a second entry would be
        /// added.
        /// </summary>
        public void InsertNewInline(ref TKey key, ref TValue value)
        {
            int index;
            if (freeCount > 0)
            {
                index = freeList - 1;
                freeList = entries.GetRef(index).next;
                freeCount--;
            }
            else
            {
                if (used == entries.Length)
                    Grow();
                index = used++;
            }
            int hash = Hash(ref key);
            ref int bucket = ref buckets.GetRef(hash & (buckets.Length - 1));
            ref Entry entry = ref entries.GetRef(index);
            entry.key = key;
            entry.value = value;
            entry.hash = hash;
            entry.next = bucket;
            bucket = index + 1;
        }

        /// <summary>
        /// Gives the removed value, or null when the key was missing.
        /// </summary>
        public TValue? Remove(TKey key)
        {
            if (TryRemove(ref key, out TValue value))
                return value;
            return null;
        }

        public void RemoveNoReturn(TKey key) => TryRemove(ref key, out _);

        bool TryRemove(ref TKey key, out TValue value)
        {
            if (IsAllocated)
            {
                int hash = Hash(ref key);
                var hasher = new THash();
                ref int link = ref buckets.GetRef(hash & (buckets.Length - 1));
                while (link != 0)
                {
                    int i = link - 1;
                    ref Entry entry = ref entries.GetRef(i);
                    if (entry.hash == hash && hasher.Equals(ref entry.key, ref key))
                    {
                        value = entry.value;
                        link = entry.next;
                        entry.hash = -1;
                        entry.next = freeList;
                        freeList = i + 1;
                        freeCount++;
                        return true;
                    }
                    link = ref entry.next;
                }
            }
            value = default;
            return false;
        }

        /// <summary>
        /// Doubles the entry and bucket arrays and rehashes; internal indices stay the same.
        /// </summary>
        void Grow()
        {
            int size = Math.Max(entries.Length * 2, 4);
            var newEntries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
            var newBuckets = new UnsafeNativeArray<int, TAlloc>(size, NativeArrayOptions.ClearMemory);
            for (int i = 0; i < used; i++)
            {
                ref Entry entry = ref newEntries.GetRef(i);
                entry = entries.GetRef(i);
                if (entry.hash >= 0)
                {
                    ref int bucket = ref newBuckets.GetRef(entry.hash & (size - 1));
                    entry.next = bucket;
                    bucket = i + 1;
                }
            }
            entries.Dispose();
            buckets.Dispose();
            entries = newEntries;
            buckets = newBuckets;
        }

        public void Clear()
        {
            if (IsAllocated)
                buckets.Clear();
            used = 0;
            freeList = 0;
            freeCount = 0;
        }

        public void Dispose()
        {
            buckets.Dispose();
            entries.Dispose();
            used = 0;
            freeList = 0;
            freeCount = 0;
        }

        public EnumeratorRaw GetEnumeratorRaw() => new EnumeratorRaw { entries = entries, used = used, InternalEntryIndex = -1 };

        public Enumerator GetEnumerator() => new Enumerator { raw = GetEnumeratorRaw() };

        /// <summary>
        /// Walks the entries in place; adding or removing while it runs is not supported.
        /// </summary>
        public struct EnumeratorRaw
        {
            internal UnsafeNativeArray<Entry, TAlloc> entries;
            internal int used;

            public int InternalEntryIndex { get; internal set; }

            public bool MoveNext()
            {
                while (++InternalEntryIndex < used)
                {
                    if (entries.GetRef(InternalEntryIndex).hash >= 0)
                        return true;
                }
                return false;
            }

            public TKey GetCurrentKey() => entries.GetRef(InternalEntryIndex).key;

            public ref TValue GetCurrentValue() => ref entries.GetRef(InternalEntryIndex).value;
        }

        public struct Enumerator : IDisposable
        {
            internal EnumeratorRaw raw;

            public bool MoveNext() => raw.MoveNext();

            public int CurrentIndex => raw.InternalEntryIndex;

            public KeyValue Current => new KeyValue { key = raw.GetCurrentKey(), value = raw.GetCurrentValue() };

            public void Dispose()
            {
            }
        }
    }
}
