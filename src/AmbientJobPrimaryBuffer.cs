/*
 * Precomputes a fixed set of ray endpoints inside a sphere of radius 24 voxels, then estimates how
 * much ambient light reaches Position in four stages that share one Context. The two TraceVisibles
 * stages walk those rays outward through per-voxel transparency and record each reachable voxel
 * once, with its accumulated visibility. The second half also sorts the recorded voxels by their
 * dot product with SunDirection and builds the voxel step pattern of a ray along SunDirection. The
 * two TraceDirection stages march that pattern from each recorded voxel, counting unblocked rays
 * as happy and blocked ones as sad, and Context.Result turns the counts into a ratio. Each stage
 * relies on state left by the one before, so the JobIndex values must run in the order
 * TraceVisiblesHalf0, TraceVisiblesHalf1, TraceDirectionHalf0, TraceDirectionHalf1.
 */
using System;
using System.Runtime.CompilerServices;
using Lighting;
using Welremex;
using Welremex.Collections.Native;
using UnityEngine;
using Unity.Burst;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;

public static partial class RalreDex
{
    /// <summary>
    /// Job struct that holds only small values and the contextArray reference; the large buffers
    /// live in the referenced Context, which New builds and Dispose releases.
    /// </summary>
    [BurstCompile]
    public struct AmbientJobPrimaryBuffer : IJob
    {
        #region Job functions

        /// <summary>
        /// Ray-parameter limit for the sun-step pattern built in InternalStage1PrecalcSteps;
        /// boundary crossings beyond 64 are not recorded.
        /// </summary>
        private const float SECONDARY_RAY_MAX_DISTANCE = 64;

        //Must test each type VS writing one that checks 2 values.  2gig of read accesses for this alone.
        //it is may be faster to read two bytes (EG the full 16bits that contains two light values at once, top 4 left for large light)
        //although the light values may not be contigious in memory so that probably is false

        private const int PRIMARY_RADIUS = 24;
        /// <summary>
        /// -23, so the AllocateContext loops run from -23 to 23 on each axis.
        /// </summary>
        private const int PRIMARY_RADIUS_LOOP_START = -1 * PRIMARY_RADIUS + 1;
        /// <summary>
        /// 576; an offset is kept when its squared length is at most this, so the endpoints fill a
        /// sphere of radius 24 clipped to the ±23 loop range.
        /// </summary>
        private const int PRIMARY_RADIUS_SQRD = PRIMARY_RADIUS * PRIMARY_RADIUS;
        private const int PRIMARY_RADIUS_CUBED = PRIMARY_RADIUS * PRIMARY_RADIUS * PRIMARY_RADIUS;
        private const int PRIMARY_RADIUS_DOUBLE = 2 * PRIMARY_RADIUS;
        /// <summary>
        /// 48³ = 110592, the length of FoundAirsMask, which covers every index OffsetToIndex gives
        /// for components in [-24, 23].
        /// </summary>
        private const int PRIMARY_RADIUS_DOUBLE_CUBED = PRIMARY_RADIUS_DOUBLE * PRIMARY_RADIUS_DOUBLE * PRIMARY_RADIUS_DOUBLE;

        private const float MAX_VISIBLE_AMBIENT_PART = 25.0f;
        /// <summary>
        /// Capacity of FoundAmbientAirs; FoundAmbientAirCount indexes into it.
        /// </summary>
        private const int MAX_VISIBLE_AMBIENT = 65449;
        /// <summary>
        /// byte to floatunit = <c>new float x /= 255</c> <br/>or<br/> a unit times 255
        /// </summary>
        private const float BYTE_UNIT = 1f / 255f;

        /// <summary>
        /// Source of voxel transparency for the TryGetBlock reads; it is expected to be set through
        /// SetLightWorld before Execute.
        /// </summary>
        private LightingWorldSampler lightWorldSampler;

        /// <summary>
        /// The job struct holds only this reference to the Context, so every copy of the struct
        /// works on the same Context and each stage sees what the previous one left.
        /// </summary>
        private UnsafeReference<Context, UnsafePersistentAllocator> contextArray;

        /// <summary>
        /// Centre voxel of the trace in world coordinates; copied into the Context at the start of
        /// each Execute.
        /// </summary>
        public int3 Position;
        public float3 SunDirection;

        /// <summary>
        /// Selects which of the four stages Execute runs.
        /// </summary>
        public LightProcessingThread.EJobIndex JobIndex;
        public LightProcessingThread.EJobType JobType;

        /// <summary>
        /// Builds the job with a newly allocated Context, including the whole ray precomputation;
        /// pair each New with Dispose, which frees the Context collections and the reference.
        /// </summary>
        public static AmbientJobPrimaryBuffer New()
        {
            var newBuffer = new AmbientJobPrimaryBuffer();
            newBuffer.contextArray = new UnsafeReference<Context, UnsafePersistentAllocator>(AllocateContext());
            return newBuffer;
        }

        #region inner types

        public void SetLightWorld(LightingWorldSampler sampler)
        {
            this.lightWorldSampler = sampler;
        }




        /// <summary>
        /// Direct access to the shared Context, for example to read Result after both
        /// TraceDirection stages.
        /// </summary>
        public ref Context GetContextRef()
        {
            return ref this.contextArray.GetRef();
        }

        /// <summary>
        /// Runs the one stage chosen by JobIndex; any other JobIndex value only refreshes Position
        /// and SunDirection in the Context.
        /// </summary>
        [BurstCompile(FloatMode = FloatMode.Fast, OptimizeFor = OptimizeFor.Performance)]
        public void Execute()
        {
            //we use an unsafe ref/reference wrapper because some internal collections of the context may be switched, and not returned from a job (?) when a job is multithreaded and is copied across threads on multiple cores

            ref Context context = ref this.contextArray.GetRef();

            // Every stage reads these from the shared Context, so all job copies of one trace must
            // be given the same Position and SunDirection.
            context.Position = this.Position;
            context.SunDirection = this.SunDirection;

            switch (JobIndex)
            {
                default:
                    break;

                case LightProcessingThread.EJobIndex.TraceVisiblesHalf0:
                    {
                        InternalStage0TraceVisibles(ref context, ref lightWorldSampler, 0);
                        break;
                    }
                case LightProcessingThread.EJobIndex.TraceVisiblesHalf1:
                    {
                        InternalStage0TraceVisibles(ref context, ref lightWorldSampler, 1);
                        // With no recorded voxels the sort and the sun-step rebuild are skipped;
                        // TraceDirection then loops over nothing and Result stays 0.
                        if (context.FoundAmbientAirCount > 0)
                        {
                            // Lower SunDot comes first, so TraceDirection starts with the voxels
                            // lying furthest against SunDirection; a march along SunDirection then
                            // reaches voxels later in the order, which are still flagged and can
                            // be absorbed.
                            context.FoundAmbientAirs.SortUnstable(0, context.FoundAmbientAirCount, new AmbientAirSorter());
                            InternalStage1PrecalcSteps(ref context);
                        }
                        break;
                    }
                case LightProcessingThread.EJobIndex.TraceDirectionHalf0:
                    {
                        InternalStage2TraceDirection(ref context, ref lightWorldSampler, 0);
                        break;
                    }
                case LightProcessingThread.EJobIndex.TraceDirectionHalf1:
                    {
                        InternalStage2TraceDirection(ref context, ref lightWorldSampler, 1);
                        break;
                    }
            }
        }

        /// <summary>
        /// Builds the endpoint set from every offset in the sphere, farthest first. An endpoint is
        /// kept only if no earlier kept ray's voxel walk passed through it, and is then dropped if
        /// it is face-adjacent to an earlier kept endpoint. The other buffers are allocated at the
        /// end.
        /// </summary>
        private static Context AllocateContext()
        {
            // Temporary list of all sphere offsets, disposed once the rays are built.
            var sortedTargets = new UnsafeNativeList<int3, UnsafeTempAllocator>(1000);
            for (int x = PRIMARY_RADIUS_LOOP_START; x < PRIMARY_RADIUS; x++)
            {
                for (int y = PRIMARY_RADIUS_LOOP_START; y < PRIMARY_RADIUS; y++)
                {
                    for (int z = PRIMARY_RADIUS_LOOP_START; z < PRIMARY_RADIUS; z++)
                    {
                        int3 location = new int3(x, y, z);
                        // The origin is excluded because a zero vector has no direction and would
                        // give NaN deltas.
                        if (math.all(location == 0))
                        {
                            continue;
                        }

                        // Squared lengths avoid a square root; e.g. (23,5,0) gives 554 and is
                        // kept, while (23,8,0) gives 593 and is not.
                        if (math.dot(location, location) <= PRIMARY_RADIUS_SQRD)
                        {
                            sortedTargets.Add(location);
                        }
                    }
                }
            }
            // RaySorter ranks larger squared lengths first, so long rays are walked before short
            // ones, and short endpoints they pass through are dropped at the HasKey test below.
            sortedTargets.SortUnstable(new RaySorter());
            //now that we have the base targets sorted, we can pre-calculate the deltaDist stuff

            var precalulatedTargets = new UnsafeNativeList<PrecalculatedRayPos, UnsafePersistentAllocator>(1000);
            // OffsetToIndex values of every voxel visited by any ray walked so far.
            var processedRays = new UnsafeNativeDictionary<int, bool, IntHasher, UnsafePersistentAllocator>(1000);
            for (int i = 0; i < sortedTargets.Count; i++)
            {
                int3 offset = sortedTargets[i];
                int index = OffsetToIndex(offset);
                // An endpoint already crossed by a longer ray adds nothing new, so no ray is
                // stored for it.
                if (processedRays.HasKey(index))
                {
                    continue;
                }

                var vec = (float3)offset;
                // Ray length between successive boundary crossings on each axis; an axis with a
                // zero component gives infinity and is never chosen as the step axis.
                float3 absDeltaDist = math.abs(math.length(vec) / vec);

                int3 currentPosition = new int3(0, 0, 0);
                // Each axis starts at half a cell because the walk begins at a cell centre. For
                // offset (3,4,0) the deltas are (1.667, 1.25, inf), the thresholds start at
                // (0.833, 0.625, inf), and the walk visits (0,1,0), (1,1,0), (1,2,0), (2,2,0),
                // (2,3,0), (3,3,0), (3,4,0).
                var distThreshold = absDeltaDist * 0.5f;
                // Step of +1 or -1 per axis; a zero component gets +1 but is never stepped.
                int3 vecSign = math.select(new int3(-1), new int3(1), vec >= 0);

                while (true)
                {
                    // The voxel is marked before the end test, so both the origin and the endpoint
                    // are recorded.
                    processedRays.Insert(OffsetToIndex(currentPosition), true);
                    if (math.all(currentPosition == offset))
                    {
                        break;
                    }

                    int next;
                    // Steps along the axis whose next boundary crossing is nearest; on a tie the
                    // later axis wins, y over x and z over either.
                    if (distThreshold.x < distThreshold.y)
                    {
                        if (distThreshold.x < distThreshold.z)
                        {
                            next = 0;
                        }
                        else
                        {
                            next = 2;
                        }
                    }
                    else
                    {
                        if (distThreshold.y < distThreshold.z)
                        {
                            next = 1;
                        }
                        else
                        {
                            next = 2;
                        }
                    }

                    distThreshold[next] += absDeltaDist[next];
                    currentPosition[next] += vecSign[next];
                }

                // Only the endpoint is stored; the PrecalculatedRayPos constructor derives the
                // per-axis deltas again.
                precalulatedTargets.Add(new PrecalculatedRayPos(offset));
            }

            processedRays.Dispose();
            sortedTargets.Dispose();

            //local hash for quick testing
            var hast = new UnsafeNativeDictionary<int3, bool, UnsafeInt3Hasher, UnsafePersistentAllocator>(1000);

            // A removal swaps the last endpoint into index2, so index2 is not advanced and the
            // swapped-in endpoint is tested next.
            int index2 = 0;
            while (index2 < precalulatedTargets.Count)
            {
                ref var target = ref precalulatedTargets.GetRef(index2);
                // An endpoint marked as a face neighbour of an earlier kept endpoint is dropped,
                // and its own neighbours are not marked.
                if (hast.HasKey(target.Offset))
                {
                    precalulatedTargets.RemoveSwapBackVoid(index2);
                }
                else
                {
                    // Only the six face neighbours are marked, so endpoints that touch only at an
                    // edge or corner are all kept.
                    hast.Insert(target.Offset + math.int3(0, 0, 1), true);
                    hast.Insert(target.Offset + math.int3(0, 0, -1), true);
                    hast.Insert(target.Offset + math.int3(0, 1, 0), true);
                    hast.Insert(target.Offset + math.int3(0, -1, 0), true);
                    hast.Insert(target.Offset + math.int3(1, 0, 0), true);
                    hast.Insert(target.Offset + math.int3(-1, 0, 0), true);

                    index2 += 1;
                }
            }

            hast.Dispose();


            // FoundAirsMask and FoundAmbientAirs start cleared; VoxelSunSteps is filled later by
            // InternalStage1PrecalcSteps.
            var context = new Context
            {
                PrecalculatedRayPositions = precalulatedTargets,
                ChunkReadCache = LightChunkCache.New(),
                FoundAirsMask = new UnsafeNativeArray<bool, UnsafePersistentAllocator>(PRIMARY_RADIUS_DOUBLE_CUBED, Unity.Collections.NativeArrayOptions.ClearMemory),
                VoxelSunSteps = new UnsafeNativeList<int3, UnsafePersistentAllocator>(100),
                FoundAmbientAirs = new UnsafeNativeArray<AmbientAirVoxel, UnsafePersistentAllocator>(MAX_VISIBLE_AMBIENT, Unity.Collections.NativeArrayOptions.ClearMemory),
                FoundAmbientAirCount = 0,
            };

            return context;
        }

        /// <summary>
        /// Maps an offset with each component in [-24, 23] to a flat x-major index into the 48³
        /// grid. Example: (0,0,0) gives 24·2304 + 24·48 + 24 = 56472, and (-24,-24,-24) gives 0.
        /// </summary>
        private static int OffsetToIndex(int3 offset)
        {
            return math.dot(offset + PRIMARY_RADIUS, new int3(1 * PRIMARY_RADIUS_DOUBLE * PRIMARY_RADIUS_DOUBLE, PRIMARY_RADIUS_DOUBLE, 1));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InternalStage0TraceVisibles(ref Context context, ref LightingWorldSampler lightWorld, int jobIndex)
        {
            // Only the first half resets the shared mask, cache and count, so TraceVisiblesHalf1
            // must run after Half0 and appends to what Half0 recorded.
            if (jobIndex == 0)
            {
                
                context.FoundAirsMask.Clear();
                context.ChunkReadCache.Clear();
                context.FoundAmbientAirCount = 0;
            }
            int rayCount = context.PrecalculatedRayPositions.Count;
            int endIndex;
            int startIndex;
            // Splits the rays by index; with 7 rays, half 0 takes 0..2 and half 1 takes 3..6.
            if (jobIndex == 0)
            {
                startIndex = 0;
                endIndex = rayCount / 2;
            }
            else
            {
                startIndex = rayCount / 2;
                endIndex = rayCount;
            }

            for (int i = startIndex; i < endIndex; i++)
            {
                ref var prerayPos = ref context.PrecalculatedRayPositions.GetRef(i);
                // Same voxel walk as in AllocateContext, shifted to start at Position and stop at
                // this world position.
                int3 currentRayEndPos = context.Position + prerayPos.Offset;
                var vecSign = math.select(new int3(-1), new int3(1), prerayPos.Offset >= 0);
                var distThreshold = prerayPos.DeltaDist * 0.5f;
                var currentPosition = context.Position;

                float visibility = 1.00f;

                while (true)
                {
                    // A voxel whose chunk is not loaded or is not a data chunk ends the ray;
                    // voxels already recorded stay recorded.
                    if (!context.ChunkReadCache.TryGetBlock(ref lightWorld, currentPosition, out var dataLevel))
                    {
                        break;
                    }

                    // Visibility is the product of the transparency bytes along the ray as
                    // fractions of 255, starting with the origin voxel itself; e.g. voxels of 255
                    // and 128 leave 128/255 ≈ 0.502.
                    visibility *= dataLevel * BYTE_UNIT;
                    

                    // Once the product drops below one byte step, the ray counts as blocked and
                    // the current voxel is not recorded.
                    if (visibility < BYTE_UNIT)
                    {
                        break;
                    }


                    int3 relativePos = (currentPosition - context.Position);

                    int index = OffsetToIndex(relativePos);
                    ref var foundTest = ref context.FoundAirsMask.GetRef(index);
                    // Each voxel is recorded once, by the first ray that reaches it; a later ray
                    // with a different visibility does not update it.
                    if (!foundTest)
                    {
                        foundTest = true;
                        // Visibility is truncated to a byte. SunDot uses the world position, but
                        // every world position differs from its offset by the same Position, so
                        // the SunDot order is the same either way.
                        context.FoundAmbientAirs.GetRef(context.FoundAmbientAirCount) = new AmbientAirVoxel()
                        {
                            OffsetPosition = relativePos,
                            Visibility = (byte)(visibility * 255),
                            SunDot = math.dot(context.SunDirection, (float3)currentPosition)
                        };

                        context.FoundAmbientAirCount++;
                    }

                    // The endpoint is recorded before this test, so a ray that reaches its
                    // endpoint always includes it.
                    if (math.all(currentPosition == currentRayEndPos))
                    {
                        break;
                    }

                    int next;
                    if (distThreshold.x < distThreshold.y)
                    {
                        if (distThreshold.x < distThreshold.z)
                        {
                            next = 0;
                        }
                        else
                        {
                            next = 2;
                        }
                    }
                    else
                    {
                        if (distThreshold.y < distThreshold.z)
                        {
                            next = 1;
                        }
                        else
                        {
                            next = 2;
                        }
                    }

                    distThreshold[next] += prerayPos.DeltaDist[next];
                    currentPosition[next] += vecSign[next];
                }
            }
        }

        /// <summary>
        /// Fills VoxelSunSteps with the offsets of the voxels a ray from (0,0,0) along SunDirection
        /// passes through, in order, starting with (0,0,0) itself and going up to ray parameter 64.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [BurstCompile(FloatMode = FloatMode.Strict)]
        private static void InternalStage1PrecalcSteps(ref Context context)
        {
            context.VoxelSunSteps.Clear();
            // Ray length between boundary crossings on each axis; for a unit SunDirection this is
            // in voxels. A zero component gives infinity and that axis is never stepped; if all
            // components are zero, the first test exceeds the limit and the list holds only
            // (0,0,0).
            float3 absHelper = math.abs(1f / context.SunDirection);
            int3 searchStep = math.select(new int3(-1), new int3(1), context.SunDirection >= 0);

            var nextSign = absHelper * 0.5f;
            var currentPosition = ((int3)0);

            while (true)
            {
                context.VoxelSunSteps.Add(currentPosition);
                int side;
                if (nextSign[0] < nextSign[1])
                {
                    // x < y
                    if (nextSign[0] < nextSign[2]) { side = 0; } // x < z
                    else { side = 2; }
                }
                else
                {
                    // x >= y
                    if (nextSign[1] < nextSign[2]) { side = 1; } //y < z
                    else { side = 2; }
                }
                // The next offset is added only while its crossing lies within 64; e.g.
                // SunDirection (0,1,0) gives (0,0,0) through (0,64,0), 65 entries.
                if (nextSign[side] > SECONDARY_RAY_MAX_DISTANCE)
                {
                    break;
                }
                nextSign[side] += absHelper[side];
                currentPosition[side] += searchStep[side];
            }
        }

        /// <summary>
        /// Marches the sun-step pattern from each recorded voxel in this half, in SunDot order, and
        /// adds the happy and sad ray counts to the Context.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InternalStage2TraceDirection(ref Context context, ref LightingWorldSampler lightWorld, int jobIndex)
        {
            float happyRays = 0;
            float sadRays = 0;
            int airCount = context.FoundAmbientAirCount; 
            int startIndex;
            int endIndex;
            if (jobIndex == 0)
            {
                startIndex = 0;
                endIndex = airCount / 2;
            }
            else
            {
                startIndex = airCount / 2;
                endIndex = airCount;
            }
            for (int x = startIndex; x < endIndex; x++)
            {
                var airVoxel = context.FoundAmbientAirs[x];

                int index = OffsetToIndex(airVoxel.OffsetPosition);
                ref bool foundAir = ref context.FoundAirsMask.GetRef(index);
                // A voxel already absorbed into an earlier march has its flag cleared and is
                // skipped, so each recorded voxel is counted in at most one march.
                if (foundAir)
                {
                    foundAir = false;
                    // Starts from the visibility the voxel was reached with, so the final test
                    // covers the path from Position and the path along SunDirection together.
                    float baseVisibility = airVoxel.Visibility * BYTE_UNIT;

                    bool leaveLimit = true;
                    bool blocked = false;

                    // Counts this voxel plus every still-flagged recorded voxel the march passes
                    // through while inside the 48³ grid; all of them share this march's outcome.
                    float rayCount = 1;
                    int3 airStart = context.Position + airVoxel.OffsetPosition;

                    for (int index2 = 0; index2 < context.VoxelSunSteps.Count; index2++)
                    {
           
                        var step = context.VoxelSunSteps[index2];
                        int3 stepPos = airStart + step;

                        // Leaving loaded data ends the march without marking it blocked, so its
                        // voxels count as happy.
                        if (!context.ChunkReadCache.TryGetBlock(ref lightWorld, stepPos, out var dataLevel))
                        {
                            break;
                        }


                        baseVisibility *= dataLevel * BYTE_UNIT;
                        // Below one byte step the march is blocked and every voxel gathered so far
                        // counts as sad; voxels the march would have reached later stay flagged
                        // and get their own march.
                        if (baseVisibility < BYTE_UNIT)
                        {
                            sadRays += rayCount;
                            blocked = true;
                            break;
                        }

                        if (leaveLimit)
                        {

                            // Offset of the march voxel from Position; the first step is (0,0,0),
                            // which maps to this voxel's own flag, already cleared.
                            int3 otherStep = step + airVoxel.OffsetPosition;

                            // Absorbing stops for good once the march leaves the [-24, 23] cube,
                            // where OffsetToIndex stops being valid; the march itself goes on.
                            if (math.all(otherStep >= -PRIMARY_RADIUS & otherStep < PRIMARY_RADIUS))
                            {
                                int otherStepIndex = OffsetToIndex(otherStep);

                                ref var otherStepFound = ref context.FoundAirsMask.GetRef(otherStepIndex);
                                if (otherStepFound)
                                {
                                    otherStepFound = false;
                                    rayCount += 1;
                                }
                            }
                            else
                            {
                                leaveLimit = false;
      
                            }
                        }

                    }

                    if (!blocked)
                    {
                        happyRays += rayCount;
                    }
                }
            }

            // Half 0 overwrites the totals and half 1 adds to them, so TraceDirectionHalf0 must
            // run before Half1.
            if (jobIndex == 0)
            {
                context.RaysHappy = happyRays;
                context.RaysSad = sadRays;
            }
            else
            {
                context.RaysHappy += happyRays;
                context.RaysSad += sadRays;
            }
        }
        #endregion

        /// <summary>
        /// Frees every Context collection and then the reference itself; the job cannot run
        /// afterwards.
        /// </summary>
        public void Dispose()
        {            
            ref Context context = ref this.contextArray.GetRef();
            context.ChunkReadCache.Dispose();
            context.PrecalculatedRayPositions.Dispose();
            context.VoxelSunSteps.Dispose();
            context.FoundAirsMask.Dispose();
            context.FoundAmbientAirs.Dispose();
            this.contextArray.Dispose();
        }
        #endregion
        
        /// <summary>
        /// State shared by all stages of one trace and reached through contextArray.
        /// </summary>
        public struct Context
        {
            public int3 Position;
            public float3 SunDirection;
            /// <summary>
            /// Filled by the TraceDirection stages; only whole counts are ever added.
            /// </summary>
            public float RaysHappy;
            public float RaysSad;
            /// <summary>
            /// Number of valid entries at the front of FoundAmbientAirs.
            /// </summary>
            public int FoundAmbientAirCount;
            public LightChunkCache ChunkReadCache;
            public UnsafeNativeList<PrecalculatedRayPos, UnsafePersistentAllocator> PrecalculatedRayPositions;
            public UnsafeNativeList<int3, UnsafePersistentAllocator> VoxelSunSteps;
            public UnsafeNativeArray<bool, UnsafePersistentAllocator> FoundAirsMask;
            public UnsafeNativeArray<AmbientAirVoxel, UnsafePersistentAllocator> FoundAmbientAirs;

            /// <summary>
            /// Fraction of rays that were not blocked; e.g. 6 happy and 2 sad give 0.75, and with
            /// no rays at all the result is 0 instead of a division by zero.
            /// </summary>
            public float Result
            {
                get
                {
                    if ((RaysHappy + RaysSad) >= 0.5f)
                    {
                        return RaysHappy / (RaysHappy + RaysSad);
                    }

                    return 0f;
                }
            }
        }

        private struct IntHasher : IUnsafeHashing<int>, IUnsafeEquals<int>
        {
            public bool Equals(ref int a, ref int b)
            {
                return a == b;
            }

            public int GetHashCode(ref int key)
            {
                return key.GetHashCode();
            }
		}

		/// <summary>
		/// Ray endpoint with its per-axis boundary spacing; e.g. offset (3,4,0) gives DeltaDist
		/// (1.667, 1.25, infinity).
		/// </summary>
		public struct PrecalculatedRayPos
        {
			public PrecalculatedRayPos(int3 offset)
			{
				this.Offset = offset;
				DeltaDist = math.abs(math.length((float3)offset) / (float3)offset);
			}

			public int3 Offset;
            public float3 DeltaDist;
        }

        private struct RaySorter : IUnsafeComparer<int3>
        {
            /// <summary>
            /// Compares R³ minus the squared length, so a longer vector ranks as smaller and
            /// (20,0,0) sorts before (5,0,0); equal lengths compare equal and keep no fixed order
            /// under the unstable sort.
            /// </summary>
            public int Compare(ref int3 x, ref int3 y)
            {
                var sortVal = PRIMARY_RADIUS_CUBED - math.dot(x, x);
                var cmp = PRIMARY_RADIUS_CUBED - math.dot(y, y);

                if (sortVal > cmp)
                {
                    return 1;
                }
                else if (sortVal < cmp)
                {
                    return -1;
                }

                return 0;
            }
        }
    

        /// <summary>
        /// Voxel recorded by TraceVisibles: its offset from Position, the byte visibility it was
        /// reached with, and dot(SunDirection, world position), which is used for ordering.
        /// </summary>
        public struct AmbientAirVoxel
        {
            public float SunDot;
            public int3 OffsetPosition;
            public byte Visibility;
        }

        /// <summary>
        /// Orders voxels by ascending SunDot; equal values compare equal.
        /// </summary>
        private struct AmbientAirSorter : IUnsafeComparer<AmbientAirVoxel>
        {
            public int Compare(ref AmbientAirVoxel x, ref AmbientAirVoxel y)
            {

                if (x.SunDot > y.SunDot)
                {
                    return 1;
                }
                if (x.SunDot < y.SunDot)
                {
                    return -1;
                }


                return 0;
            }
        }
    }
}
