/*
 * Client-side queue that batches chunk requests into 128-unit cubic areas and sends them to the
 * server, nearest area first. Each area holds a 512-bit set, one bit per 16-unit chunk in an 8×8×8
 * grid. QueueChunk and QueueChunkBox set bits and skip chunks already sent. The per-frame update
 * repeatedly pulls the highest-priority area, drops chunks the world doesn't roughly contain, and
 * sends one delta-encoded message per area. Sent positions stay in a shared in-flight set until
 * ReceiveChunk removes them. A rolling receive-rate tracker widens the per-frame budget, and the
 * main-menu, quit and update callbacks own allocation, reset and disposal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Welremex;
using Welremex.Collections.Native;
using Shared;
using Shared.Networking;
using Unity.Burst;
using Unity.Mathematics;
using ModLoader;
using ModLoaderInterfaces;

#nullable enable
public static class ChunkRequests
{

    [BurstCompile]
    static class Bursted
    {
        /// <summary>
        /// Scans every queued area once, summing set bits into totalRequests and keeping the entry
        /// with the lowest ChunkSendPriority value. The winner is always removed from the
        /// dictionary. It is returned only if some chunk survives the bounds check; otherwise its
        /// bits are disposed here.
        /// </summary>
        [BurstCompile]
        public static bool TryExtractClosestArea(
            in int3 playerPos,
            ref UnsafeNativeDictionary<int3, QueuedArea, UnsafeInt3Hasher, UnsafePersistentAllocator> queuedAreas,
            ref World.WorldNativeReadCopy world,
            out QueuedArea foundArea,
            out int totalRequests
            )
        {
            float closestSqDistance = float.MaxValue;
            int foundInternalIndex = -1;
            
            totalRequests = 0;

            var enumerator = queuedAreas.GetEnumeratorRaw();
            while (enumerator.MoveNext())
            {
                ref var area = ref enumerator.GetCurrentValue();
                
                // The sum includes the area that is about to be extracted, so the count describes
                // the queue as it was before this call.
                totalRequests += area.TrueBits;

                var priority = ChunkSendPriority.GetBurst(area.AreaPosition, playerPos);
                if (priority < closestSqDistance)
                {
                    closestSqDistance = priority;
                    foundInternalIndex = enumerator.InternalEntryIndex;
                }
            }

            if (foundInternalIndex >= 0)
            {
                // `var` copies the struct out of the slot before its key is removed, so the value
                // outlives the removal.
                var found = queuedAreas.GetInternalValueRef(foundInternalIndex);
                queuedAreas.RemoveNoReturn(found.AreaPosition);

                // True means bits were set but none lay inside the world, so there is nothing to
                // send.
                if (found.RemoveOutOfBounds(ref world))
                {
                    found.Dispose();
                    foundArea = default;
                    return false;
                }

                foundArea = found;
                return true;
            }

            foundArea = default;
            return false;
        }
        
        /// <summary>
        /// Expands an area's bits into int4 entries: xyz is the chunk's world position and w is its
        /// 0..511 bit index. Chunks are kept only when the world has them with
        /// ChunkType.RequestedData. The buffer is cleared first, and an area holds at most 512
        /// bits, matching the 512 capacity set up in OnMainMenuLoaded.
        /// </summary>
        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Decompress(
            ref QueuedArea area,
            ref UnsafeNativeList<int4, UnsafePersistentAllocator> positions,
            ref World.WorldNativeReadCopy world)
        {
            positions.Clear();

            if (area.TrueBits == 0)
            {
                return;
            }

            var data = area.Bits.Data;
            
            for (int i = 0; i < 16; i++)
            {
                var current = data[i];
                while (current != 0)
                {
                    // tzcnt takes the lowest set bit first, so indices come out ascending.
                    // SendRequests' delta encoding depends on that order.
                    var bit = math.tzcnt(current);
                    current &= ~(1U << bit);
                    
                    // Inverse of GetAreaIndex: word i covers half of one x slice. Example: index
                    // 83 is word 2, bit 19, giving x=1, y=2, z=3.
                    int x = i / 2;
                    int y = bit / 8 + (i % 2 * 4);
                    int z = bit % 8;

                    var pos = area.AreaPosition + (math.int3(x, y, z) * 16);
                    
                    var c = world.GetChunk(pos, out var found);
                    if (found && c.ChunkType == ChunkType.RequestedData)
                    {
                        positions.PrepareAddNoResize() = math.int4(pos, i * 32 + bit);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Pending requests for one 128-unit area aligned to multiples of 128. TrueBits is kept equal
    /// to the number of set bits so counts can be summed without scanning the bit words.
    /// </summary>
    struct QueuedArea
    {
        public readonly int3 AreaPosition;
        public UnsafeNativeBitArray32<UnsafePersistentAllocator> Bits; // size 512
        public int TrueBits;
        
        public QueuedArea(int3 areaPosition)
        {
            this.Bits = new(64 * 8);
            AreaPosition = areaPosition;
            TrueBits = 0;
        }

        public void Dispose()
        {
            Bits.Dispose();
        }

        /// <summary>
        /// Sets every chunk of the area except those already in flight. TrueBits rises only when
        /// TrySetBitTrue returns true.
        /// </summary>
        public void QueueAll(HashSet<Vector3Int> sentRequests)
        {
            var to = this.AreaPosition + 128; // To is exclusive
            var from = this.AreaPosition; // From is inclusive
            
            for (int x = from.x; x < to.x; x += 16)
            {
                for (int y = from.y; y < to.y; y += 16)
                {
                    for (int z = from.z; z < to.z; z += 16)
                    {
                        var position = math.int3(x, y, z);
                        if (!sentRequests.Contains((Vector3Int)position))
                        {
                            if (Bits.TrySetBitTrue(GetAreaIndex(position)))
                            {
                                TrueBits++;
                            }
                        }
                    }
                }   
            }
        }

        /// <summary>
        /// Clears bits for chunks outside the world and returns true only when bits were set and
        /// none remain in bounds. When both the first and last chunk origins are roughly contained,
        /// the whole area is treated as inside and no bit is checked.
        /// </summary>
        public bool RemoveOutOfBounds(ref World.WorldNativeReadCopy world)
        {
            if (TrueBits == 0)
            {
                // If zero bits set to true, then zero requests. No point in continuing and getting to the point where we check again for true bits count.
                return false;
            }
            
            if (world.ContainsRoughly(AreaPosition) && world.ContainsRoughly(AreaPosition + 112))
            {
                return false;
            }

            bool foundAny = false;

            var data = Bits.Data;
            
            for (int i = 0; i < 16; i++)
            {
                var current = data[i];
                if (current == 0)
                {
                    continue;
                }

                for (int bit = 0; bit < 32; bit++)
                {
                    if (((long)current & (1 << bit)) == 0)
                    {
                        continue;
                    }
                    
                    int x = i / 2;
                    int y = bit / 8 + (i % 2 * 4);
                    int z = bit % 8;

                    var pos = math.int3(x, y, z) * 16 + AreaPosition;
                    if (world.ContainsRoughly(pos))
                    {
                        foundAny = true;
                    }
                    else
                    {
                        TrueBits--;
                        // Clearing happens on a local copy of the word, and the copy is written
                        // back after the word's 32 bits are checked.
                        current &= ~(1U << bit);
                    }
                }

                data[i] = current;
            }
            
            return !foundAny;
        }

       

        /// <summary>
        /// Queues one chunk by its 0..511 index, counting it in TrueBits only when TrySetBitTrue
        /// returns true.
        /// </summary>
        public void Queue(int index)
        {
            if (Bits.TrySetBitTrue(index))
            {
                TrueBits++;
            }
        }

        /// <summary>
        /// Expects chunk coordinates that are multiples of 16. Each local axis step is 16, so the
        /// index is 64·lx + 8·ly + lz. Example: (144,32,48) masks to (16,32,48), giving 64+16+3 =
        /// 83.
        /// </summary>
        public static int GetAreaIndex(int3 chunk)
        {
            var areaChunk = chunk & 127;
            return (areaChunk.x * 4) + (areaChunk.y / 2) + (areaChunk.z / 16);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int3 GetAreaPosition(int3 chunk)
        {
            // Rounds down to a multiple of 128, also for negatives: -16 maps to -128, and its
            // local part via & 127 is 112.
            return chunk & ~127;
        }
    }
    
    private static Vector3Int playerLocation;
    /// <summary>
    /// Access to the dictionary through the heap reference, so callers can edit areas in place by
    /// ref.
    /// </summary>
    static ref UnsafeNativeDictionary<int3, QueuedArea, UnsafeInt3Hasher, UnsafePersistentAllocator> getQueuedAreas =>
        ref queuedAreasRef.GetRef();
    static UnsafeReference<UnsafeNativeDictionary<int3, QueuedArea, UnsafeInt3Hasher, UnsafePersistentAllocator>, UnsafePersistentAllocator> queuedAreasRef;

    /// <summary>
    /// Chunks requested but not yet received. Queue calls skip them, and their count reduces the
    /// send budget.
    /// </summary>
    private static HashSet<Vector3Int> currentlySentRequests = new();
    private static UnsafeNativeList<int4, UnsafePersistentAllocator> areaDecompressBuffer;
    private static ReceivedRequestsRateTracker receiveRateTracker;
    /// <summary>
    /// Null until the first calculation or update loop. After that, TotalRequests returns this
    /// cached value, and QueueChunk and QueueChunkBox don't refresh it.
    /// </summary>
    private static int? totalRequests = null;

    public static ReceivedRequestsRateTracker DebugRateTracker => receiveRateTracker;

    public static int TotalRequestsPending => currentlySentRequests.Count;
    
    /// <summary>
    /// How many requests are in the queue pending to be sent
    /// </summary>
    public static int TotalRequests => totalRequests ?? CalculateTotalRequests();

    /// <summary>
    /// Queues every 16-unit chunk from boxMinimum up to, but not including, boxMaximumExclusive,
    /// walking each 128-unit area the box touches. An empty or inverted box walks no area.
    /// </summary>
    public static void QueueChunkBox(int3 boxMinimum, int3 boxMaximumExclusive)
    {
        var from = boxMinimum;
        // Converts the exclusive bound into the origin of the last included chunk.
        var to = boxMaximumExclusive - 16;

        var fromAreaPos = QueuedArea.GetAreaPosition(from);
        var toAreaPos = QueuedArea.GetAreaPosition(to);

        ref var queuedAreas = ref getQueuedAreas;
        
        for (int x = fromAreaPos.x; x <= toAreaPos.x; x += 128)
        {
            for (int y = fromAreaPos.y; y <= toAreaPos.y; y += 128)
            {
                for (int z = fromAreaPos.z; z <= toAreaPos.z; z += 128)
                {
                    var areaPos = new int3(x, y, z);
                    
                    // TryInsert gives back no slot index, so the lookup is repeated to get a ref
                    // into the stored value.
                    if (!queuedAreas.TryFindInternalEntryIndex(areaPos, out var internalPos))
                    {
                        queuedAreas.TryInsert(areaPos,new QueuedArea(areaPos));
                        queuedAreas.TryFindInternalEntryIndex(areaPos, out internalPos);
                    }

                    ref var area = ref queuedAreas.GetInternalValueRef(internalPos);

                    // Clips the box to this area. Example: box (0,0,0)–(256,16,16) in area 0 gives
                    // min (0,0,0) and max (112,0,0), so 8 chunks are queued one by one.
                    var min = math.max(from, areaPos);
                    var max = math.min(to, areaPos + 128 - 16);
                    
                    // When the box covers the full area, QueueAll sets all 512 chunks without
                    // building Vector3Int positions.
                    if (math.all(min == areaPos & max == (areaPos + 128 - 16)))
                    {
                        area.QueueAll(currentlySentRequests);
                    }
                    else
                    {
                        for (int px = min.x; px <= max.x; px += 16)
                        {
                            for (int py = min.y; py <= max.y; py += 16)
                            {
                                for (int pz = min.z; pz <= max.z; pz += 16)
                                {
                                    var pos = new Vector3Int(px, py, pz);
                
                                    if (!currentlySentRequests.Contains(pos))
                                    {
                                        area.Queue(QueuedArea.GetAreaIndex((int3)pos));
                                    }   
                                }
                            }
                        }   
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Queues a single chunk for requesting from server
    /// </summary>
    public static void QueueChunk(Vector3Int position)
    {
        if (currentlySentRequests.Contains(position))
        {
            return;
        }

        ref var queuedAreas = ref getQueuedAreas;

        var areaPos = QueuedArea.GetAreaPosition((int3)position);
        var areaIndex = QueuedArea.GetAreaIndex((int3)position);
        
        // The area is edited in place through the dictionary ref. A new area is fully set up
        // before it is inserted.
        if (queuedAreas.TryFindInternalEntryIndex(areaPos, out var internalEntryIndex))
        {
            ref var area = ref queuedAreas.GetInternalValueRef(internalEntryIndex);
            area.Queue(areaIndex);
        }
        else
        {
            var area = new QueuedArea(areaPos);
            area.Queue(areaIndex);
            queuedAreas.TryInsert(areaPos, area);   
        }
    }
    
    /// <summary>
    /// Frees the chunk's in-flight slot, so it can be queued again and no longer counts against the
    /// send budget.
    /// </summary>
    public static void ReceiveChunk(Vector3Int position)
    {
        currentlySentRequests.Remove(position);
    }

    public static void ReceiveChunkCount(int count)
    {
        receiveRateTracker.RecordReceive(count);
    }

    
    /// <summary>
    /// Counts received chunks in 16 buckets of 128 ms each, a rolling window of about 2048 ms. The
    /// array is null in a default value, which Exists reports.
    /// </summary>
    public struct ReceivedRequestsRateTracker
    {
        private const int
            ENTRIES_BIT_OFFSET = 4,
            MS_PER_ENTRY = 1 << MS_BIT_OFFSET,
            ENTRIES = 1 << ENTRIES_BIT_OFFSET,
            MS_BIT_OFFSET = 7,
            TOTAL_MS = (1 << MS_BIT_OFFSET) * (1 << ENTRIES_BIT_OFFSET),
            ENTRIES_PER_SECOND_SHIFT = 3;
        
        int[] CircularArray;
        public bool Exists => CircularArray != null;

        public int GetTotalRequests()
        {
            var result = 0;
            for (int i = 0; i < CircularArray.Length; i++)
            {
                result += CircularArray[i];
            }

            return result;
        }

        public int GetAverageRequestsPerSecond()
        {
            // The shift is by 1, so the total over about 2048 ms is halved, giving an approximate
            // per-second rate.
            return GetTotalRequests() >> (MS_BIT_OFFSET + ENTRIES_BIT_OFFSET - 10);
        }
        
        public int GetMaxRequestsPerSecond()
        {
            var result = 0;
            for (int i = 0; i < CircularArray.Length; i++)
            {
                var reqs = CircularArray[i];
                if (reqs > result)
                {
                    result = reqs;
                }
            }

            // A single 128 ms bucket times 8 gives about 1024 ms of receiving at the busiest
            // observed rate.
            return result << ENTRIES_PER_SECOND_SHIFT;
        }

        public void Update()
        {
            int prev = MillisecondsToBucket(Time.MillisecondsSinceStartPreviousFrame), now = MillisecondsToBucket(Time.MillisecondsSinceStartThisFrame);
            
            // When a frame enters a new bucket, that bucket is zeroed before it is reused. Only
            // the current frame's bucket is cleared.
            if (prev != now)
            {
                CircularArray[now] = 0;
            }
        }

        public void RecordReceive(int chunkCount)
        {
            var now = MillisecondsToBucket(Time.MillisecondsSinceStartThisFrame);
            CircularArray[now] += chunkCount;
        }

        /// <summary>
        /// Example: 1000 ms maps to bucket 7. 2100 ms maps to bucket 16, which wraps to 0.
        /// </summary>
        static int MillisecondsToBucket(long ms)
        {
            return (int)((ms >> MS_BIT_OFFSET) & ENTRIES-1);
        }

        public static ReceivedRequestsRateTracker New()
        {
            return new ReceivedRequestsRateTracker()
            {
                CircularArray = new int[ENTRIES],
            };
        }
    }

    /// <summary>
    /// Full scan used when no cached count exists; the result is stored so later reads skip the
    /// scan.
    /// </summary>
    private static int CalculateTotalRequests()
    {
        int total = 0;
        var enumerator = getQueuedAreas.GetEnumeratorRaw();
        while (enumerator.MoveNext())
        {
            ref var area = ref enumerator.GetCurrentValue();
            total += area.TrueBits;
        }

        totalRequests = total;
        return total;
    }

    
    

    /// <summary>
    /// Lifecycle hooks. The main menu allocates or resets all shared state, quit frees it, and each
    /// frame in the first-person scene runs the send loop.
    /// </summary>
    private class Callbacks : IOnMainMenuLoaded, IOnUpdate, IOnQuit, IOnPlayerPositionReceived
    {
        public void OnMainMenuLoaded()
        {
            if (!areaDecompressBuffer.IsAllocated)
            {
                // 512 covers the most positions one area can decompress into.
                areaDecompressBuffer = new(512);
            }
            
            receiveRateTracker = ReceivedRequestsRateTracker.New();

            if (!queuedAreasRef.IsAllocated)
            {
                queuedAreasRef = new UnsafeReference<UnsafeNativeDictionary<int3, QueuedArea, UnsafeInt3Hasher, UnsafePersistentAllocator>, UnsafePersistentAllocator>(new UnsafeNativeDictionary<int3, QueuedArea, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000));
            }
            
            // Each area owns its own bit storage, so each area is disposed before the dictionary
            // is cleared.
            using (var enumerator = queuedAreasRef.GetRef().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var kv = enumerator.Current;
                    var area = kv.value;
                    area.Dispose();
                }
            }
            
            queuedAreasRef.GetRef().Clear();
            
            // Requests in flight from an earlier session are forgotten, so those chunks can be
            // queued again.
            currentlySentRequests.Clear();
        }

        public void OnPlayerPositionReceived(UnityEngine.Vector3 position)
        {
            ChunkRequests.playerLocation = new Vector3Int(position);
        }

        public void OnQuit()
        {
            areaDecompressBuffer.Dispose();
            if (queuedAreasRef.IsAllocated)
            {
                using (var enumerator = queuedAreasRef.GetRef().GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        var kv = enumerator.Current;
                        var area = kv.value;
                        area.Dispose();
                    }
                }

                queuedAreasRef.GetRef().Dispose();
                queuedAreasRef.Dispose();
            }
        }

        public void OnUpdate()
        {
            if (!GameSceneManager.IsFirstPersonSceneLoaded)
            {
                return;
            }
            
            // The camera position read here overwrites any value set in OnPlayerPositionReceived
            // on the same frame.
            ChunkRequests.playerLocation = new Vector3Int(PlayerBody.PositionRealCamera);
            ChunkRequests.RunUpdateLoop();
        }
    }

    class Callbacks2 : IOnUpdate
    {
        [ModLoader.ModCallback("update_receiveratetracker")]
        public void OnUpdate()
        {
            if (receiveRateTracker.Exists)
            {
                receiveRateTracker.Update();
            }
        }
    }

    /// <summary>
    /// Sends whole areas, nearest first, until the queue empties or the budget is used up. Each
    /// pass removes one area from the dictionary, whether or not it was sent, so the loop ends.
    /// </summary>
    static void RunUpdateLoop()
    {
        if (GameManager.WorldContext.World == null)
        {
            return;
        }
        
        ref var queued = ref getQueuedAreas;
        
        if (queued.Count > 0)
        {
            // Example: an average of 500 per second with 1200 in flight leaves 1024+500−1200 =
            // 324.
            var requestsBudget = 1024 + receiveRateTracker.GetAverageRequestsPerSecond();
        
            requestsBudget -= currentlySentRequests.Count;
            
            var readCopy = GameManager.WorldContext.World.GetNativeReadData();
            
            // A whole area is sent even if it exceeds what is left, so the budget can end
            // negative. Example: 324 minus an area of 400 gives −76, which stops the loop.
            while (queued.Count > 0 && requestsBudget > 0)
            {
                var extracted = Bursted.TryExtractClosestArea(
                        (int3)playerLocation,
                        ref queued,
                        ref readCopy,
                        out var found,
                        out var requestCount
                        );
                totalRequests = requestCount;
                if (extracted)
                {
                    Bursted.Decompress(ref found, ref areaDecompressBuffer, ref readCopy);
                    // The extracted area is already out of the dictionary, so positions not sent
                    // here are not queued again.
                    SendRequests(found.AreaPosition, currentlySentRequests, ref areaDecompressBuffer);
                    requestsBudget -= areaDecompressBuffer.Count;
                
                    found.Dispose();
                }
            }
        }

        if (queued.Count == 0) // If zero requests, total requests is obviously zero
        {
            totalRequests = 0;
        }
    }

    /// <summary>
    /// Builds one RequestChunks message holding the area position, then the gaps between ascending
    /// local indices, then −1 as the end marker. Each position is recorded as in flight. Example:
    /// indices 3, 10, 83 are written as 3, 7, 73, −1.
    /// </summary>
    public static void SendRequests(int3 AreaPosition, HashSet<Vector3Int> sentRequests, ref UnsafeNativeList<int4, UnsafePersistentAllocator> positions)
    {
        if (positions.Count == 0)
        {
            return;
        }

        if (!ClientWrapper.IsAlive)
        {
            return;
        }
        
        using var location = ByteBuilder.Get();
        location.Write(ServerMessageType.RequestChunks);

        using var builder = ByteBuilder.Get();
        builder.WriteChunkPosition((Vector3Int)AreaPosition);

        int previous = 0;
        
        for (int i = 0; i < positions.Count; i++)
        {
            var local = (int)positions[i].w;
            sentRequests.Add((Vector3Int)positions[i].xyz);
            var pos = local;
            
            // Indices arrive in ascending order, so gaps are never negative and −1 can't be
            // mistaken for a gap.
            builder.WriteVariable(pos - previous);
            previous = pos;
        }

        builder.WriteVariable(-1);

        // Only the chunk list is compressed. The message type written earlier stays outside the
        // compressed part.
        location.WriteCompressed(builder);
        
        ClientWrapper.Send(location);
    }
}
