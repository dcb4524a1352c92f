/*
 * Caches the per-voxel transparency bytes of 16×16×16 chunks read from a LightingWorldSampler, so
 * repeated lookups in one trace avoid fetching chunk data again. TryGetBlock checks the last used
 * entry, then the list of cached chunks, and only then asks the world. A uniform chunk is stored
 * as one value and any other as a 4096-byte array taken from a reuse pool. Clear returns those
 * arrays to the pool between traces, Dispose frees them, and both reset the last-entry pointer.
 */
using Lighting;
using Welremex;
using Welremex.Collections.Native;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

public static partial class RalreDex
{
    public struct LightChunkCache : System.IDisposable
    {
        /// <summary>
        /// Points at the entry used by the last successful lookup, inside the storage of
        /// innerEntries; it is null after New, Clear and Dispose.
        /// </summary>
        private unsafe InnerCacheItem* singleCache;

        private UnsafeNativeList<InnerCacheItem, UnsafePersistentAllocator> innerEntries;
        private UnsafeNativeList<UnsafeNativeArray<byte, UnsafePersistentAllocator>, UnsafePersistentAllocator> innerArrayPool;

        private struct InnerCacheItem
        {
            public int3 position;
            /// <summary>
            /// if -1, array has been allocated.
            /// </summary>
            public int allSameType;
            public UnsafeNativeArray<byte, UnsafePersistentAllocator> array;

            /// <summary>
            /// Sentinel entry: a position of -1 is not a multiple of 16, so it never equals a chunk
            /// corner.
            /// </summary>
            public static InnerCacheItem Invalid => new InnerCacheItem
            {
                position = -1,
                allSameType = -1,
                array = default(UnsafeNativeArray<byte, UnsafePersistentAllocator>),
            };
        }

        private struct LightChunk
        {
            public UnsafeNativeArray<byte, UnsafePersistentAllocator> array;
        }

        public static unsafe LightChunkCache New()
        {
            var readCacher = new LightChunkCache()
            {
                singleCache = null,
                innerEntries = new UnsafeNativeList<InnerCacheItem, UnsafePersistentAllocator>(10),
                innerArrayPool = new UnsafeNativeList<UnsafeNativeArray<byte, UnsafePersistentAllocator>, UnsafePersistentAllocator>(10),
            };

            return readCacher;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public unsafe bool TryGetBlock(ref LightingWorldSampler lightWorld, int3 worldPos, out byte result)
        {
            // Rounds each coordinate down to a multiple of 16, negatives included; e.g. (-1, 17,
            // 5) gives corner (-16, 16, 0), local offset (15, 1, 5) and array index 15·256 + 1·16
            // + 5 = 3861.
            int3 chunkMinimumCorner = (worldPos & -16);
            if (singleCache != null && math.all(chunkMinimumCorner == (*singleCache).position))
            {
                // allSameType holds the single transparency of a uniform chunk (0..255); -1 means
                // the array must be read.
                if ((*singleCache).allSameType >= 0)
                {
                    result = (byte)(*singleCache).allSameType;
                }
                else
                {
                    if ((*singleCache).array.IsAllocated)
                    {
                        result = (*singleCache).array[math.dot(worldPos - chunkMinimumCorner, new int3(16 * 16, 16, 1))];

                    }
                    else
                    {
                        result = 0;
                        return false;
                    }
                }
                

                return true;

            }

            int3 localworld = worldPos - (chunkMinimumCorner);

            for (int index = 0; index < this.innerEntries.Count; index++)
            {
                ref var innerEntry = ref this.innerEntries.GetRef(index);
                if (math.all(innerEntry.position == chunkMinimumCorner))
                {
                    // Remembers this entry so the next lookup in the same chunk skips the linear
                    // search.
                    singleCache = (InnerCacheItem*)UnsafeUtility.AddressOf<InnerCacheItem>(ref innerEntry);

                    if (innerEntry.allSameType >= 0)
                    {
                        result = (byte)innerEntry.allSameType;
                    }
                    else
                    {
                        var lightValIndex = math.dot(localworld, new int3(16 * 16, 16, 1));
                        result = innerEntry.array[lightValIndex];
                    }

                    return true;
                }

            }

            bool chunkValid;
            ref Chunk foundChunk = ref lightWorld.WorldSampler.GetChunk(chunkMinimumCorner, out chunkValid);
            // Missing and non-data chunks report false with 0 and are not cached, so each such
            // lookup asks the world again.
            if (!chunkValid || foundChunk.ChunkType != ChunkType.Data)
            {
                result = 0;
                return false;
            }

            // singleCache is pointed at the new entry straight after PrepareAdd, so it refers to
            // the list's storage as it is after the add.
            ref InnerCacheItem newInnerCache = ref this.innerEntries.PrepareAdd();
            singleCache = (InnerCacheItem*)UnsafeUtility.AddressOf<InnerCacheItem>(ref newInnerCache);
            newInnerCache.position = chunkMinimumCorner;

            if (foundChunk.IsUniformData)
            {
                result = lightWorld.TransparencyValues[(int)foundChunk.GetUniformDataType()];
                newInnerCache.allSameType = result;
                newInnerCache.array = default(UnsafeNativeArray<byte, UnsafePersistentAllocator>);

                return true;
            }

            newInnerCache.allSameType = -1;
            // Reuses an array that Clear returned to the pool; otherwise allocates 4096
            // uninitialized bytes before GetLightingValues is called on it.
            if (this.innerArrayPool.Count > 0)
            {
                newInnerCache.array = this.innerArrayPool.RemoveAt(this.innerArrayPool.Count - 1);
            }
            else
            {
                newInnerCache.array = new UnsafeNativeArray<byte, UnsafePersistentAllocator>(16 * 16 * 16, Unity.Collections.NativeArrayOptions.UninitializedMemory);
            }

            foundChunk.GetLightingValues(ref newInnerCache.array, ref lightWorld.TransparencyValues);

            var lightValIndex2 = math.dot(localworld, new int3(16 * 16, 16, 1));
            result = newInnerCache.array[lightValIndex2];

            return true;
        }

        /// <summary>
        /// Empties the cache but keeps every chunk array in innerArrayPool, so a later trace
        /// allocates only when it needs more arrays than any earlier one.
        /// </summary>
        public unsafe void Clear()
        {
            singleCache = null;
            for (int index = 0; index < this.innerEntries.Count; index++)
            {
                var itemCopy = (this.innerEntries[index]);
                if (itemCopy.array.IsAllocated)
                {
                    this.innerArrayPool.Add(this.innerEntries[index].array);
                }
            }

            this.innerEntries.Clear();
        }

        /// <summary>
        /// Frees the arrays still held by entries, the entry list, every pooled array and the pool
        /// list.
        /// </summary>
        public unsafe void Dispose()
        {
            singleCache = null;
            for (int index = 0; index < this.innerEntries.Count; index++)
            {
                var itemCopy = (this.innerEntries[index]);
                itemCopy.array.Dispose();
            }
            this.innerEntries.Dispose();

            for (int index = 0; index < this.innerArrayPool.Count; index++)
            {
                this.innerArrayPool[index].Dispose();
            }

            this.innerArrayPool.Dispose();
        }
    }
}
