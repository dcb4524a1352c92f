using System;
using BlockTypes;
using Welremex.Collections.Native;
using Welremex.JSON;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Meshing
{
    /// <summary>
    /// One meshing worker: its own buffers (NativeData) and the MeshJob that fills them. Every worker
    /// takes chunk positions from the same shared list through the shared atomic counter, so a batch
    /// is split between them; results stay here until gathered on the main thread.
    /// </summary>
    public class BufferDataCollection
    {
        private UnsafeReference<NativeData, UnsafePersistentAllocator> nativeData;
        private readonly UnsafeReference<int, UnsafePersistentAllocator> atomicCounter;
        private JobHandle job;
        private bool jobScheduled;

        public BufferDataCollection(UnsafeReference<int, UnsafePersistentAllocator> atomicCounter)
        {
            this.atomicCounter = atomicCounter;
            nativeData = new UnsafeReference<NativeData, UnsafePersistentAllocator>(NativeData.New());
        }

        /// <summary>
        /// Schedules this worker's job on the chunk positions; the caller resets the shared counter
        /// to -1 first. The job reads the world, so it must be ended before the world is written.
        /// </summary>
        public void StartProcessChunks(UnsafeNativeList<int3, UnsafePersistentAllocator> chunks)
        {
            EndJob();
            World world = GameManager.WorldContext.World;
            if (world == null)
                return;

            ref NativeData data = ref nativeData.GetRef();
            data.SolidTypes = ItemTypesClient.NativeSolidMeshingMaskByType;
            data.WaterType = BuiltinBlocks.Indices.water;

            job = new Meshing.MeshJob
            {
                NativeData = nativeData,
                borrowedChunksList = chunks,
                borrowedAtomicChunksCounter = atomicCounter,
                worldReadCopy = world.GetNativeReadData(),
                // Below the world the client reads bedrock, so that is what fills it.
                stoneBlockType = BuiltinBlocks.Indices.bedrock
            }.Schedule();
            jobScheduled = true;
        }

        public void EndJob()
        {
            if (jobScheduled)
            {
                job.Complete();
                jobScheduled = false;
            }
        }

        /// <summary>
        /// Moves the finished results out, allocating the lists on first use: positions that
        /// produced no mesh at all go to removeMeshLocations, the others to results, which then own
        /// their mesh buffers.
        /// </summary>
        public void GatherResults(ref UnsafeNativeList<int3, UnsafeTempJobAllocator> removeMeshLocations, ref UnsafeNativeList<MeshResult, UnsafeTempJobAllocator> results)
        {
            EndJob();
            ref UnsafeNativeList<MeshResult, UnsafePersistentAllocator> meshResults = ref nativeData.GetRef().MeshResults;
            for (int i = 0; i < meshResults.Count; i++)
            {
                ref MeshResult result = ref meshResults.GetRef(i);
                if (result.MeshTerrain == null && result.MeshWater == null)
                {
                    if (!removeMeshLocations.IsAllocated)
                        removeMeshLocations = new UnsafeNativeList<int3, UnsafeTempJobAllocator>(meshResults.Count);
                    removeMeshLocations.Add(result.Position);
                }
                else
                {
                    if (!results.IsAllocated)
                        results = new UnsafeNativeList<MeshResult, UnsafeTempJobAllocator>(meshResults.Count);
                    results.Add(ref result);
                }
            }
            meshResults.Clear();
        }

        /// <summary>
        /// Drops the finished results, freeing their mesh buffers.
        /// </summary>
        public void ClearResults()
        {
            EndJob();
            ref UnsafeNativeList<MeshResult, UnsafePersistentAllocator> meshResults = ref nativeData.GetRef().MeshResults;
            for (int i = 0; i < meshResults.Count; i++)
            {
                meshResults.GetRef(i).Dispose();
            }
            meshResults.Clear();
        }

        public void Dispose()
        {
            if (!nativeData.IsAllocated)
                return;
            ClearResults();
            nativeData.GetRef().Dispose();
            nativeData.Dispose();
            nativeData = default;
        }

        public struct MeshResult
        {
            public int3 Position;
            /// <summary>
            /// Null when the chunk group has no terrain faces.
            /// </summary>
            public MeshBuffersNativeStruct<UnsafeTempJobAllocator>? MeshTerrain;
            public MeshBuffersNativeStruct<UnsafeTempJobAllocator>? MeshWater;

            public void Dispose()
            {
                MeshTerrain?.Dispose();
                MeshWater?.Dispose();
                MeshTerrain = null;
                MeshWater = null;
            }
        }

        /// <summary>
        /// One bit per block along z for a set of z-columns: block z is bit 8 + z. Entries 0-255 are
        /// the meshed chunk's columns (x * 16 + y), whose bits 24 and 7 hold the +Z and -Z
        /// neighbours' touching blocks. From 256 come 16 columns per neighbour side, +X, -X, +Y, -Y:
        /// the neighbour's touching layer, indexed by y for the X sides and by x for the Y sides.
        /// </summary>
        public struct Columns
        {
            public UnsafeNativeArray<uint, UnsafePersistentAllocator> ZColumns;
        }

        /// <summary>
        /// The working memory of one meshing job. Cells of the 4x4x4 chunk neighbourhood are filled
        /// from the world, then each of the inner 2x2x2 is decompressed in turn with its six
        /// neighbours' touching sides and merged into quads.
        /// </summary>
        public struct NativeData
        {
            /// <summary>
            /// The 4x4x4 neighbourhood, cell (1,1,1) being the chunk being meshed.
            /// </summary>
            public UnsafeNativeArray<ChunkData, UnsafePersistentAllocator> RLEChunks;
            /// <summary>
            /// The decompressed types of the cell being meshed, indexed x * 256 + y * 16 + z.
            /// </summary>
            public UnsafeNativeArray<ushort, UnsafePersistentAllocator> Data;
            public Columns DataTerrain;
            public Columns DataWater;
            /// <summary>
            /// Per side (+X, -X, +Y, -Y, +Z, -Z) 256 masks, one per (x, y) column, bit z set for each
            /// visible face.
            /// </summary>
            public UnsafeNativeArray<ushort, UnsafePersistentAllocator> VisibleSidesTerrain;
            public UnsafeNativeArray<ushort, UnsafePersistentAllocator> VisibleSidesWater;
            /// <summary>
            /// Quads per side, gathered over the inner 2x2x2 cells.
            /// </summary>
            public UnsafeNativeArray<UnsafeNativeList<Quad, UnsafePersistentAllocator>, UnsafePersistentAllocator> QuadsTerrain;
            public UnsafeNativeArray<UnsafeNativeList<Quad, UnsafePersistentAllocator>, UnsafePersistentAllocator> QuadsWater;
            /// <summary>
            /// Four corner ids per side, corner flags only (x bit 2, y bit 1, z bit 0). A, B, C, D run
            /// around the face clockwise seen from outside, Unity's front face, so the triangles ABC
            /// and ACD face out.
            /// </summary>
            public UnsafeNativeArray<int, UnsafePersistentAllocator> CornerIndexOffsets;
            public MeshBuffersNativeStruct<UnsafeTempJobAllocator> MeshTerrain;
            public MeshBuffersNativeStruct<UnsafeTempJobAllocator> MeshWater;
            public UnsafeNativeList<MeshResult, UnsafePersistentAllocator> MeshResults;
            /// <summary>
            /// Borrowed per batch: non-zero for types meshed as solid terrain.
            /// </summary>
            public UnsafeNativeArray<byte, UnsafePersistentAllocator> SolidTypes;
            public ushort WaterType;

            static readonly int[] cornerOffsets =
            {
                4, 6, 7, 5,
                0, 1, 3, 2,
                2, 3, 7, 6,
                0, 4, 5, 1,
                1, 5, 7, 3,
                0, 2, 6, 4
            };

            public static NativeData New()
            {
                var data = new NativeData
                {
                    RLEChunks = new UnsafeNativeArray<ChunkData, UnsafePersistentAllocator>(64, NativeArrayOptions.ClearMemory),
                    Data = new UnsafeNativeArray<ushort, UnsafePersistentAllocator>(Constants.width * Constants.chunkSliceSideArea, NativeArrayOptions.ClearMemory),
                    DataTerrain = new Columns { ZColumns = new UnsafeNativeArray<uint, UnsafePersistentAllocator>(Constants.chunkSliceSideArea + 4 * Constants.width, NativeArrayOptions.ClearMemory) },
                    DataWater = new Columns { ZColumns = new UnsafeNativeArray<uint, UnsafePersistentAllocator>(Constants.chunkSliceSideArea + 4 * Constants.width, NativeArrayOptions.ClearMemory) },
                    VisibleSidesTerrain = new UnsafeNativeArray<ushort, UnsafePersistentAllocator>(6 * Constants.chunkSliceSideArea, NativeArrayOptions.ClearMemory),
                    VisibleSidesWater = new UnsafeNativeArray<ushort, UnsafePersistentAllocator>(6 * Constants.chunkSliceSideArea, NativeArrayOptions.ClearMemory),
                    QuadsTerrain = new UnsafeNativeArray<UnsafeNativeList<Quad, UnsafePersistentAllocator>, UnsafePersistentAllocator>(6, NativeArrayOptions.ClearMemory),
                    QuadsWater = new UnsafeNativeArray<UnsafeNativeList<Quad, UnsafePersistentAllocator>, UnsafePersistentAllocator>(6, NativeArrayOptions.ClearMemory),
                    CornerIndexOffsets = new UnsafeNativeArray<int, UnsafePersistentAllocator>(cornerOffsets.Length, NativeArrayOptions.UninitializedMemory),
                    MeshResults = new UnsafeNativeList<MeshResult, UnsafePersistentAllocator>(16)
                };
                for (int i = 0; i < 6; i++)
                {
                    data.QuadsTerrain.GetRef(i) = new UnsafeNativeList<Quad, UnsafePersistentAllocator>(256);
                    data.QuadsWater.GetRef(i) = new UnsafeNativeList<Quad, UnsafePersistentAllocator>(256);
                }
                for (int i = 0; i < cornerOffsets.Length; i++)
                {
                    data.CornerIndexOffsets.GetRef(i) = cornerOffsets[i];
                }
                return data;
            }

            /// <summary>
            /// Neighbourhood cell (x, y, z), each 0 to 3.
            /// </summary>
            public ref ChunkData GetChunk(int x, int y, int z) => ref RLEChunks.GetRef(x * 16 + y * 4 + z);

            public bool IsSolid(ushort type) => type < SolidTypes.Length && SolidTypes[type] != 0;

            public void Dispose()
            {
                for (int i = 0; i < RLEChunks.Length; i++)
                {
                    RLEChunks.GetRef(i).Dispose();
                }
                for (int i = 0; i < 6; i++)
                {
                    QuadsTerrain.GetRef(i).Dispose();
                    QuadsWater.GetRef(i).Dispose();
                }
                for (int i = 0; i < MeshResults.Count; i++)
                {
                    MeshResults.GetRef(i).Dispose();
                }
                if (MeshTerrain.IsAllocated)
                    MeshTerrain.Dispose();
                if (MeshWater.IsAllocated)
                    MeshWater.Dispose();
                RLEChunks.Dispose();
                Data.Dispose();
                DataTerrain.ZColumns.Dispose();
                DataWater.ZColumns.Dispose();
                VisibleSidesTerrain.Dispose();
                VisibleSidesWater.Dispose();
                QuadsTerrain.Dispose();
                QuadsWater.Dispose();
                CornerIndexOffsets.Dispose();
                MeshResults.Dispose();
                this = default;
            }
        }

        /// <summary>
        /// A copy of one chunk's blocks, uniform or as runs over the cells in x * 256 + y * 16 + z
        /// order, as the chunk holds them.
        /// </summary>
        public struct ChunkData : IDisposable
        {
            private UnsafeNativeList<Chunk.RLEEntry, UnsafePersistentAllocator> runs;
            /// <summary>
            /// The type of a uniform chunk, or -1 when runs hold the blocks.
            /// </summary>
            private int uniformType;
            private bool hasData;

            public bool HasData => hasData;

            public bool IsUniformAir => hasData && uniformType == 0;

            /// <summary>
            /// Forgets the data; the run buffer is kept for reuse.
            /// </summary>
            public void Reset()
            {
                hasData = false;
            }

            public void Set(ushort type)
            {
                uniformType = type;
                hasData = true;
            }

            public void Set(UnsafeNativeList<Chunk.RLEEntry, UnsafePersistentAllocator> rle)
            {
                if (!runs.IsAllocated)
                    runs = new UnsafeNativeList<Chunk.RLEEntry, UnsafePersistentAllocator>(rle.Count);
                runs.Clear();
                runs.EnsureSpareCapacity(rle.Count);
                for (int i = 0; i < rle.Count; i++)
                {
                    runs.PrepareAddNoResize() = rle[i];
                }
                uniformType = -1;
                hasData = true;
            }

            /// <summary>
            /// Writes this cell's types into data.Data and its terrain and water bits into columns
            /// 0-255, clearing what an earlier cell left there.
            /// </summary>
            public void DecompressMain(ref NativeData data)
            {
                UnsafeNativeArray<uint, UnsafePersistentAllocator> terrain = data.DataTerrain.ZColumns;
                UnsafeNativeArray<uint, UnsafePersistentAllocator> water = data.DataWater.ZColumns;
                if (uniformType >= 0)
                {
                    ushort type = (ushort)uniformType;
                    uint terrainColumn = data.IsSolid(type) ? 0xFFFF00u : 0u;
                    uint waterColumn = type == data.WaterType ? 0xFFFF00u : 0u;
                    for (int i = 0; i < Constants.chunkSliceSideArea; i++)
                    {
                        terrain.GetRef(i) = terrainColumn;
                        water.GetRef(i) = waterColumn;
                    }
                    for (int i = 0; i < data.Data.Length; i++)
                    {
                        data.Data.GetRef(i) = type;
                    }
                    return;
                }

                for (int i = 0; i < Constants.chunkSliceSideArea; i++)
                {
                    terrain.GetRef(i) = 0u;
                    water.GetRef(i) = 0u;
                }
                int index = 0;
                for (int r = 0; r < runs.Count; r++)
                {
                    Chunk.RLEEntry run = runs[r];
                    bool solid = data.IsSolid(run.Type);
                    bool isWater = run.Type == data.WaterType;
                    for (int end = index + run.Amount; index < end; index++)
                    {
                        data.Data.GetRef(index) = run.Type;
                        // index >> 4 is the column x * 16 + y, and index & 15 is z.
                        if (solid)
                            terrain.GetRef(index >> 4) |= 1u << (8 + (index & 15));
                        else if (isWater)
                            water.GetRef(index >> 4) |= 1u << (8 + (index & 15));
                    }
                }
            }

            /// <summary>
            /// Adds the layer of this neighbour that touches the meshed cell on side (0 +X, 1 -X,
            /// 2 +Y, 3 -Y, 4 +Z, 5 -Z, seen from the meshed cell). Must follow DecompressMain, as the
            /// Z sides add their bits to its columns.
            /// </summary>
            public void DecompressSide(ref NativeData data, int side)
            {
                if (side < 4)
                {
                    for (int k = 0; k < Constants.width; k++)
                    {
                        data.DataTerrain.ZColumns.GetRef(Constants.chunkSliceSideArea + side * Constants.width + k) = 0u;
                        data.DataWater.ZColumns.GetRef(Constants.chunkSliceSideArea + side * Constants.width + k) = 0u;
                    }
                }

                if (uniformType >= 0)
                {
                    ushort type = (ushort)uniformType;
                    if (!data.IsSolid(type) && type != data.WaterType)
                        return;
                    for (int index = 0; index < Constants.width * Constants.chunkSliceSideArea; index++)
                    {
                        if (IsTouching(index, side))
                            MarkSide(ref data, side, index, type);
                    }
                    return;
                }

                int cell = 0;
                for (int r = 0; r < runs.Count; r++)
                {
                    Chunk.RLEEntry run = runs[r];
                    if (!data.IsSolid(run.Type) && run.Type != data.WaterType)
                    {
                        cell += run.Amount;
                        continue;
                    }
                    for (int end = cell + run.Amount; cell < end; cell++)
                    {
                        if (IsTouching(cell, side))
                            MarkSide(ref data, side, cell, run.Type);
                    }
                }
            }

            /// <summary>
            /// Whether the neighbour's cell lies in its layer facing the meshed cell: the +X
            /// neighbour touches with its x = 0 layer, the -X one with x = 15, and so on.
            /// </summary>
            private static bool IsTouching(int index, int side)
            {
                switch (side)
                {
                    case 0: return index >> 8 == 0;
                    case 1: return index >> 8 == 15;
                    case 2: return ((index >> 4) & 15) == 0;
                    case 3: return ((index >> 4) & 15) == 15;
                    case 4: return (index & 15) == 0;
                    default: return (index & 15) == 15;
                }
            }

            private static void MarkSide(ref NativeData data, int side, int index, ushort type)
            {
                int x = index >> 8, y = (index >> 4) & 15, z = index & 15;
                int column;
                uint bit;
                switch (side)
                {
                    case 0:
                    case 1:
                        column = Constants.chunkSliceSideArea + side * Constants.width + y;
                        bit = 1u << (8 + z);
                        break;
                    case 2:
                    case 3:
                        column = Constants.chunkSliceSideArea + side * Constants.width + x;
                        bit = 1u << (8 + z);
                        break;
                    default:
                        // The block just past z = 15 (side 4) or just before z = 0 (side 5).
                        column = x * Constants.width + y;
                        bit = side == 4 ? 1u << 24 : 1u << 7;
                        break;
                }
                if (type == data.WaterType)
                    data.DataWater.ZColumns.GetRef(column) |= bit;
                else
                    data.DataTerrain.ZColumns.GetRef(column) |= bit;
            }

            public void Dispose()
            {
                if (runs.IsAllocated)
                    runs.Dispose();
                runs = default;
                hasData = false;
            }
        }
    }
}
