/*
 * Stores one 16×16×16 block chunk in one of two forms: a single block type for all 4096 cells, or
 * a run-length list of (Amount, Type) runs in cell index order, where index = x*256 + y*16 + z.
 * SetData fills the chunk from a decoded network packet, and Clean recycles it for a new position.
 * Both call per-block special load or remove hooks for types that need them. Reads (GetAt,
 * ProcessQuery, counting, lighting and meshing) walk the runs while summing amounts. SetAt edits
 * switch between the two forms as needed. TryGetTypeAt and the counting methods return early until
 * SetData has marked the chunk as Data.
 */
using System;
using Welremex;
using Welremex.Collections.Native;
using Shared.Networking;
using System.Runtime.CompilerServices;
using Unity.Mathematics;

public struct Chunk : IDisposable {
    /// <summary>
    /// World coordinate of the chunk's minimum corner; block positions are formed by adding local
    /// offsets 0..15 to it.
    /// </summary>
    private Vector3Int _chunkPosition;
    private ChunkType _chunkType;

    /// <summary>
    /// Block type shared by all 4096 cells when zero or more; -1 means the cells live in _rleChunk
    /// instead.
    /// </summary>
    private int _uniformChunk;
    /// <summary>
    /// Runs in cell index order; after validation or edits the amounts sum to 4096 and none is
    /// zero. The chunk owns this list and frees it in Dispose, SetData or when collapsing to
    /// uniform.
    /// </summary>
    private UnsafeNativeList<RLEEntry, UnsafePersistentAllocator> _rleChunk;

    public ChunkType ChunkType {
        get => _chunkType;
        private set => _chunkType = value;
    }

    public Vector3Int ChunkPosition {
        get => _chunkPosition;
        private set => _chunkPosition = value;
    }

    public Vector3Int ChunkPositionBypassThreadPhase {
        get => _chunkPosition;
    }

    public bool IsUniformData => _uniformChunk >= 0;

    public void SetDummyChunk() {
        _chunkPosition = new Vector3Int(-1, -1, -1);
    }

    /// <summary>
    /// New chunks start as requested with no data: not uniform and with no run list allocated.
    /// </summary>
    public Chunk(int x, int y, int z) {
        _chunkPosition = new Vector3Int(x, y, z);
        _chunkType = ChunkType.RequestedData;
        _uniformChunk = -1;
        _rleChunk = default;
    }

    /// <summary>
    /// Resetting to default after disposing makes a second Dispose a no-op.
    /// </summary>
    public void Dispose() {
        if (_rleChunk.IsAllocated) {
            _rleChunk.Dispose();
            _rleChunk = default;
        }
    }

    /// <summary>
    /// Only meaningful when IsUniformData is true; otherwise -1 casts to 65535.
    /// </summary>
    public ushort GetUniformDataType() => (ushort)_uniformChunk;

    /// <summary>
    /// Runs the remove hooks for the old contents before resetting to the requested state at
    /// newPosition. A request is queued only when the new y is zero or more and queueChunkRequest
    /// is set.
    /// </summary>
    public void Clean(Vector3Int newPosition, bool queueChunkRequest = true) {
        OnClean();

        _rleChunk.Clear();
        _uniformChunk = -1;
        ChunkPosition = newPosition;
        this.ChunkType = ChunkType.RequestedData;
        if (ChunkPosition.y >= 0 & queueChunkRequest) {
            ChunkRequests.QueueChunk(ChunkPosition);
        }
    }

    // for reuse, it will never run on the server, therefore we can just use native 
    private void OnClean() {
        // Every one of the 4096 cells has the same type, so the type check is made once before the
        // triple loop.
        if (_uniformChunk >= 0) {
            ushort uniformType = (ushort)_uniformChunk;
            if (ItemTypesClient.NativeRequiresSpecialAction[uniformType] != 0) {
                for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                for (int z = 0; z < 16; z++) {
                    ItemTypesClient.SpecialRemove(_chunkPosition.Add(x, y, z), uniformType);
                }
            }
        } else {
            // index tracks the first cell of the current run; runs of types without special action
            // are skipped by adding their amount.
            int index = 0;
            for (int i=0; i<_rleChunk.Count; ++i) {
                ref RLEEntry entry = ref _rleChunk.GetRef(i);
                if (ItemTypesClient.NativeRequiresSpecialAction[entry.Type] != 0) {
                    int target = index + entry.Amount;
                    // The do/while relies on Amount being at least 1, which IsCompleteRLE enforces
                    // for received data.
                    do {
                        ItemTypesClient.SpecialRemove(new Vector3Byte(index++).ToWorld(_chunkPosition), entry.Type);
                    } while (index != target);
                } else {
                    index += entry.Amount;
                }
            }
        }
    }

    public void SetData(ref ChunkManager.DecodedPacket packet) {
        // Only chunks that already held data had their special loads run, so only those need the
        // matching removals.
        if ((byte)ChunkType >= (byte)ChunkType.Data) {
            OnClean();
        }

        // The old run list is freed before the new one is adopted; the compressed case takes over
        // packet.RLE as its own list.
        if (_rleChunk.IsAllocated) {
            _rleChunk.Dispose();
            _rleChunk = default;
        }
        switch (packet.Type) {
            case ClientMessageType.ReceiveChunkAir: {
                _uniformChunk = 0;
                break;
            }
            case ClientMessageType.ReceiveChunkUniform: {
                _uniformChunk = packet.UniformType;
                break;
            }
            case ClientMessageType.ReceiveChunkCompressed: {
                // Rejecting malformed run lists here keeps the later do/while walks from running
                // past 4096 cells.
                if (!IsCompleteRLE(packet.RLE)) {
                    throw new FormatException();
                }
                _uniformChunk = -1;
                _rleChunk = packet.RLE;
                break;
            }

            default: throw new FormatException();
        }
        // Marks the chunk readable and makes the next SetData run OnClean on this content first.
        ChunkType = ChunkType.Data;

        if (packet.RequiresSpecialLoad != 0) {
            RunSpecialLoad();
        }
    }

    /// <summary>
    /// Accepts only lists whose nonzero amounts sum to exactly 4096. Example: runs of 4000 then 96
    /// pass; 4000 then 100 fail as soon as the total reaches 4100. A zero amount fails because the
    /// do/while walks would step past their target and never stop.
    /// </summary>
    private static bool IsCompleteRLE(UnsafeNativeList<RLEEntry, UnsafePersistentAllocator> rle) {
        int total = 0;
        for (int i = 0; i < rle.Count; i++) {
            ushort amount = rle.GetRef(i).Amount;
            if (amount == 0)
                return false;
            total += amount;
            if (total > 4096)
                return false;
        }
        return total == 4096;
    }

    /// <summary>
    /// Mirrors OnClean, calling SpecialLoad instead of SpecialRemove with the same cell-index walk.
    /// </summary>
    private void RunSpecialLoad() {
        if (_uniformChunk >= 0) {
            ushort uniformType = (ushort)_uniformChunk;
            if (ItemTypesClient.NativeRequiresSpecialAction[uniformType] != 0) {
                for (int x = 0; x < 16; x++)
                for (int y = 0; y < 16; y++)
                for (int z = 0; z < 16; z++) {
                    ItemTypesClient.SpecialLoad(_chunkPosition.Add(x, y, z), uniformType);
                }
            }
        } else {
            int index = 0;
            for (int i=0; i<_rleChunk.Count; ++i) {
                ref RLEEntry entry = ref _rleChunk.GetRef(i);
                if (ItemTypesClient.NativeRequiresSpecialAction[entry.Type] != 0) {
                    int target = index + entry.Amount;
                    do {
                        ItemTypesClient.SpecialLoad(new Vector3Byte(index++).ToWorld(_chunkPosition), entry.Type);
                    } while (index != target);
                } else {
                    index += entry.Amount;
                }
            }
        }
    }

    /// <summary>
    /// Expands the runs into one transparency byte per cell, looked up by block type, so
    /// decompressedRLE[index] follows the runs' cell order. It reads only the run list.
    /// </summary>
    public void GetLightingValues(ref UnsafeNativeArray<byte, UnsafePersistentAllocator> decompressedRLE, ref UnsafeNativeArray<byte, UnsafePersistentAllocator> transparencyValues) {
        int index = 0;
        for (int i=0; i<_rleChunk.Count; ++i) {
            ref RLEEntry entry = ref _rleChunk.GetRef(i);
            byte transparency = transparencyValues[entry.Type];
            int target = index + entry.Amount;
            do {
                decompressedRLE[index++] = transparency;
            } while (index != target);
        }
    }

    /// <summary>
    /// Edits one cell and reports its previous type. A uniform chunk is first turned into a single
    /// run of 4096, and the call repeats on that. After the edit, a list that is back to one run
    /// collapses to uniform again.
    /// </summary>
    private void SetAt(Vector3Byte position, ushort newType, out ushort foundType) {
        if (_uniformChunk >= 0) {
            foundType = (ushort)_uniformChunk;
            if (newType == _uniformChunk)
                return;

            // Capacity 3 covers the largest single edit, which splits one run into before, new and
            // after runs. It also lets PrepareAddNoResize add the first run without growing.
            _rleChunk = new UnsafeNativeList<RLEEntry, UnsafePersistentAllocator>(3);
            ref RLEEntry entry = ref _rleChunk.PrepareAddNoResize();
            entry.Amount = 4096;
            entry.Type = (ushort)_uniformChunk;
            _uniformChunk = -1;
            SetAt(position, newType, out foundType);
        } else {
            SetAtRLEInternal(position.Index, newType, out foundType);
            if (_rleChunk.Count == 1) {
                _uniformChunk = _rleChunk[0].Type;
                _rleChunk.Dispose();
                _rleChunk = default;
            }
        }
    }

    /// <summary>
    /// storedIndex is the first cell of the current run and runningIndex the cell after its end, so
    /// the target run is the first with runningIndex &gt; index. The cases are: type unchanged,
    /// cell at the run start, cell at the run end, or cell in the middle. Each keeps the total at
    /// 4096 and grows a touching neighbour of the new type instead of inserting.
    /// </summary>
    private void SetAtRLEInternal(int index, ushort newType, out ushort foundType) {
        //unrolled the 16x16x16 part
        int storedIndex = 0;
        int runningIndex = 0;
        for (int i = 0; i < _rleChunk.Count; i++) {
            ref RLEEntry entry = ref _rleChunk.GetRef(i);
            runningIndex += entry.Amount;
            if (runningIndex > index) { //found it, now split it if required
                foundType = entry.Type;
                if (foundType == newType) { //nothing to do, move along
                    return;
                }

                if (index == storedIndex) { //this element is the index, either needs to do a type change or amount change + insert...
                    if (entry.Amount == 1) { //straight switch and perhaps 2x merge
                        entry.Type = newType;
                        //backwards merge
                        if (i != 0 && _rleChunk[i - 1].Type == newType) {
                            entry.Amount += _rleChunk[i - 1].Amount;
                            _rleChunk.RemoveAtVoid(i - 1);
                            // Removing the previous run shifts the merged run down one slot, so i
                            // and the ref must move with it before the forward merge.
                            i--;
                            entry = ref _rleChunk.GetRef(i);
                        }
                        //forwards merge
                        if (i + 1 < _rleChunk.Count && _rleChunk[i + 1].Type == newType) {
                            entry.Amount += _rleChunk[i + 1].Amount;
                            _rleChunk.RemoveAtVoid(i + 1);
                        }
                    } else { //an item inside a chunk of RLE: 20, type => 19, type + 1, type + newType?
                        // The new cell sits before the shortened run, so only the previous run can
                        // absorb it; this run still covers the cells after index.
                        entry.Amount--;
                        if (i > 0 && _rleChunk[i - 1].Type == newType) {
                            _rleChunk.GetRef(i - 1).Amount++;
                        } else {
                            _rleChunk.Insert(i, new RLEEntry(1, newType));
                        }
                    }
                } else if (index == runningIndex - 1) { // last item is the one, more specifically: x, x++, x... => x, x, x++, x...
                    // Mirror of the start case: the new cell follows the shortened run, so only
                    // the next run can absorb it.
                    entry.Amount--;
                    if (i + 1 < _rleChunk.Count && _rleChunk[i + 1].Type == newType) { //no need to insert, last one
                        _rleChunk.GetRef(i + 1).Amount++;
                    } else {
                        _rleChunk.Insert(i + 1, new RLEEntry(1, newType)); //hmm, if index is not the start there are more things to set, so we can insert here
                    }
                } else { // middle of the element, RLE element x; type => x0, type + 1, (x - x0), type
                    // Example: a run of 20 type A over cells 0..19 with index 5 gives storedIndex
                    // 0 and runningIndex 20, producing A:5, B:1, A:14.
                    entry.Amount = (ushort)(index - storedIndex);
                    _rleChunk.Insert(i + 1, new RLEEntry(1, newType));
                    _rleChunk.Insert(i + 2, new RLEEntry((ushort)(runningIndex - index - 1), foundType));
                }
                return;
            }
            storedIndex = runningIndex;
        }
        // Reached only when index is at or past the total of all runs, such as 4096 or more.
        throw new ApplicationException($"Unreachable code reached, index:{index}");
    }

    /// <summary>
    /// index is the cell index x*256 + y*16 + z; an index beyond the last run returns 0.
    /// </summary>
    public ushort GetAt(int index) {
        if (_uniformChunk >= 0) return (ushort)_uniformChunk;

        int runningIndex = 0;
        for (int i = 0; i < _rleChunk.Count; i++) {
            ref RLEEntry entry = ref _rleChunk.GetRef(i);
            runningIndex += entry.Amount;
            if (runningIndex > index)
                return entry.Type;
        }
        return 0;
    }

    public void FillMeshingBuffers(ref Meshing.BufferDataCollection.ChunkData buffer) {
        if (_uniformChunk >= 0) {
            buffer.Set((ushort)_uniformChunk);
        } else {
            buffer.Set(_rleChunk);
        }
    }

    /// <summary>
    /// One forward pass merges runs with queries, so queries must be in ascending ChunkLocalIndex
    /// order; a smaller index after a larger one would take the current run's type. Queries past
    /// cell 4095 stay unanswered.
    /// </summary>
    public void ProcessQuery<TAlloc>(ref World.MultiQueryChunk<TAlloc> multiQueryChunk) where TAlloc : unmanaged, IUnsafeAllocator {
        int index;
        if (_uniformChunk >= 0) {
            for (index = 0; index < multiQueryChunk.ChunkQueries.Count; index++) {
                ref World.QueryEntry qe = ref multiQueryChunk.ChunkQueries.GetRef(index);
                qe.ResultType = World.QueryEntry.ResultReady;
                qe.ResultItemType = (ushort)_uniformChunk;
            }
        } else {
            ref UnsafeNativeList<World.QueryEntry, TAlloc> queries = ref multiQueryChunk.ChunkQueries;
            // Returns early because GetRef(0) below needs at least one query.
            if (queries.Count == 0) return;
            index = 0;
            ref World.QueryEntry query = ref queries.GetRef(index);
            int runningIndex = 0;
            for (int i=0; i<_rleChunk.Count; ++i) {
                runningIndex += _rleChunk.GetRef(i).Amount;
                while (runningIndex > query.ChunkLocalIndex) {
                    query.ResultItemType = _rleChunk.GetRef(i).Type;
                    query.ResultType = World.QueryEntry.ResultReady;
                    if ((++index) == queries.Count)
                        return;
                    query = ref queries.GetRef(index);
                }
            }
        }
    }
    /// <summary>
    /// On every false return, type is left as 1. An out-of-bounds local position is resolved by the
    /// world from the equivalent world position.
    /// </summary>
    public bool TryGetTypeAt(World world, Vector3Byte localPosition, out ushort type) {
        type = 1;
        if ((byte)ChunkType < (byte)ChunkType.Data)
            return false;

        if (localPosition.IsInBounds) {
            type = GetAt(localPosition.Index);
            return true;
        }
        return world.TryGetTypeAt(localPosition.ToWorld(ChunkPosition), out type); // could be a block in another chunk on our border, ignore lock request
    }
    /// <summary>
    /// Only an in-bounds edit fires the change callback and mesh queueing here; out-of-bounds edits
    /// go to the world.
    /// </summary>
    public void SetTypeAt(World world, Vector3Byte localPosition, ushort type) {
        if (localPosition.IsInBounds) {
            SetAt(localPosition, type, out ushort oldType);
            Vector3Int worldPosition = localPosition.ToWorld(ChunkPosition);
            World.Callbacks.TriggerOnBlockChange(worldPosition, oldType, type);
            if (ShouldUpdateMesh(oldType, type))
                ChunkManager.QueueMeshBlockEdited(worldPosition);
        } else
            // could be a block in another chunk on our border, ignore lock request
            world.SetTypeAt(localPosition.ToWorld(ChunkPosition), type);
    }

    /// <summary>
    /// Meshing is queued only when the type changes and at least one side is a non-zero type
    /// without a custom mesh. Type 0 is what an air packet fills a chunk with. Example: replacing
    /// type 0 with a custom-meshed type gives false.
    /// </summary>
    public static bool ShouldUpdateMesh(ushort oldType, ushort newType) {
        // ignore custom meshed blocks without changing the AABB and IndicesHash.
        return oldType != newType && (
            oldType != 0 && !ItemTypesClient.HasCustomMesh[oldType]
            || newType != 0 && !ItemTypesClient.HasCustomMesh[newType]);
    }

    // if the chunk already has said lock
    public void SetTypeAtSilently(Vector3Byte localPosition, ushort type, out ushort oldType) {
        // Unlike SetTypeAt, there is no bounds check and no mesh queueing, so localPosition must
        // be in bounds for SetAt.
        SetAt(localPosition, type, out oldType);
        World.Callbacks.TriggerOnBlockChange(localPosition.ToWorld(ChunkPosition), oldType, type);
    }

    /// <summary>
    /// Adds each type's cell count to typeCounts and creates an entry the first time a type is
    /// seen; a uniform chunk adds 4096 for its one type.
    /// </summary>
    public void CountTypesFull(ref UnsafeNativeLinearHashmap<ushort, int, UnsafeUShortHasher, UnsafePersistentAllocator> typeCounts) {
        if (ChunkType < ChunkType.Data)
            return;
        if (_uniformChunk >= 0) {
            // we know all block in the world will be the same then
            if (typeCounts.TryFindInternalEntryIndex((ushort)_uniformChunk, out int index))  {
                typeCounts._Entries.GetRef(index).Value += 4096;
            } else {
                typeCounts.Insert((ushort)_uniformChunk, 4096);
            }
        } else {
            for (int i=0; i<_rleChunk.Count; ++i) {
                ref RLEEntry entry = ref _rleChunk.GetRef(i);
                if (typeCounts.TryFindInternalEntryIndex(entry.Type, out int index)) {
                    typeCounts._Entries.GetRef(index).Value += entry.Amount;
                } else {
                    typeCounts.Insert(entry.Type, entry.Amount);
                }
            }
        }
    }

    internal void CountTypesOverlap(int3 min, int3 inclusiveMax, ref UnsafeNativeLinearHashmap<ushort, int, UnsafeUShortHasher, UnsafePersistentAllocator> typeCounts) {
        if (ChunkType < ChunkType.Data)
            return;

        // The query box is clamped to local 0..15 on each axis. Example: a chunk at the origin
        // with min (4,0,0) and inclusiveMax (20,3,3) gives local 4..15, 0..3, 0..3, so a uniform
        // chunk adds 12*4*4 = 192.
        int3 localCoords = math.max(0, min - (int3)_chunkPosition);
        int3 localMax = math.min(15, inclusiveMax - (int3)_chunkPosition);

        if (_uniformChunk >= 0) {
            int3 size = (localMax - localCoords) + 1;
            int total = size.x * size.y * size.z;
            if (typeCounts.TryFindInternalEntryIndex((ushort)_uniformChunk, out int index)) {
                typeCounts._Entries.GetRef(index).Value += total;
            } else {
                typeCounts.Insert((ushort)_uniformChunk, total);
            }
        } else {
            // Consecutive in-box cells of the same type are tallied in countType and countCount.
            // The tally is written to the map only when the type changes, which saves a lookup per
            // cell. countCount -1 means nothing has been counted yet.
            ushort countType = 0;
            int countCount = -1;
            int index = 0;
            for (int i=0; i<_rleChunk.Count; ++i) {
                ref RLEEntry entry = ref _rleChunk.GetRef(i);
                for (int j=0; j<entry.Amount; ++j) {
                    int amountIndex = index + j;
                    // Decodes the cell index into x from bits 8-11, y from bits 4-7 and z from
                    // bits 0-3.
                    int3 localPos = math.int3((amountIndex & 3840) >> 8, (amountIndex & 240) >> 4, amountIndex & 15);
                    if (math.all(localPos >= localCoords & localPos <= localMax)) {
                        if (countCount < 0) {
                            countType = entry.Type;
                            countCount = 1;
                        } else  if (countType == entry.Type) {
                            countCount++;
                        } else {
                            if (typeCounts.TryFindInternalEntryIndex(countType, out int tmpindex)) {
                                typeCounts._Entries.GetRef(tmpindex).Value += countCount;
                            } else {
                                typeCounts.Insert(countType, countCount);
                            }
                            countType = entry.Type;
                            countCount = 1;
                        }
                    }
                }
                index += entry.Amount;
            }
            // Flushes the last pending tally, which the loop never writes.
            if (countCount > 0) {
                if (typeCounts.TryFindInternalEntryIndex(countType, out int tmpindex)) {
                    typeCounts._Entries.GetRef(tmpindex).Value += countCount;
                } else {
                    typeCounts.Insert(countType, countCount);
                }
            }
        }
    }

    /// <summary>
    /// One run: Amount consecutive cells in cell index order, all of block type Type.
    /// </summary>
    public struct RLEEntry {
        public ushort Amount;
        public ushort Type;
        public RLEEntry(ushort amount, ushort type) {
            Amount = amount;
            Type = type;
        }
    }
}
