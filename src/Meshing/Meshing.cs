using Welremex;
using Welremex.Collections.Native;
using Welremex.JSON;
using System.Threading;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using BoundsRalreDex = Welremex.BoundsPip;

namespace Meshing
{
    public static partial class Meshing
    {
        /// <summary>
        /// cornerID packs X in bits 24–28, Y in 16–20, Z in 8–12, plus a +1 corner flag per axis in
        /// bits 2 (X), 1 (Y) and 0 (Z). Example: (3&lt;&lt;24)|(5&lt;&lt;16)|(7&lt;&lt;8)|0b101
        /// gives position (4,5,8) - 0.5 = (3.5,4.5,7.5).
        /// </summary>
        static void AddCorner(int quadOrientation, ref MeshBuffersNativeStruct<UnsafeTempJobAllocator> mesh, ushort materialIndex, int cornerID, out ushort vertexIndex)
        {
            // Taken before the add, so it equals the new vertex's index.
            vertexIndex = (ushort)mesh.Vertices.Count;
            // No growth here; the caller must have reserved room for every corner.
            ref MeshBuffersNativeStruct<UnsafeTempJobAllocator>.Vertex vert = ref mesh.Vertices.PrepareAddNoResize();

            //position calculation
            vert.Position =
                (cornerID & math.int3(0x1F000000, 0x001F0000, 0x00001F00)) / math.int3(0x01000000, 0x00010000, 0x00000100)
                + (cornerID & math.int3(0x00000004, 0x00000002, 0x00000001)) / math.int3(0x00000004, 0x00000002, 0x00000001)
                - 0.5f;

            //normal lut calculation

            //regulating for out of bounds seems to be applied regardless of orientation since it'll be manipulated in uv when things are setup.
            uint normalLUT = 0;

            // Orientations come in pairs (0/1 X faces, 2/3 Y faces, 4/5 Z faces). Each pair drops
            // its own axis and keeps the two in-plane corner flags as UV bits.
            switch (quadOrientation)
            {
                case 0:
                case 1:
                    normalLUT = (uint)((1 << 4) | (((cornerID & 0x2) >> 1) << 3) | ((cornerID & 0x1) << 1)); //uv lut: position is X+2j for j & useful as a side. drop X, Y = i, Z = (c&1), (c&2)>>1 for cI = (i*2+j)
                    break;
                case 2:
                case 3:
                    normalLUT = (uint)((((cornerID & 0x4) >> 2) << 5) | 4 | ((cornerID & 0x1) << 1)); //uv lut: position is X+2j for j & useful as a side. drop Y, Z = i, X = (c&1), (c&4)>>2 for cI = (4i + j)
                    break;
                default:
                    normalLUT = (uint)((((cornerID & 0x4) >> 2) << 5) | (((cornerID & 0x2) >> 1) << 3) | 1); //uv lut: position is X+2j for j & useful as a side. drop Z, Y = i, X = (c&1), (c&2) >> 1 for cI = 4i + 2j
                    break;
            }

            // Material index sits in the low 16 bits and the orientation LUT starts at bit 16, so
            // materialIndex must fit in 16 bits.
            vert.LUT = (uint)materialIndex | normalLUT << 16;

            // The first vertex of a mesh resets the bounds, discarding any leftover bounds value.
            if (vertexIndex == 0)
                mesh.VertexLocalBounds = new BoundsRalreDex(vert.Position, vert.Position);
            else
                mesh.VertexLocalBounds.Encapsulate(vert.Position);
        }

        /// <summary>
        /// Greedy merge for X-facing sides. visibleSides holds one 16-bit mask per (X,Y) column,
        /// with bit Z set for each visible face. Bits are cleared as faces are absorbed so they
        /// never start a quad of their own.
        /// </summary>
        static void GatherQuadsX(ref BufferDataCollection.NativeData data, int surfaceSide, UnsafeNativeArray<ushort, UnsafePersistentAllocator> visibleSides, ref UnsafeNativeList<Quad, UnsafePersistentAllocator> quads, int chunkOffset)
        {
            int cornerOffsetsOffset = surfaceSide * 4;

            int sideOffset = surfaceSide * Constants.width * Constants.width;

            for (int X = 0; X < Constants.width; ++X)
            {
                //up to 256 16x16 quads can exist per slice in an X... plane; Z+/- Y+/-
                quads.EnsureSpareCapacity(256);

                for (int Y = 0; Y < Constants.width; ++Y)
                {
                    int currentSideChunk = visibleSides[sideOffset];

                    while (currentSideChunk != 0)
                    {
                        // Lowest remaining visible face in this column starts a new quad.
                        int Z = math.tzcnt(currentSideChunk);
                        currentSideChunk &= ~(1 << Z);

                        int chunkIndex = X * Constants.width * Constants.width + Y * Constants.width + Z;

                        ref Quad quad = ref quads.PrepareAddNoResize();

                        quad.Type = data.Data[chunkIndex];

                        int newQuadXOffset = 0;
                        int newQuadYOffset = 0;

                        //
                        //X and Y quad building
                        //
                        //1. check forward from Z in side block if the side exists.
                        //Next; check forward from Z towards the 16th bit.
                        //Check the block for the quad exists, and that indeed, it's the same type- if so, continue onto the next.
                        //Once we encounter an out of bounds condition (non existance or data mismatch), break here and move to step 2.
                        for (int forwardZCheck = Z+1; forwardZCheck < Constants.width; ++forwardZCheck)
                        {
                            int forwardBit = 1 << forwardZCheck;

                            // The run ends at the first face that is not visible or was already
                            // used.
                            if ((currentSideChunk & forwardBit) == 0) break;

                            int offsetload = chunkIndex + newQuadXOffset + 1;

                            // Data is indexed X*256+Y*16+Z, so +1 steps one block along Z.
                            if (data.Data[offsetload] != quad.Type) break;

                            //otherwise, CONTINUE quad, gobble gobble
                            currentSideChunk &= ~forwardBit;
                            newQuadXOffset++;
                        }

                        //2. We now know that we have a valid block until we hit a 0-bit or a differing block type.
                        //If we have a valid row quad to the forward bits, we check the Y. We do this up to another 16 times.
                        for (int forwardYCheck = Y + 1; forwardYCheck < Constants.width; ++forwardYCheck)
                        {
                            // Next Y column in the same X slice; the masks for a side are laid out
                            // X*16+Y.
                            int checkYIndex = sideOffset + (newQuadYOffset + 1);

                            // Mask of newQuadXOffset+1 bits starting at Z. Example: Z=3 with
                            // offset 2 gives 0b111<<3 = 0x38.
                            int zOffsetBits = ((1 << (newQuadXOffset + 1)) - 1) << Z; //the equation to build a runlength of u bits from Z offset

                            //find run length.
                            //if the set of data created here is not illustrated by the side slice, break, as we've reached the end of the run for this specific run of Y+.
                            ref ushort sideData_Y = ref visibleSides.GetRef(checkYIndex);
                            // The whole Z span must still be visible in the next row, or the quad
                            // stops growing in Y.
                            if ((sideData_Y & zOffsetBits) != zOffsetBits) break;

                            bool yTypeMismatch = false;
                            for (int i = 0; i <= newQuadXOffset; ++i)
                            {
                                // +16 per Y row in the data index.
                                checkYIndex = chunkIndex + (newQuadYOffset + 1) * Constants.width + i;

                                if (data.Data[checkYIndex] != quad.Type)
                                {
                                    yTypeMismatch = true;
                                    break;
                                }
                            }

                            if (yTypeMismatch) break;

                            //otherwise, CONTINUE quad, gobble gobble
                            sideData_Y = (ushort)(sideData_Y & ~zOffsetBits);

                            //check Y+1 for a run of exactly the size of the newQuad at X and onwards.
                            //if at any point this is false, stop.
                            //otherwise, continue until we can't.
                            //also when we gobble, remember to set the bits on to be true.

                            newQuadYOffset++;
                        }

                        //the magical position
                        int chunkOffsetter = (X << 24) | (Y << 16) | (Z << 8) | chunkOffset;

                        int caX = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset),
                            cbX = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset+1),
                            ccX = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset+2),
                            cdX = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset+3);

                        // Corner offsets are per-side tables. Far corners are stretched by the
                        // merged size: 256 per step moves the Z field, and (bit 2)*0x8000 =
                        // 0x10000 per step moves the Y field.
                        quad.CornerA = chunkOffsetter + caX + (caX & 1) * 256 * newQuadXOffset + (caX & 0x2) * 0x8000 * newQuadYOffset;
                        quad.CornerB = chunkOffsetter + cbX + (cbX & 1) * 256 * newQuadXOffset + (cbX & 0x2) * 0x8000 * newQuadYOffset;
                        quad.CornerC = chunkOffsetter + ccX + (ccX & 1) * 256 * newQuadXOffset + (ccX & 0x2) * 0x8000 * newQuadYOffset;
                        quad.CornerD = chunkOffsetter + cdX + (cdX & 1) * 256 * newQuadXOffset + (cdX & 0x2) * 0x8000 * newQuadYOffset;
                    }

                    sideOffset++;
                }
            }
        }
        
        /// <summary>
        /// Greedy merge for Y-facing sides: it extends along Z first, then along X.
        /// </summary>
        static void GatherQuadsY(ref BufferDataCollection.NativeData data, int surfaceSide, UnsafeNativeArray<ushort, UnsafePersistentAllocator> visibleSides, ref UnsafeNativeList<Quad, UnsafePersistentAllocator> quads, int chunkOffset)
        {
            int cornerOffsetsOffset = surfaceSide * 4;

            int sideOffset = surfaceSide * Constants.width * Constants.width;

            for (int X = 0; X < Constants.width; ++X)
            {
                //up to 256 16x16 quads can exist per slice in a Y... plane; X+/- Z+/-
                quads.EnsureSpareCapacity(256);

                for (int Y = 0; Y < Constants.width; ++Y)
                {
                    int currentSideChunk = visibleSides[sideOffset];

                    while (currentSideChunk != 0)
                    {
                        int Z = math.tzcnt(currentSideChunk);
                        currentSideChunk &= ~(1 << Z);

                        int chunkIndex = X * Constants.width * Constants.width + Y * Constants.width + Z;

                        ref Quad quad = ref quads.PrepareAddNoResize();

                        quad.Type = data.Data[chunkIndex];

                        int newQuadXOffset = 0; //z
                        int newQuadYOffset = 0; //x

                        //
                        //Z and X quad building
                        //
                        //1. check forward from Z in side block if the side exists.
                        //Next; check forward from Z towards the 16th bit.
                        //Check the block for the quad exists, and that indeed, it's the same type- if so, continue onto the next.
                        //Once we encounter an out of bounds condition (non existance or data mismatch), break here and move to step 2.
                        for (int forwardZCheck = Z + 1; forwardZCheck < Constants.width; ++forwardZCheck)
                        {
                            int forwardBit = 1 << forwardZCheck;
                            
                            if ((currentSideChunk & forwardBit) == 0 || data.Data[chunkIndex + newQuadXOffset + 1] != quad.Type) break;

                            //otherwise, CONTINUE quad, gobble gobble
                            currentSideChunk &= ~forwardBit;
                            newQuadXOffset++;
                        }

                        //2. We now know that we have a valid block until we hit a 0-bit or a differing block type.
                        //If we have a valid row quad to the forward bits, we check the X. We do this up to another 16 times.
                        for (int forwardXCheck = X + 1; forwardXCheck < Constants.width; ++forwardXCheck)
                        {
                            // The next X slice is 16 masks further on.
                            int checkXIndex = sideOffset + (newQuadYOffset + 1) * Constants.width;

                            int zOffsetBits = ((1 << (newQuadXOffset + 1)) - 1) << Z; //the equation to build a runlength of u bits from Z offset

                            //find run length.
                            //if the set of data created here is not illustrated by the side slice, break, as we've reached the end of the run for this specific run of X+.
                            ref ushort sideData_Y = ref visibleSides.GetRef(checkXIndex);
                            if ((sideData_Y & zOffsetBits) != zOffsetBits) break;

                            bool xTypeMismatch = false;
                            for (int i = 0; i <= newQuadXOffset; ++i)
                            {
                                // +256 per X slice in the data index.
                                checkXIndex = chunkIndex + (newQuadYOffset + 1) * Constants.width * Constants.width + i;

                                if (data.Data[checkXIndex] != quad.Type)
                                {
                                    xTypeMismatch = true;
                                    break;
                                }
                            }

                            if (xTypeMismatch) break;

                            //otherwise, CONTINUE quad, gobble gobble
                            sideData_Y = (ushort)(sideData_Y & ~zOffsetBits);

                            newQuadYOffset++;
                        }

                        //the magical position
                        int chunkOffsetter = (X << 24) | (Y << 16) | (Z << 8) | chunkOffset;

                        int cYa = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset),
                            cYb = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset + 1),
                            cYc = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset + 2),
                            cYd = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset + 3);

                        // (bit 4)*4M = 1<<24 per step moves the X field of the packed position.
                        quad.CornerA = chunkOffsetter + cYa + (cYa & 1) * 256 * newQuadXOffset + (cYa & 0x4) * 4 * 1024 * 1024 * newQuadYOffset;
                        quad.CornerB = chunkOffsetter + cYb + (cYb & 1) * 256 * newQuadXOffset + (cYb & 0x4) * 4 * 1024 * 1024 * newQuadYOffset;
                        quad.CornerC = chunkOffsetter + cYc + (cYc & 1) * 256 * newQuadXOffset + (cYc & 0x4) * 4 * 1024 * 1024 * newQuadYOffset;
                        quad.CornerD = chunkOffsetter + cYd + (cYd & 1) * 256 * newQuadXOffset + (cYd & 0x4) * 4 * 1024 * 1024 * newQuadYOffset;

                    }

                    sideOffset++;
                }
            }
        }
        
        /// <summary>
        /// Greedy merge for Z-facing sides. Here each mask bit is fixed at Z, so runs are built
        /// across neighbouring masks: Y first, then X.
        /// </summary>
        static void GatherQuadsZ(ref BufferDataCollection.NativeData data, int surfaceSide, UnsafeNativeArray<ushort, UnsafePersistentAllocator> visibleSides, ref UnsafeNativeList<Quad, UnsafePersistentAllocator> quads, int chunkOffset)
        {
            int cornerOffsetsOffset = surfaceSide * 4; //edge offsets

            int sideOffset = surfaceSide * Constants.width * Constants.width;

            for (int X = 0; X < Constants.width; ++X)
            {
                //up to 256 16x16 quads can exist per slice in a Z... plane; Y+/- X+/-
                quads.EnsureSpareCapacity(256);

                for (int Y = 0; Y < Constants.width; ++Y)
                {
                    int currentSideChunk = visibleSides[sideOffset];

                    while (currentSideChunk != 0)
                    {
                        int Z = math.tzcnt(currentSideChunk);
                        currentSideChunk &= ~(1 << Z);

                        int chunkIndex = X * Constants.width * Constants.width + Y * Constants.width + Z;

                        ref Quad quad = ref quads.PrepareAddNoResize();

                        quad.Type = data.Data[chunkIndex];

                        int newQuadXOffset = 0; //y
                        int newQuadYOffset = 0; //x

                        //
                        //Y and X quad building
                        //
                        //1. check forward from Y in side block if the side exists.
                        //Check the block for the quad exists, and that indeed, it's the same type- if so, continue onto the next.
                        //Once we encounter an out of bounds condition (non existance or data mismatch), break here and move to step 2.
                        for (int forwardYCheck = Y + 1; forwardYCheck < Constants.width; ++forwardYCheck)
                        {
                            // The next Y column's mask, checked at the same Z bit.
                            ref ushort yData = ref visibleSides.GetRef(sideOffset + newQuadXOffset + 1);
                            int forwardBit = 1 << Z;

                            if ((yData & forwardBit) == 0 || data.Data[chunkIndex + (newQuadXOffset + 1) * Constants.width] != quad.Type) break;

                            //otherwise, CONTINUE quad, gobble gobble
                            yData = (ushort)(yData & ~forwardBit);
                            newQuadXOffset++;
                        }

                        //2. We now know that we have a valid block until we hit a 0-bit or a differing block type.
                        //If we have a valid row quad to the forward bits, we check the X. We do this up to another 16 times.
                        for (int forwardXCheck = X + 1; forwardXCheck < Constants.width; ++forwardXCheck)
                        {
                            // All faces of the next X row are checked before any are cleared, so a
                            // failed row leaves no bits consumed.
                            for (int i = 0; i <= newQuadXOffset; ++i)
                            {
                                ref ushort xData = ref visibleSides.GetRef(sideOffset + i + (newQuadYOffset + 1) * Constants.width);
                                int zOffset = chunkIndex + i * Constants.width + (newQuadYOffset + 1) * Constants.width * Constants.width;

                                //find run length.
                                //if the set of data created here is not illustrated by the side slice, break, as we've reached the end of the run for this specific run of X+.
                                if ((xData & 1 << Z) == 0 || data.Data[zOffset] != quad.Type) goto fail;
                            }

                            for (int i = 0; i <= newQuadXOffset; ++i)
                            {
                                ref ushort checkXSideData = ref visibleSides.GetRef(sideOffset + i + (newQuadYOffset + 1) * Constants.width);
                                checkXSideData = (ushort)(checkXSideData & ~(1 << Z));
                            }

                            newQuadYOffset++;
                        }
                    // Reached both when X growth fails and when the X loop ends normally.
                    fail:;

                        //the magical position
                        int chunkOffsetter = (X << 24) | (Y << 16) | (Z << 8) | chunkOffset;

                        int cZa = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset),
                            cZb = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset + 1),
                            cZc = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset + 2),
                            cZd = data.CornerIndexOffsets.GetRef(cornerOffsetsOffset + 3);

                        // (bit 2)*0x8000 per step moves the Y field, and (bit 4)*2^22 = 2^24 per
                        // step moves the X field.
                        quad.CornerA = cZa + (cZa & 0x2) * 0x08000 * newQuadXOffset + (cZa & 0x4) * 256 * 256 * 64 * newQuadYOffset + chunkOffsetter;
                        quad.CornerB = cZb + (cZb & 0x2) * 0x08000 * newQuadXOffset + (cZb & 0x4) * 256 * 256 * 64 * newQuadYOffset + chunkOffsetter;
                        quad.CornerC = cZc + (cZc & 0x2) * 0x08000 * newQuadXOffset + (cZc & 0x4) * 256 * 256 * 64 * newQuadYOffset + chunkOffsetter;
                        quad.CornerD = cZd + (cZd & 0x2) * 0x08000 * newQuadXOffset + (cZd & 0x4) * 256 * 256 * 64 * newQuadYOffset + chunkOffsetter;
                    }

                    sideOffset++;
                }
            }
        }

        [BurstCompile]
        public struct MeshJob : IJob
        {
            //data inputs
            public UnsafeReference<BufferDataCollection.NativeData, UnsafePersistentAllocator> NativeData;

            //detail which chunks we should mesh in this batch.
            //passed as they do not change once we're readying mesh data.
            public UnsafeNativeList<int3, UnsafePersistentAllocator> borrowedChunksList;
            /// <summary>
            /// Shared with other jobs. Interlocked.Increment returns the new value, so the first
            /// index taken is the counter's starting value plus one.
            /// </summary>
            public UnsafeReference<int, UnsafePersistentAllocator> borrowedAtomicChunksCounter;

            public World.WorldNativeReadCopy worldReadCopy;

            public ushort stoneBlockType;

            ProfilerMarker profileReadWorld,
                profileGatherMeshSub, profileGatherMeshSetup,
                profileResolveQuads,
                profileGatherSub, profileGetChunk;

            /// <summary>
            /// Runs until the shared list is exhausted; each loop handles one chunk position.
            /// </summary>
            public void Execute()
            {
                profileReadWorld = new ProfilerMarker("readworld");
                profileGatherSub = new ProfilerMarker("gathermesh");
                profileGatherMeshSub = new ProfilerMarker("gathermeshsub");
                profileResolveQuads = new ProfilerMarker("resolvequads");
                profileGatherMeshSetup = new ProfilerMarker("profileGatherMeshSetup");
                profileGetChunk = new ProfilerMarker("profileGetChunk");

                ref BufferDataCollection.NativeData data = ref NativeData.GetRef();

                //read multiple chunks; 1 atomic index per 16x16x16 per condition
                while (TryGetChunk(out int3 resultChunkPosition))
                {
                    // Fills data.MeshTerrain and data.MeshWater for the chunk just claimed.
                    GatherMesh();

                    ref BufferDataCollection.MeshResult meshResult = ref data.MeshResults.PrepareAdd();
                    meshResult.Position = resultChunkPosition;

                    if (data.MeshTerrain.Vertices.Count > 0)
                    {
                        // Ownership of the buffers moves to the result, and the field is reset so
                        // the next chunk does not write into them.
                        meshResult.MeshTerrain = data.MeshTerrain;
                        data.MeshTerrain = default(MeshBuffersNativeStruct<UnsafeTempJobAllocator>);
                    }
                    else
                    {
                        // An empty layer yields null so the tracker creates no renderer for it.
                        meshResult.MeshTerrain = null;
                    }

                    if (data.MeshWater.Vertices.Count > 0)
                    {
                        meshResult.MeshWater = data.MeshWater;
                        data.MeshWater = default(MeshBuffersNativeStruct<UnsafeTempJobAllocator>);
                    }
                    else
                    {
                        meshResult.MeshWater = null;
                    }
                }
            }

            bool TryGetChunk(out int3 resultChunkPosition)
            {
                ref BufferDataCollection.NativeData data = ref NativeData.GetRef();

                // Entered again when a needed neighbour is not ready; that position is skipped and
                // the next index is claimed.
                next:
                int borrow = Interlocked.Increment(ref borrowedAtomicChunksCounter.GetRef());

                if (borrow >= borrowedChunksList.Count)
                {
                    resultChunkPosition = default;
                    return false;
                }

                resultChunkPosition = borrowedChunksList[borrow];

                // Leftover state from the previous chunk is discarded before the 4x4x4
                // neighbourhood is refilled.
                for (int i = 0; i < data.RLEChunks.Length; ++i)
                {
                    data.RLEChunks.GetRef(i).Reset();
                }

                for (int cX = 0; cX < 4; cX++)
                {
                    for (int cY = 0; cY < 4; cY++)
                    {
                        for (int cZ = 0; cZ < 4; cZ++)
                        {
                            // Counts how many axes sit on the outer ring. Edge and corner cells
                            // (two or more) are never read, because meshing only uses face
                            // neighbours.
                            int edgeFactor = (cX == 0 ? 1 : 0) + (cX == 3 ? 1 : 0) + (cY == 0 ? 1 : 0) + (cY == 3 ? 1 : 0) + (cZ == 0 ? 1 : 0) + (cZ == 3 ? 1 : 0);

                            if (edgeFactor >= 2)
                                continue;

                            ref BufferDataCollection.ChunkData chunkData = ref data.GetChunk(cX, cY, cZ);

                            // Cell index 1 corresponds to resultChunkPosition, with 16 blocks per
                            // cell.
                            int chunkY = resultChunkPosition.y +  (cY - 1) * 16;
                            // Space below the world is filled as stone, so bottom faces against it
                            // are hidden.
                            if(chunkY < 0)
                            {
                                chunkData.Set(stoneBlockType);
                                continue;
                            }

                            int chunkX = resultChunkPosition.x + (cX - 1) * 16;
                            int chunkZ = resultChunkPosition.z +  (cZ - 1) * 16;

                            ref Chunk chunk = ref worldReadCopy.GetChunk(math.int3(chunkX, chunkY, chunkZ), out bool hasLoaded);

                            // Missing or not-yet-generated chunks would produce wrong border
                            // faces, so the whole position is skipped.
                            if (!hasLoaded || chunk.ChunkType < ChunkType.Data)
                                goto next;
                            
                            chunk.FillMeshingBuffers(ref chunkData);
                        }
                    }
                }

                return true;
            }

            void GatherMesh()
            {
                ref BufferDataCollection.NativeData data = ref NativeData.GetRef();

                //last pass; late fetching + i+1 must not write (we exist as i+1 in other concurrent jobs in crosses)
                //clears quads between batches; however it's probably a more time efficient to manage this better in the case of multi-harvest.
                for (int i = 0; i < 6; ++i)
                {
                    data.QuadsWater.GetRef(i).Clear();
                    data.QuadsTerrain.GetRef(i).Clear();
                }

                // Only the inner 2x2x2 cells are meshed; the outer ring supplies their neighbours'
                // sides.
                for (int cX = 1; cX < 3; ++cX)
                {
                    for (int cY = 1; cY < 3; ++cY)
                    {
                        for (int cZ = 1; cZ < 3; ++cZ)
                        {
                            GatherMeshSub(cX, cY, cZ);
                        }
                    }
                }

                //prepare arrays and index buffers
                Meshing.ResolveQuads(ref data, ref data.MeshTerrain, ref data.QuadsTerrain);
                Meshing.ResolveQuads(ref data, ref data.MeshWater, ref data.QuadsWater);
            }

            /// <summary>
            /// Builds the visible-side masks for one 16^3 cell from its own data and its six
            /// neighbours' sides, then merges them into quads.
            /// </summary>
            void GatherMeshSub(int cX, int cY, int cZ)
            {
                ref BufferDataCollection.NativeData data = ref NativeData.GetRef();

                //Use visible sides like bitmasks; they contain values for 16 banks of 16x16 surface areas wherein the bits represent a quad.

                /*
                Up to 96 banks exist.
                Velocity: we know how many places we need to check for iteration
                Bank N; we know the size of its forward (Z+1...16) quad length so long as the result equals the max width.
                    We can also see if there are any quads down the Y forward, and how long it goes.
                    This results in a series of 6 four value sequences that are equal in size. These correspond to what should be a series of power operations to create said vertex format.
                    Up to 49152 vertices exist per chunk. 65536 vertices is the max amount of vertices allowed in a mesh.
                */

                bool meshIt = false, meshItW = false;

                ref BufferDataCollection.ChunkData chunkData = ref data.GetChunk(cX, cY, cZ);

                // Cells with no data or only air produce nothing.
                if (!chunkData.HasData || chunkData.IsUniformAir)
                    return;

                // Any neighbour without data would leave border faces unknown, so the cell is
                // skipped.
                if (!data.GetChunk(cX + 1, cY, cZ).HasData)
                    return;
                if (!data.GetChunk(cX - 1, cY, cZ).HasData)
                    return;
                if (!data.GetChunk(cX, cY + 1, cZ).HasData)
                    return;
                if (!data.GetChunk(cX, cY - 1, cZ).HasData)
                    return;
                if (!data.GetChunk(cX, cY, cZ + 1).HasData)
                    return;
                if (!data.GetChunk(cX, cY, cZ - 1).HasData)
                    return;

                // Masks are written only for non-empty columns, so both are cleared first.
                data.VisibleSidesTerrain.Clear();
                data.VisibleSidesWater.Clear();

                //chunk main
                data.GetChunk(cX, cY, cZ).DecompressMain(ref data);
                //check adjacent chunks for their sides.
                data.GetChunk(cX + 1, cY, cZ).DecompressSide(ref data, 0);
                // The side index passed here selects where that neighbour's border lands in the
                // column table (256+ entries) read below.
                data.GetChunk(cX - 1, cY, cZ).DecompressSide(ref data, 1);
                data.GetChunk(cX, cY + 1, cZ).DecompressSide(ref data, 2);
                data.GetChunk(cX, cY - 1, cZ).DecompressSide(ref data, 3);
                data.GetChunk(cX, cY, cZ + 1).DecompressSide(ref data, 4);
                data.GetChunk(cX, cY, cZ - 1).DecompressSide(ref data, 5);
                
                //begin preparing mesh data
                {
                    for (int x = 0; x < Constants.width; ++x)
                    {
                        for (int y = 0; y < Constants.width; ++y)
                        {
                            // Blocks occupy bits 8–23 of each 32-bit column, so a >>8 cast to
                            // ushort gives bit Z for block Z. The spare bits let z±1 shifts read
                            // neighbouring blocks.
                            int zColOffset = x * Constants.width + y;

                            ref uint chunkZColumn = ref data.DataTerrain.ZColumns.GetRef(zColOffset);
                            ref uint chunkZColumnW = ref data.DataWater.ZColumns.GetRef(zColOffset);

                            if ((chunkZColumn | chunkZColumnW) == 0)
                                continue;

                            //at the chunk border, read the neighbour's side columns instead.
                            int frontZ = x == 15 ? 256 + y : zColOffset + 16;
                            // Indices from 256 up hold the neighbour columns in 16-entry groups:
                            // +X, -X, +Y, -Y.
                            int backZ = x == 0 ? (256 + 16) + y : zColOffset - 16;
                            int rightZ = y == 15 ? (256 + 32) + x : zColOffset + 1;
                            int leftZ = y == 0 ? (256 + 48) + x : zColOffset - 1;

                            // Inverted, so set bits mark terrain-free neighbours, which is where a
                            // face is visible.
                            uint frontBlocks = ~data.DataTerrain.ZColumns.GetRef(frontZ);
                            uint backBlocks = ~data.DataTerrain.ZColumns.GetRef(backZ);
                            uint rightBlocks = ~data.DataTerrain.ZColumns.GetRef(rightZ);
                            uint leftBlocks = ~data.DataTerrain.ZColumns.GetRef(leftZ);
                            uint invZColumn = ~chunkZColumn;

                            if (chunkZColumn != 0)
                            {
                                meshIt = true;

                                //one bit, up and dOwN
                                ushort xPos = (ushort)((chunkZColumn & frontBlocks) >> 8);
                                ushort xNeg = (ushort)((chunkZColumn & backBlocks) >> 8);
                                ushort yPos = (ushort)((chunkZColumn & rightBlocks) >> 8);
                                ushort yNeg = (ushort)((chunkZColumn & leftBlocks) >> 8);
                                // Neighbour at z+1 is shifted down onto z; any face with no
                                // terrain above it is kept.
                                ushort zPos = (ushort)((chunkZColumn & invZColumn >> 1) >> 8);
                                ushort zNeg = (ushort)((chunkZColumn & invZColumn << 1) >> 8);

                                data.VisibleSidesTerrain.GetRef(zColOffset) = xPos;
                                data.VisibleSidesTerrain.GetRef(Constants.chunkSliceSideArea + zColOffset) = xNeg;
                                data.VisibleSidesTerrain.GetRef(2 * Constants.chunkSliceSideArea + zColOffset) = yPos;
                                data.VisibleSidesTerrain.GetRef(3 * Constants.chunkSliceSideArea + zColOffset) = yNeg;
                                data.VisibleSidesTerrain.GetRef(4 * Constants.chunkSliceSideArea + zColOffset) = zPos;
                                data.VisibleSidesTerrain.GetRef(5 * Constants.chunkSliceSideArea + zColOffset) = zNeg;
                            }

                            if (chunkZColumnW != 0)
                            {
                                meshItW = true;

                                // Water faces show only where the neighbour holds neither terrain
                                // nor water.
                                uint frontWater = frontBlocks & ~data.DataWater.ZColumns.GetRef(frontZ);
                                uint backWater = backBlocks & ~data.DataWater.ZColumns.GetRef(backZ);
                                uint rightWater = rightBlocks & ~data.DataWater.ZColumns.GetRef(rightZ);
                                uint leftWater = leftBlocks & ~data.DataWater.ZColumns.GetRef(leftZ);
                                uint invZColumnW = invZColumn & ~chunkZColumnW;

                                //one bit, up and dOwN
                                ushort xPos = (ushort)((chunkZColumnW & frontWater) >> 8);
                                ushort xNeg = (ushort)((chunkZColumnW & backWater) >> 8);
                                ushort yPos = (ushort)((chunkZColumnW & rightWater) >> 8);
                                ushort yNeg = (ushort)((chunkZColumnW & leftWater) >> 8);
                                ushort zPos = (ushort)((chunkZColumnW & invZColumnW >> 1) >> 8);
                                ushort zNeg = (ushort)((chunkZColumnW & invZColumnW << 1) >> 8);

                                data.VisibleSidesWater.GetRef(zColOffset) = xPos;
                                data.VisibleSidesWater.GetRef(Constants.chunkSliceSideArea + zColOffset) = xNeg;
                                data.VisibleSidesWater.GetRef(2 * Constants.chunkSliceSideArea + zColOffset) = yPos;
                                data.VisibleSidesWater.GetRef(3 * Constants.chunkSliceSideArea + zColOffset) = yNeg;
                                data.VisibleSidesWater.GetRef(4 * Constants.chunkSliceSideArea + zColOffset) = zPos;
                                data.VisibleSidesWater.GetRef(5 * Constants.chunkSliceSideArea + zColOffset) = zNeg;
                            }
                        }
                    }
                }

                // Sub-chunk offset 0 or 1 per axis, placed at bit 28/20/12. Each of those is the
                // 16 bit of the matching 5-bit coordinate field, which adds 16 blocks.
                int chunkOffsetsOld = (cX - 1) << 28 | (cY - 1) << 20 | (cZ - 1) << 12;
                if (meshIt)
                {
                    Meshing.GatherQuadsX(ref data, 0, data.VisibleSidesTerrain, ref data.QuadsTerrain.GetRef(0), chunkOffsetsOld);
                    Meshing.GatherQuadsX(ref data, 1, data.VisibleSidesTerrain, ref data.QuadsTerrain.GetRef(1), chunkOffsetsOld);
                    Meshing.GatherQuadsY(ref data, 2, data.VisibleSidesTerrain, ref data.QuadsTerrain.GetRef(2), chunkOffsetsOld);
                    Meshing.GatherQuadsY(ref data, 3, data.VisibleSidesTerrain, ref data.QuadsTerrain.GetRef(3), chunkOffsetsOld);
                    Meshing.GatherQuadsZ(ref data, 4, data.VisibleSidesTerrain, ref data.QuadsTerrain.GetRef(4), chunkOffsetsOld);
                    Meshing.GatherQuadsZ(ref data, 5, data.VisibleSidesTerrain, ref data.QuadsTerrain.GetRef(5), chunkOffsetsOld);
                }
                if (meshItW)
                {
                    Meshing.GatherQuadsX(ref data, 0, data.VisibleSidesWater, ref data.QuadsWater.GetRef(0), chunkOffsetsOld);
                    Meshing.GatherQuadsX(ref data, 1, data.VisibleSidesWater, ref data.QuadsWater.GetRef(1), chunkOffsetsOld);
                    Meshing.GatherQuadsY(ref data, 2, data.VisibleSidesWater, ref data.QuadsWater.GetRef(2), chunkOffsetsOld);
                    Meshing.GatherQuadsY(ref data, 3, data.VisibleSidesWater, ref data.QuadsWater.GetRef(3), chunkOffsetsOld);
                    Meshing.GatherQuadsZ(ref data, 4, data.VisibleSidesWater, ref data.QuadsWater.GetRef(4), chunkOffsetsOld);
                    Meshing.GatherQuadsZ(ref data, 5, data.VisibleSidesWater, ref data.QuadsWater.GetRef(5), chunkOffsetsOld);
                }
                
            }
        }
    }
}
