using System;
using Unity.Collections;

namespace Welremex.Collections.Native
{
    /// <summary>
    /// Open-addressing hash map with linear probing in TAlloc memory. The slots are public:
    /// _IsSet[i] != 0 marks _Entries[i] as used, so callers may walk them directly. It grows at
    /// half full, which moves entries to new slots.
    /// </summary>
    public struct UnsafeNativeLinearHashmap<TKey, TValue, THash, TAlloc> : IDisposable
        where TKey : unmanaged
        where TValue : unmanaged
        where THash : struct, IUnsafeHashing<TKey>
        where TAlloc : struct, IUnsafeAllocator
    {
        public struct Entry
        {
            public TKey Key;
            public TValue Value;
        }

        public UnsafeNativeArray<Entry, TAlloc> _Entries;
        public UnsafeNativeArray<byte, TAlloc> _IsSet;
        int count;

        public UnsafeNativeLinearHashmap(int capacity)
        {
            int size = 8;
            while (size < capacity * 2)
                size <<= 1;
            _Entries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
            _IsSet = new UnsafeNativeArray<byte, TAlloc>(size, NativeArrayOptions.ClearMemory);
            count = 0;
        }

        /// <summary>
        /// The used slot holding key, or else the free slot where probing for it stopped.
        /// </summary>
        int FindSlot(ref TKey key, out bool found)
        {
            var hasher = new THash();
            int mask = _IsSet.Length - 1;
            int slot = UnsafeNativeHelper.Mix(hasher.GetHashCode(ref key)) & mask;
            while (_IsSet[slot] != 0)
            {
                if (hasher.Equals(ref _Entries.GetRef(slot).Key, ref key))
                {
                    found = true;
                    return slot;
                }
                slot = (slot + 1) & mask;
            }
            found = false;
            return slot;
        }

        /// <summary>
        /// index is a slot of _Entries, valid until the next insert.
        /// </summary>
        public bool TryFindInternalEntryIndex(TKey key, out int index)
        {
            index = FindSlot(ref key, out bool found);
            if (!found)
                index = -1;
            return found;
        }

        /// <summary>
        /// Adds or overwrites.
        /// </summary>
        public void Insert(TKey key, TValue value)
        {
            if ((count + 1) * 2 > _IsSet.Length)
                Grow();
            int slot = FindSlot(ref key, out bool found);
            if (!found)
            {
                _IsSet[slot] = 1;
                count++;
            }
            _Entries[slot] = new Entry { Key = key, Value = value };
        }

        void Grow()
        {
            var entries = _Entries;
            var isSet = _IsSet;
            int size = Math.Max(isSet.Length * 2, 8);
            _Entries = new UnsafeNativeArray<Entry, TAlloc>(size, NativeArrayOptions.UninitializedMemory);
            _IsSet = new UnsafeNativeArray<byte, TAlloc>(size, NativeArrayOptions.ClearMemory);
            for (int i = 0; i < isSet.Length; i++)
            {
                if (isSet[i] != 0)
                {
                    ref Entry entry = ref entries.GetRef(i);
                    int slot = FindSlot(ref entry.Key, out _);
                    _IsSet[slot] = 1;
                    _Entries[slot] = entry;
                }
            }
            entries.Dispose();
            isSet.Dispose();
        }

        public void Dispose()
        {
            _Entries.Dispose();
            _IsSet.Dispose();
            count = 0;
        }
    }
}
