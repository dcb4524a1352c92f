/*
 * Spreads light from a point light's injection points through a 32×32×32 voxel grid centred on the
 * light, writing each cell's light level and transparency into a pooled ColorBuffer. Setup resets
 * the shared PropagateContext and takes a colour buffer. Execute seeds the grid and runs a
 * best-first flood fill driven by a max-heap of light values. ApplyResult hands the colours and
 * the bounds of the lit region to the light. Static lights use Propagate, which raises step costs
 * by direction, while movable lights use PropagateMovable with fixed step lengths. Each update
 * must call Setup, Execute and ApplyResult in that order.
 */
using Lighting;
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

public static partial class RalreDex
{
    [BurstCompile]
    public struct PointLightJobBuffer : IJob
    {
        /// <summary>
        /// Allocates the grid buffers and heap once; Setup clears them for each light.
        /// </summary>
        public static PointLightJobBuffer New()
        {
            var job = new PointLightJobBuffer();
            job.ContextArray = new UnsafeReference<PropagateContext, UnsafePersistentAllocator>(new PropagateContext
            {
                BufferBestLights = new UnsafeNativeArray<float, UnsafePersistentAllocator>(32 * 32 * 32, Unity.Collections.NativeArrayOptions.ClearMemory),
                IsProcessed = new UnsafeNativeArray<bool, UnsafePersistentAllocator>(32 * 32 * 32, Unity.Collections.NativeArrayOptions.ClearMemory),

                LightSteps = new UnsafeNativeMaxHeap<float, int3, FloatComparer, UnsafePersistentAllocator>(1000),
                ChunkReadCache = LightChunkCache.New(),
            });
            // Read once here, so changing the saved setting later does not affect an existing
            // buffer.
            job.Directionality = SavedVariables.Get.TorchLightingDirectionality;
            return job;
        }

        #region For Job System
        /// <summary>
        /// The 6 face and 12 edge neighbours of a cell. A face entry needs one of bits 6–11, which
        /// are set up front only when the step stays inside the grid, and writes one of bits 0–5
        /// when its cell passes the transparency and distance tests. An edge entry needs the bits
        /// written by its two face entries; e.g. 5 means bits 0 and 2, from (0,0,-1) and (0,-1,0).
        /// Each edge entry comes after both of its faces, so one pass in array order is enough, and
        /// light reaches a diagonal cell only through open face cells.
        /// </summary>
        static readonly SpreaderEntry[] SPREADERS = new SpreaderEntry[] {
            new SpreaderEntry(1 << 11, 0, 0, -1, 1 << 0),//0
            new SpreaderEntry(1 << 8, 0, 0, 1, 1 << 1),
            new SpreaderEntry(1 << 10, 0, -1, 0, 1 << 2),
            new SpreaderEntry(5, 0, -1, -1, 0),
            new SpreaderEntry(6, 0, -1, 1, 0),
            new SpreaderEntry(1 << 7, 0, 1, 0, 1 << 3),
            new SpreaderEntry(9, 0, 1, -1, 0),
            new SpreaderEntry(10, 0, 1, 1, 0),//7
            new SpreaderEntry(1 << 9, -1, 0, 0, 1 << 4),//8
            new SpreaderEntry(20, -1, -1, 0, 0),
            new SpreaderEntry(17, -1, 0, -1, 0),
            new SpreaderEntry(18, -1, 0, 1, 0),
            new SpreaderEntry(24, -1, 1, 0, 0),//12
            new SpreaderEntry(1 << 6, 1, 0, 0, 1 << 5),//13
            new SpreaderEntry(36, 1, -1, 0, 0),
            new SpreaderEntry(33, 1, 0, -1, 0),
            new SpreaderEntry(34, 1, 0, 1, 0),
            new SpreaderEntry(40, 1, 1, 0, 0)
        };

        /// <summary>
        /// Same neighbours and bits as SPREADERS, each with a fixed step length: about 1 for faces
        /// and about 1.4 for edges.
        /// </summary>
        static readonly SpreaderEntryMovable[] SPREADERS_MOVABLE = new SpreaderEntryMovable[] {
            new SpreaderEntryMovable(1 << 11, 0, 0, -1, 1 << 0, 0.997f),//0
            new SpreaderEntryMovable(1 << 8, 0, 0, 1, 1 << 1, 0.998f),
            new SpreaderEntryMovable(1 << 10, 0, -1, 0, 1 << 2, 0.999f),
            new SpreaderEntryMovable(5, 0, -1, -1, 0, 1.401f),
            new SpreaderEntryMovable(6, 0, -1, 1, 0, 1.402f),
            new SpreaderEntryMovable(1 << 7, 0, 1, 0, 1 << 3, 1.000f),
            new SpreaderEntryMovable(9, 0, 1, -1, 0, 1.403f),
            new SpreaderEntryMovable(10, 0, 1, 1, 0, 1.404f),
            new SpreaderEntryMovable(1 << 9, -1, 0, 0, 1 << 4, 1.001f),
            new SpreaderEntryMovable(20, -1, -1, 0, 0, 1.405f),
            new SpreaderEntryMovable(17, -1, 0, -1, 0, 1.406f),
            new SpreaderEntryMovable(18, -1, 0, 1, 0, 1.407f),
            new SpreaderEntryMovable(24, -1, 1, 0, 0, 1.408f),
            new SpreaderEntryMovable(1 << 6, 1, 0, 0, 1 << 5, 1.002f),
            new SpreaderEntryMovable(36, 1, -1, 0, 0, 1.409f),
            new SpreaderEntryMovable(33, 1, 0, -1, 0, 1.410f),
            new SpreaderEntryMovable(34, 1, 0, 1, 0, 1.411f),
            new SpreaderEntryMovable(40, 1, 1, 0, 0, 1.412f)
        };
        #endregion

        /// <summary>
        /// Grid buffers that Setup, Execute and ApplyResult share through one reference.
        /// </summary>
        UnsafeReference<PropagateContext, UnsafePersistentAllocator> ContextArray;

        #region setup
        /// <summary>
        /// Taken from the light's settings in Setup; each point seeds one grid cell at an offset
        /// from the centre cell 16.
        /// </summary>
        UnsafeNativeList<InjectionPoint, UnsafePersistentAllocator> InjectionPoints;

        LightingWorldSampler lightSampler;
        ColorBuffer Colors;
        float Directionality;
        bool IsMovableLight;

        /// <summary>
        /// Prepares for one light: clears the best-light values, processed flags and heap, places
        /// the light's voxel at grid cell (16,16,16) by setting minimumCorner to its position minus
        /// 16, and takes a ColorBuffer that ApplyResult later hands to the light.
        /// </summary>
        public void Setup(LightInstance light)
        {
            ref var context = ref ContextArray.GetRef();

            context.BufferBestLights.Clear();
            context.IsProcessed.Clear();
            context.LightSteps.Clear();
            var lightPos = (int3)light.GetDesiredPositionVoxel();
            this.IsMovableLight = light.IsMovable;
            context.minimumCorner = (lightPos - 16);
            float radius = light.Radius;
            // Maps light values into the red channel as r = value · 255 / Radius; e.g. radius 16
            // and value 8 give 127.
            context.oneOverRadius = 1f / radius;
            Colors = ColorBuffer.GetCachedOrNew();
            InjectionPoints = light.LightSettings.InjectionPoints;
            lightSampler = LightingWorldSampler.New();
        }
        #endregion

        #region JobSystem
        public void Execute()
        {
            ref var context = ref ContextArray.GetRef();

            for (int i = 0; i < InjectionPoints.Count; i++)
            {
                ref var injectionPoint = ref InjectionPoints.GetRef(i);
                // Grid coordinates of the injection point: its offsets added to the centre cell
                // 16.
                var offset = new Vector3Byte(16 + injectionPoint.OffsetX, 16 + injectionPoint.OffsetY, 16 + injectionPoint.OffsetZ);
                byte transparency = lightSampler.GetLightWorldValue((offset).ToWorld(context.minimumCorner));
                // Points marked InjectEvenIfOpaque keep their full StartValue; any other point is
                // skipped when opaque and otherwise scaled by transparency/255, so StartValue 12
                // at transparency 170 becomes 8.
                if (injectionPoint.InjectEvenIfOpaque)
                {
                    // With PreventSpread the cell is seeded but not pushed onto the heap.
                    InsertStarter((int3)offset.Vector3Int, injectionPoint.StartValue, Colors.colors, transparency, context.oneOverRadius, !injectionPoint.PreventSpread);
                    continue;
                }
                if (transparency == 0)
                {
                    continue;
                }
                var start = injectionPoint.StartValue;

                start *= transparency * 0.0039215686274509803921568627451f;
                InsertStarter((int3)offset.Vector3Int, start, Colors.colors, transparency, context.oneOverRadius, !injectionPoint.PreventSpread);
            }

            if (this.IsMovableLight)
            {
                PropagateMovable();
            }
            else
            {
                Propagate();
            }

            // posMin and posMax are grid cells; the box grows by 2 in size and is shifted by -16,
            // which places it relative to the light's cell.
            var aabb = default(UnityEngine.Bounds);
            aabb.SetMinMax(math.float3(context.posMin), math.float3(context.posMax));
            aabb.Expand(2f);
            aabb = aabb.Shift(new UnityEngine.Vector3(-16, -16, -16));
            context.FinalBounds = aabb;
        }

        public void ApplyResult(LightInstance light)
        {
            ref var context = ref ContextArray.GetRef();

            // minimumCorner + 16 is the light's voxel; the ColorBuffer passes to the light here,
            // so this job's field is reset and the next Setup takes a new one.
            light.SetUpdateToApply((Welremex.Vector3Int)(context.minimumCorner + 16), context.FinalBounds, Colors);
            Colors = default(ColorBuffer); //this asset has been returned in the set call

        }

        /// <summary>
        /// Seeds one cell: stores its value as the best light, queues it if it spreads, and writes
        /// its colour. The cell is not marked processed, so propagation may still raise it later.
        /// </summary>
        private void InsertStarter(int3 position, float val, UnsafeNativeArray<ColorRGB24, UnsafePersistentAllocator> colors, byte transparency, float oneOverRadius, bool spreads)
        {
            ref var context = ref ContextArray.GetRef();

            float radiusLookup = oneOverRadius * ((float)byte.MaxValue);
            // Grid index is x·1024 + y·32 + z; e.g. (16,16,16) gives 16912.
            int index = math.dot(position, new int3(1 * 32 * 32, 32, 1));
            context.BufferBestLights[index] = val;
            if (spreads)
            {
                context.LightSteps.Add(val, position);
            }

            colors[index] = new ColorRGB24

            {
                r = (byte)(radiusLookup * val),
                g = (byte)(transparency > 0 ? 255 : 0),
                b = transparency
            };
        }

        /// <summary>
        /// Best-first spread: the brightest queued cell is expanded first, and each neighbour gets
        /// the source value minus a step cost, times its transparency. A neighbour is queued again
        /// whenever its value rises. Each cell is expanded once, and later heap entries for it are
        /// skipped as stale.
        /// </summary>
        void Propagate()
        {
            int PositionToIndex(int3 position)
            {
                return math.dot(position, new int3(1 * 32 * 32, 32, 1));
            }
            ref var context = ref ContextArray.GetRef();

            context.posMin = (int3)16;
            context.posMax = (int3)16;
            float radiusLookup = context.oneOverRadius * ((float)byte.MaxValue);
            context.ChunkReadCache.Clear();
            // yyy holds the required bits of the +x, +y and +z face entries, and xxx those of -x,
            // -y and -z.
            uint3 yyy = math.uint3((uint)SPREADERS[13].BitsRequired, (uint)SPREADERS[5].BitsRequired, (uint)SPREADERS[1].BitsRequired);
            uint3 xxx = math.uint3((uint)SPREADERS[8].BitsRequired, (uint)SPREADERS[2].BitsRequired, (uint)SPREADERS[0].BitsRequired);

            while (context.LightSteps.TryExtractMax(out var stepItem))
            {

                int step = PositionToIndex(stepItem.value);

                // A heap entry whose value has since been beaten is stale; the newer, larger entry
                // is the one expanded.
                if (context.BufferBestLights[step] > stepItem.key)
                {
                    continue;
                }

                if (context.IsProcessed[step])
                {
                    continue;
                }

                // Per axis, all ones where a +1 step (coordinate < 31) or a -1 step (coordinate >
                // 0) stays inside the grid; a cell at x = 31 gets no +x bit, so the +x face and
                // every edge using +x are skipped.
                uint3 xxxxxx = math.select(math.uint3(0, 0, 0), math.uint3(math.uint3(uint.MaxValue, uint.MaxValue, uint.MaxValue)), stepItem.value < 31);
                uint3 yyyyyy = math.select(math.uint3(0, 0, 0), math.uint3(uint.MaxValue, uint.MaxValue, uint.MaxValue), stepItem.value > 0);
                uint3 testMask = ((xxxxxx & yyy) | (yyyyyy & xxx));
                int foundSpreaders = (int)(testMask.x | testMask.y | testMask.z);
                for (int index = 0; index < SPREADERS.Length; index++)
                {
                    ref var spreaderEntry = ref SPREADERS[index];
                    if ((foundSpreaders & spreaderEntry.BitsRequired) != spreaderEntry.BitsRequired)
                    {
                        continue;
                    }

                    int3 spreaderPos = new int3(spreaderEntry.x, spreaderEntry.y, spreaderEntry.z);
                    int3 nextStep = stepItem.value + spreaderPos;
                    int nextIndex = PositionToIndex(nextStep);

                    if (context.IsProcessed[nextIndex])
                    {
                        continue;
                    }

                    ref float oldValue = ref context.BufferBestLights.GetRef(nextIndex);

                    // Early reject: a neighbour already within 1 of the source value is not
                    // examined, and its written bit is not set.
                    if (stepItem.key - 1f > oldValue)
                    {
                        byte transparency;

                        // A cell with a positive value was written before, so its transparency is
                        // already in the blue channel and the world need not be read.
                        if (oldValue > 0)
                        {
                            transparency = this.Colors.colors.GetRef(nextIndex).b;
                        }
                        else
                        {
                            // Cells outside loaded data chunks are skipped like opaque ones.
                            if (!context.ChunkReadCache.TryGetBlock(ref lightSampler, (nextStep + context.minimumCorner), out transparency))
                            {
                                continue;
                            }
                        }

                        if (transparency == 0)
                        {
                            continue;
                        }

                        // Base step cost, scaled slightly per axis: 0.98 for x, 1 for y and 0.99
                        // for z, so edge steps such as (1,1,0) cost about 1.39 to 1.41.
                        float dist = math.length((float3)(spreaderPos) * new float3(0.98f, 1f, 0.99f));

                        // No penalty when expanding the centre cell, where the outward direction
                        // is undefined.
                        if (math.any(stepItem.value != 16))
                        { //common case
                            float3 a3 = math.float3(spreaderPos) * math.rcp(dist);
                            // c is the cosine between the step and the direction from the centre.
                            // Steps within 45° of outward (c > 0.707) keep their cost. For any
                            // other step, a positive c is rescaled to about 0..1 and the cost
                            // grows by (1 - c)/2 · Directionality. At Directionality 1, a sideways
                            // step (c = 0) costs 1.5 times as much, and a step straight back
                            // toward the centre costs twice as much.
                            float c = math.dot(math.normalize(math.float3(stepItem.value) - 16f), a3);
                            if (c <= 0.707f)
                            {
                                if (c > 0)
                                {
                                    c *= 1.4144272f;
                                }
                                c = ((1f - c) * 0.5f);
                                dist += dist * c * this.Directionality;
                            }
                        }

                        // Example: source 10 and a y step of cost 1 into a cell of transparency
                        // 128 give (10 - 1) · 128/255 ≈ 4.52.
                        var newDist = (stepItem.key - dist);
                        if (newDist <= 0)
                        {
                            continue;
                        }

                        if (transparency != byte.MaxValue)
                        {
                            newDist *= transparency * 0.0039215686274509803921568627451f;
                        }


                        // The neighbour is already at least this bright; it still counts as
                        // handled, so the edge steps that need this face can run.
                        if (newDist <= oldValue)
                        {
                            foundSpreaders |= spreaderEntry.BitsWritten;
                            continue;
                        }

                        oldValue = newDist;

                        ref ColorRGB24 cc = ref Colors.colors.GetRef(nextIndex);
                        cc.r = (byte)(newDist * radiusLookup);
                        cc.g = (byte)(transparency > 0 ? 255 : 0);
                        cc.b = transparency;

                        // Tracks the grid extent of lit cells for FinalBounds.
                        context.posMin = math.min(context.posMin, nextStep);
                        context.posMax = math.max(context.posMax, nextStep);
                        context.LightSteps.Add(newDist, nextStep);

                        foundSpreaders |= spreaderEntry.BitsWritten;
                    }
                }

                // Marked after all neighbours are handled, so no later, weaker entry for this cell
                // is expanded.
                context.IsProcessed[step] = true;

            }
        }

        /// <summary>
        /// Same best-first spread for movable lights, with fixed step lengths, no directional
        /// penalty and no comparison with a neighbour's current value. Every reached cell gets full
        /// red, so the colours mark where light reaches, while BufferBestLights keeps the falloff
        /// that drives the search.
        /// </summary>
        void PropagateMovable()
        {
            int PositionToIndex(int3 position)
            {
                return math.dot(position, new int3(1 * 32 * 32, 32, 1));
            }

            ref var context = ref ContextArray.GetRef();

            context.posMin = (int3)16;
            context.posMax = (int3)16;
            context.ChunkReadCache.Clear();
            // Seeds that are not opaque are set to full red before spreading, matching the cells
            // the spread writes.
            for (int i = 0; i < context.LightSteps.Count; i++)
            {
                int position = PositionToIndex(context.LightSteps.PeekAtIndex(i).value);
                ref ColorRGB24 color2 = ref Colors.colors.GetRef(position);
                if (color2.b > 0)
                {
                    color2.r = byte.MaxValue;
                }
            }

            // Takes the bit values from SPREADERS; they are the same in SPREADERS_MOVABLE.
            uint3 yyy = math.uint3((uint)SPREADERS[13].BitsRequired, (uint)SPREADERS[5].BitsRequired, (uint)SPREADERS[1].BitsRequired);
            uint3 xxx = math.uint3((uint)SPREADERS[8].BitsRequired, (uint)SPREADERS[2].BitsRequired, (uint)SPREADERS[0].BitsRequired);
            while (context.LightSteps.TryExtractMax(out var step))
            {

                int index = PositionToIndex(step.value);
                if ((context.BufferBestLights[index] > step.key) || context.IsProcessed[index])
                {
                    continue;
                }

                uint3 xxxxxx = math.select(math.uint3(0, 0, 0), math.uint3(math.uint3(uint.MaxValue, uint.MaxValue, uint.MaxValue)), step.value < 31);
                uint3 yyyyyy = math.select(math.uint3(0, 0, 0), math.uint3(uint.MaxValue, uint.MaxValue, uint.MaxValue), step.value > 0);
                uint3 testMask = ((xxxxxx & yyy) | (yyyyyy & xxx));
                int foundSpreaders = (int)(testMask.x | testMask.y | testMask.z);
                for (int i = 0; i < SPREADERS_MOVABLE.Length; i++)
                {
                    ref var spreaderEntry = ref SPREADERS_MOVABLE[i];
                    if ((foundSpreaders & spreaderEntry.BitsRequired) != spreaderEntry.BitsRequired)
                    {
                        continue;
                    }

                    int3 spreaderPos = math.int3(spreaderEntry.x, spreaderEntry.y, spreaderEntry.z);
                    int3 a = step.value + spreaderPos;
                    int index3 = PositionToIndex(a);
                    if (context.IsProcessed[index3])
                    {
                        continue;
                    }

                    int3 b2 = a + context.minimumCorner;
                    if (!context.ChunkReadCache.TryGetBlock(ref lightSampler, b2, out var transparency))
                    {
                        continue;
                    }

                    if (transparency == 0)
                    {
                        continue;
                    }

                    // Example: source 5 and an edge step of length 1.405 into a fully transparent
                    // cell leave 3.595.
                    var dist = (step.key - spreaderEntry.Length);
                    if (dist <= 0)
                    {
                        continue;
                    }

                    if (transparency != byte.MaxValue)
                    {
                        dist *= transparency * 0.0039215686274509803921568627451f;
                    }


                    context.BufferBestLights[index3] = dist;

                    ref ColorRGB24 color = ref Colors.colors.GetRef(index3);
                    color.r = byte.MaxValue;
                    color.g = (byte)((transparency > 0) ? 255 : 0);
                    color.b = transparency;

                    context.posMin = math.min(context.posMin, a);
                    context.posMax = math.max(context.posMax, a);
                    context.LightSteps.Add(dist, a);

                    foundSpreaders |= spreaderEntry.BitsWritten;



                }

                context.IsProcessed[index] = true;

            }
        }
        #endregion
        /// <summary>
        /// Frees the grid buffers, heap, chunk cache and reference, then the colour array this job
        /// still holds.
        /// </summary>
        public void Dispose()
        {
            ref var context = ref ContextArray.GetRef();

            context.BufferBestLights.Dispose();
            context.IsProcessed.Dispose();
            context.LightSteps.Dispose();
            context.ChunkReadCache.Dispose();
            ContextArray.Dispose();

            this.Colors.colors.Dispose();
        }

        /// <summary>
        /// Neighbour step with the bits it needs and the bit it sets; SPREADERS shows how they
        /// combine.
        /// </summary>
        private struct SpreaderEntry
        {
            public SpreaderEntry(ushort bitsRequired, sbyte x, sbyte y, sbyte z, ushort bitsWritten)
            {
                this.BitsRequired = bitsRequired;
                this.BitsWritten = bitsWritten;
                this.x = x;
                this.y = y;
                this.z = z;
            }

            public ushort BitsRequired;
            public ushort BitsWritten;
            public sbyte x; public sbyte y; public sbyte z;
        }

        private struct SpreaderEntryMovable
        {
            public SpreaderEntryMovable(ushort bitsRequired, sbyte x, sbyte y, sbyte z, ushort bitsWritten, float length)
            {
                this.Length = length;
                this.BitsRequired = bitsRequired;
                this.BitsWritten = bitsWritten;
                this.x = x;
                this.y = y;
                this.z = z;
            }

            public float Length;
            public ushort BitsRequired;
            public ushort BitsWritten;
            public sbyte x; public sbyte y; public sbyte z;
        }

        /// <summary>
        /// Orders floats ascending, which makes the max-heap return the largest light value first;
        /// NaN compares equal to everything.
        /// </summary>
        private struct FloatComparer : IUnsafeComparer<float>
        {
            public int Compare(ref float x, ref float y)
            {
                bool xHigher = x > y;
                bool xLower = x < y;

                if (xHigher)
                {
                    return 1;
                }
                else if (xLower)
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
        }

        private struct PropagateContext
        {
            /// <summary>
            /// World position of grid cell (0,0,0).
            /// </summary>
            public int3 minimumCorner;
            public float oneOverRadius;
            /// <summary>
            /// Smallest and largest grid coordinates written during propagation, both starting at
            /// the centre cell 16.
            /// </summary>
            public int3 posMin;
            public int3 posMax;

            /// <summary>
            /// Best light value found for each grid cell, indexed x·1024 + y·32 + z.
            /// </summary>
            public UnsafeNativeArray<float, UnsafePersistentAllocator> BufferBestLights;
            /// <summary>
            /// True once a cell has been expanded; its value no longer changes after that.
            /// </summary>
            public UnsafeNativeArray<bool, UnsafePersistentAllocator> IsProcessed;
            public UnsafeNativeMaxHeap<float, int3, FloatComparer, UnsafePersistentAllocator> LightSteps;

            public LightChunkCache ChunkReadCache;
            public UnityEngine.Bounds FinalBounds;

        }

    }
}
