/*
 * Draws block types that use a custom mesh, using GPU instancing, and also keeps a pool of chunk
 * renderer GameObjects and the four variants of the mesh material. Blocks are grouped per shared
 * render setting into MeshedBlockListRenderer objects, each holding 16×16×16 chunks of positions
 * grouped by rotation. Each frame, OnStartReadOnly computes a shadow frustum and schedules three
 * jobs in a chain. CullerStep1 culls chunks and counts draw calls, CullerBridgeJob reserves pinned
 * matrix arrays, and CullerStep2 fills them in parallel. FinishRenderLater, which runs later in
 * the same phase, completes the jobs, issues Graphics.DrawMeshInstanced calls and releases the
 * locks that the start step took.
 */
using UnityEngine;
using System.Collections.Generic;
using Welremex;
using Welremex.Threading;
using System;
using Unity.Jobs;
using Unity.Collections;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using ModLoaderInterfaces;
using Welremex.Collections;
using Welremex.Collections.Native;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.CompilerServices;
using Unity.Mathematics;
using Welremex.Jobs;

[ModLoader.ModManager]
public static class WorldRenderer
{
    /// <summary>
    /// Most instance matrices per draw call, and the length of every pooled matrix array; it stays
    /// under Unity's 1023-instance cap for DrawMeshInstanced.
    /// </summary>
    const int MAX_DRAW_COUNT = 1000;

    /// <summary>
    /// Pool of deactivated chunk renderers. Release pushes onto it and GetRenderer pops from it.
    /// </summary>
    static readonly Stack<TerrainRenderWrapper> UnusedRenderers = new Stack<TerrainRenderWrapper>();

    /// <summary>
    /// Guards the four renderer collections below. StartRenderInstancedMeshes holds it for reading
    /// until FinishRenderInstancedMeshes releases it, so no renderer can be added while jobs read
    /// the contexts.
    /// </summary>
    static System.Threading.ReaderWriterLockSlim MeshesBlocksLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);

    /// <summary>
    /// Three lookups onto the same renderers: by item index, by settings (so item types with equal
    /// settings share one renderer), and by UniqueID, which the draw data carries back from the
    /// jobs.
    /// </summary>
    static readonly Dictionary<ushort, MeshedBlockListRenderer> BlocksRenderersByType = new Dictionary<ushort, MeshedBlockListRenderer>(40);
    static readonly Dictionary<MeshRendererSettings, MeshedBlockListRenderer> BlocksRenderersByMesh = new Dictionary<MeshRendererSettings, MeshedBlockListRenderer>(40);
    static readonly Dictionary<int, MeshedBlockListRenderer> BlocksRenderersByID = new Dictionary<int, MeshedBlockListRenderer>(40);
    /// <summary>
    /// Its order defines the context index used by every culling job, and it also defines which
    /// chunk locks the finish step releases.
    /// </summary>
    static readonly List<MeshedBlockListRenderer> BlockRenderers = new List<MeshedBlockListRenderer>(40);

    /// <summary>
    /// Grows only. Entry n is the pinned matrix array behind DrawID n, and it is reused across
    /// frames.
    /// </summary>
    static readonly List<ManagedDrawData> managedDraws = new List<ManagedDrawData>();

    /// <summary>
    /// Parent transform for pooled chunk renderers. TerrainRenderWrapper.New creates it on first
    /// use.
    /// </summary>
    static Transform ParentObject;

    public static Transform RootChunkRendererObject { get { return ParentObject; } }
    /// <summary>
    /// Six planes for the sun's shadow volume. They are allocated on the first frame with a player
    /// and recomputed each frame while the player exists, then read by CullerStep1.
    /// </summary>
    public static Welremex.Collections.Native.UnsafeNativeArray<Plane, Welremex.Collections.Native.UnsafePersistentAllocator> ShadowCastingFrustum;

    /// <summary>
    /// Copies of the base material with height and/or normal map keywords enabled; see
    /// InitializeMaterial.
    /// </summary>
    static Material matHeightNormal;
    static Material matHeight;
    static Material matNormal;

    static Material mat;

    /// <summary>
    /// Tears down shared state on quit: frees the pinned GC handles, disposes every block
    /// renderer's native storage, and empties all lookups and the pool.
    /// </summary>
    public static void Dispose()
    {
        // Each handle pins its array, so the arrays can only be collected after Free.
        foreach (var drawChunk in managedDraws)
        {
            var handle = drawChunk.Handle;
            handle.Free();
        }
        managedDraws.Clear();

        foreach (var renderer in BlockRenderers)
        {
            renderer.Dispose();
        }
        UnusedRenderers.Clear();
        ParentObject = null;
        BlocksRenderersByType.Clear();
        BlocksRenderersByID.Clear();
        BlocksRenderersByMesh.Clear();
        BlockRenderers.Clear();
        // The frustum is only allocated once a frame with a player has run, so the check prevents
        // disposing an unallocated array.
        if(ShadowCastingFrustum.IsAllocated)
        {
            ShadowCastingFrustum.Dispose();
        }
    }

    /// <summary>
    /// Mod callbacks that drive the per-frame render: start and finish in the read-only phase,
    /// cleanup on quit, and fog settings on update.
    /// </summary>
    class Callbacks : IOnQuit, IModCallbackConsumer, IOnStartReadOnly, IOnUpdate
    {
        /// <summary>
        /// Carries the scheduled jobs and native buffers from OnStartReadOnly to FinishRenderLater.
        /// </summary>
        public RenderInstancedMeshContext context;
        /// <summary>
        /// -1 means no settings have been applied yet, so any VERSION value triggers an apply.
        /// </summary>
        private System.Int32 lastReadSettingsVersion = -1;

        public Callbacks()
        {
            // Registers the finish step with an order value of 1000, against -1000 for the start
            // step, then re-sorts, so the scheduled jobs can run in between.
            ThreadPhase.StaticCallbacks.OnStartReadOnly.AddCallback(this.FinishRenderLater, new ModLoader.ModCallbackDescription("finish_instanced_render", 1000));
            ThreadPhase.StaticCallbacks.OnStartReadOnly.Sort();
        }

        public void OnQuit()
        {
            Dispose();
        }

        [BurstCompile]
        static class Bursted
        {
            /// <summary>
            /// Builds an orthographic box aligned to the light that encloses the shadow-relevant
            /// part of the view, and writes its frustum planes into outFrustum.
            /// </summary>
            [BurstCompile]
            public static void BurstCalculateShadowFrustum(in Welremex.Collections.Native.UnsafeNativeArray<Plane, Welremex.Collections.Native.UnsafePersistentAllocator> outFrustum, in Quaternion sunRotation, float shadowDistance, in Matrix4x4 inveseCameraMatrix, in float3 cameraPos, in float3 cameraForward, in float3 lightForward, in float3 lightUp, in float3 lightRight)
            {
                // Extents start at zero and the planes pass through centerPos, so the box always
                // contains the centre point.
                Temp1 temp = default;
                temp.shadowDistance = shadowDistance;

                // Invert the projection matrix of the camera and transform everything to view space. 
                // (remove perspective, can be done as we know the depth at every point)
            
                float3 centerPos = cameraPos + cameraForward * temp.shadowDistance * 0.5f;

                // A world-to-light matrix centred halfway along the shadow distance. The -1 Z
                // scale flips the forward axis, as Unity view matrices do, before Ortho is
                // applied.
                Matrix4x4 sunMatrix = Matrix4x4.TRS(centerPos, sunRotation, new float3(1, 1, -1)).inverse;
            
                // A point shadowDistance back along the light direction. Adding it stretches the
                // box toward the light so that casters between the sun and the view still fall
                // inside.
                float3 sunPos = cameraPos - lightForward * temp.shadowDistance;

                // generate planes:
                temp.sunLeftRightPlane = new Plane(lightRight, centerPos);
                // Together with the previous line, these are three planes through the centre whose
                // normals are the light's right, up and forward axes; the signed distances to them
                // act as light-space coordinates.
                temp.sunDownUpPlane = new Plane(lightUp, centerPos);
                temp.sunBackForwardPlane = new Plane(lightForward, centerPos);
            
                // Zero, not infinity, so the centre stays inside even when every sampled point
                // lies on one side.
                temp.distNeg = float3.zero;
                temp.distPos = float3.zero;

                var matrix = inveseCameraMatrix; // the camera may preform a jitter offset as a form of antialiasing. Accounting for this player jitter causes the shadow area to flicker (mesh artifacting)
                // The four corners of the far plane (NDC z=+1) are unprojected to world space,
                // then pushed out to exactly shadowDistance from the camera.
                CheckPos(ProjectAtDistance(matrix * new float4(-1, -1, +1, 1), cameraPos, ref temp), ref temp);
                CheckPos(ProjectAtDistance(matrix * new float4(-1, +1, +1, 1), cameraPos, ref temp), ref temp);
                CheckPos(ProjectAtDistance(matrix * new float4(+1, -1, +1, 1), cameraPos, ref temp), ref temp);
                CheckPos(ProjectAtDistance(matrix * new float4(+1, +1, +1, 1), cameraPos, ref temp), ref temp);
            
                CheckPos(ProjectAtDistance(matrix * new float4(0, 0, 1, 1), cameraPos, ref temp), ref temp); // The middle of the screen. This forces the rendering to hit the floor. (the sun can be behind the player)
            
                CheckPos(cameraPos, ref temp); // we add the camera coordinates as the sun could be behind the player.
                CheckPos(sunPos, ref temp); // we add the exact sun coordinates as the sun rotation is a function of the time of day.

                // Min and max signed distances along right, up and forward become left/right,
                // bottom/top and near/far of the ortho projection.
                Matrix4x4 matrixShadow = Matrix4x4.Ortho(temp.distNeg.x, temp.distPos.x, temp.distNeg.y, temp.distPos.y, temp.distNeg.z, temp.distPos.z) * sunMatrix;
                // Extracts the six planes of the combined matrix into the persistent array.
                Welremex.Math.CalculateFrustumPlanes(outFrustum, matrixShadow);
            }

            /// <summary>
            /// Working state shared by CheckPos and ProjectAtDistance: the three light-axis planes,
            /// the running min/max extents and the distance.
            /// </summary>
            internal struct Temp1
            {
                public Plane sunLeftRightPlane;
                public Plane sunDownUpPlane;
                public Plane sunBackForwardPlane;

                public float3 distNeg;
                public float3 distPos;

                public float shadowDistance;
            }

            /// <summary>
            /// Expands the light-space bounds to include a point. For example, a point at distances
            /// (3, -5, 12) with bounds (0..0) gives distNeg (0,-5,0) and distPos (3,0,12).
            /// </summary>
            internal static void CheckPos(float3 vector, ref Temp1 temp)
            {
                float leftRight = temp.sunLeftRightPlane.GetDistanceToPoint(vector);
                float downUp = temp.sunDownUpPlane.GetDistanceToPoint(vector);
                float backForward = temp.sunBackForwardPlane.GetDistanceToPoint(vector);

                float3 dist = new float3(leftRight, downUp, backForward);
                temp.distNeg = math.min(temp.distNeg, dist);
                temp.distPos = math.max(temp.distPos, dist);
            }

            /// <summary>
            /// Divides by w to get the world position of a clip-space point, then rescales its
            /// direction from the camera to a length of shadowDistance.
            /// </summary>
            internal static float3 ProjectAtDistance(float4 projectedPos, float3 cameraPos, ref Temp1 temp)
            {
                // Normalizing means corners at any depth map onto the same sphere, so only their
                // direction matters.
                return cameraPos + math.normalize(((projectedPos.xyz * (1.0f / projectedPos.w)) - cameraPos)) * temp.shadowDistance;
            }
        }
        
        /// <summary>
        /// Collects camera and sun state on the main thread and passes it to the Burst routine.
        /// </summary>
        public static void CalculateShadowFrustum(Welremex.Collections.Native.UnsafeNativeArray<Plane, Welremex.Collections.Native.UnsafePersistentAllocator> outFrustum)
        {
            Camera cam = Camera.main;
            Transform sunTransform = TOD_Sky.Instance.Components.LightTransform;

            Quaternion sunRotation = sunTransform.rotation; // Always correct. The light rays always originate from this direction.

            // Shadow range for detail meshes. It sets both the radius of the sampled sphere and
            // the far plane used for unprojection.
            float shadowDistance = SavedVariables.Get.ResolveDetailShadowDistance;

            // The far plane is changed only long enough to read a projection matrix clipped at the
            // shadow distance, then restored, so rendering is not affected.
            float saveFarPlane = cam.farClipPlane;

            cam.farClipPlane = shadowDistance;
            var matrix = (cam.projectionMatrix * cam.worldToCameraMatrix).inverse;
            cam.farClipPlane = saveFarPlane;

            Vector3 cameraPos = cam.transform.position;
            Vector3 cameraFarPlane = cam.transform.forward;

            // The sun's forward, up and right vectors become the light axes; the camera forward is
            // used to place the box centre.
            Bursted.BurstCalculateShadowFrustum(outFrustum, sunRotation, shadowDistance, matrix, cameraPos, cameraFarPlane, sunTransform.forward, sunTransform.up, sunTransform.right);
        }

        /// <summary>
        /// Start of the frame's instanced render. The frustum must be ready before culling is
        /// scheduled, because CullerStep1 reads it.
        /// </summary>
        [ModLoader.ModCallback("start_instanced_render", -1000)]
        public void OnStartReadOnly()
        {
            if(PlayerBody.Exists)
            {
                // Six planes, zeroed, allocated once and kept for later frames.
                if(!ShadowCastingFrustum.IsAllocated)
                {
                    ShadowCastingFrustum = new Welremex.Collections.Native.UnsafeNativeArray<Plane, Welremex.Collections.Native.UnsafePersistentAllocator>(6, Unity.Collections.NativeArrayOptions.ClearMemory);
                }
                CalculateShadowFrustum(ShadowCastingFrustum);
            }
            // Called even without a player; StartRenderInstancedMeshes then returns a default
            // context whose null Job makes the finish step do nothing.
            context = StartRenderInstancedMeshes();
        }
        /// <summary>
        /// Completes what OnStartReadOnly scheduled. It must run on the same thread, because the
        /// ReaderWriterLockSlim locks taken at start are thread-affine.
        /// </summary>
        public void FinishRenderLater()
        {
            FinishRenderInstancedMeshes(context);
        }

        /// <summary>
        /// Copies the server's fog zero level onto the main camera's TOD_Scattering once for each
        /// settings VERSION.
        /// </summary>
        public void OnUpdate()
        {
            if(ServerProvidedSettings.Instance is not null)
            {
                // The version is recorded only after the value is applied, so a missing camera or
                // scattering component causes a retry on the next update.
                if(ServerProvidedSettings.Instance.VERSION != lastReadSettingsVersion)
                {
                    ServerProvidedSettings readSettings = ServerProvidedSettings.Instance;
                    Camera cam = Camera.main;
                    if(cam == null)
                    {
                        return;
                    }

                    TOD_Scattering scattering = cam.GetComponent<TOD_Scattering>();
                    if(scattering != null)
                    {
                        this.lastReadSettingsVersion = readSettings.VERSION;
                        scattering.ZeroLevel = readSettings.FogZeroLevel;
                    }
                }
            }
            else
            {
                // Resetting means a later settings instance is applied even if it reuses an old
                // VERSION number.
                this.lastReadSettingsVersion = -1;
            }
        }
    }

    

    /// <summary>
    /// Runs between the two culler steps. It sizes the per-renderer draw lists from CullerStep1's
    /// counts and gives each draw slot its own pinned managed matrix array.
    /// </summary>
    public struct CullerBridgeJob : IJob
    {
        /// <summary>
        /// The same native buffers as in RenderInstancedMeshContext. Entry i of each array belongs
        /// to BlockRenderers[i].
        /// </summary>
        public Welremex.Collections.Native.UnsafeNativeArray<CullerStep1.TypeCullingContext, Welremex.Collections.Native.UnsafeTempJobAllocator> Contexts;

        /// <summary>
        /// Input holds the preassigned empty draw slots; CullerStep2 appends the filled draws to
        /// Output.
        /// </summary>
        public Welremex.Collections.Native.UnsafeNativeArray<Welremex.Collections.Native.UnsafeNativeList<CullerStep2.DrawCallData, Welremex.Collections.Native.UnsafeTempJobAllocator>, Welremex.Collections.Native.UnsafeTempJobAllocator> InputDrawCalls;
        public Welremex.Collections.Native.UnsafeNativeArray<Welremex.Collections.Native.UnsafeNativeList<CullerStep2.DrawCallData, Welremex.Collections.Native.UnsafeTempJobAllocator>, Welremex.Collections.Native.UnsafeTempJobAllocator> OutputDrawCalls;

        /// <summary>
        /// The job body is invoked through a function pointer to Do, which reads and grows the
        /// managed draw pool.
        /// </summary>
        public Welremex.Jobs.FunctionPointerPip<BridgeJobAction> JobPointer;

        public void Execute()
        {
            JobPointer.GetDelegate().Invoke(ref this);
        }

        public delegate void BridgeJobAction(ref CullerBridgeJob job);
        /// <summary>
        /// Wraps Do once for all jobs; StartRenderInstancedMeshes passes its PointerPip into each
        /// job.
        /// </summary>
        public static FunctionPointerHelper<BridgeJobAction> JobPointerStatic = new(Do);

        /// <summary>
        /// Hands out draw slots in order across all contexts, so every DrawID within a frame refers
        /// to a distinct pooled array.
        /// </summary>
        public static unsafe void Do(ref CullerBridgeJob job)
        {
            // A running count shared by all contexts. It doubles as the DrawID and as the index
            // into managedDraws.
            int index = 0;
            for (int i = 0; i < job.Contexts.Length; i++)
            {
                ref var context = ref job.Contexts.GetRef(i);
                // Unassigned contexts keep their zeroed lists; CullerStep2 skips them too.
                if(!context.IsAssigned)
                {
                    continue;
                }
                // Slots needed by this renderer. For example, 2500 mixed and 300 shadow-only
                // instances give 3 + 1 = 4.
                int drawCalls = context.ShadowedDrawCalls + context.UnshadowedDrawCalls + context.MixedDrawCalls;
                // Lists are created for this frame here, and FinishRenderInstancedMeshes disposes
                // them.
                job.InputDrawCalls.GetRef(i) = new(drawCalls);
                job.OutputDrawCalls.GetRef(i) = new(drawCalls);

                ref var input = ref job.InputDrawCalls.GetRef(i);
                for (int j = 0; j < drawCalls; j++)
                {
                    // The pool grows only when this frame needs more draws than any earlier frame;
                    // otherwise arrays are reused.
                    if(index >= managedDraws.Count)
                    {
                        var matrices = new Matrix4x4[MAX_DRAW_COUNT];
                        // Pinning keeps the array's address fixed, so the native view built below
                        // stays valid until Dispose frees the handle.
                        var handle = GCHandle.Alloc(matrices, GCHandleType.Pinned);
                        managedDraws.Add(new()
                        {
                            Array = matrices,
                            Handle = handle,
                        });
                    }
                    var managed = managedDraws[index];
                    // The slot wraps the pinned array as a native view of MAX_DRAW_COUNT matrices.
                    // CullerStep2 writes into it directly, and the draw call later reads the same
                    // managed array.
                    var drawData = new CullerStep2.DrawCallData()
                    {
                        RendererID = context.RendererID,
                        DrawID = index,
                        MatrixCount = 0,
                        Matrices = new((Matrix4x4*)managed.Handle.AddrOfPinnedObject().ToPointer(), MAX_DRAW_COUNT),
                    };
                    input.Add(drawData);

                    index++;
                }
            }
        }
    }

    /// <summary>
    /// Captures frame state, takes locks and schedules CullerStep1, then CullerBridgeJob, then
    /// CullerStep2. It returns without waiting. A context with a null Job means nothing was
    /// scheduled and no lock is held.
    /// </summary>
    public static RenderInstancedMeshContext StartRenderInstancedMeshes()
    {
        RenderInstancedMeshContext context = default;

        // These early returns happen before any lock is taken, which matches the null-Job exit in
        // the finish step.
        if (!PlayerBody.Exists)
        {
            return context;
        }

        // Null means the camera planes are not available this frame, so nothing is drawn.
        Plane[] frustum = Welremex.Math.BorrowMainCameraFrameFrustrumPlanes();
        if (frustum is null)
        {
            return context;
        }

        // Used with each renderer's force-show deadline to decide whether selection-only meshes
        // are visible.
        long ticks = Welremex.Time.TicksSinceStart;
        ushort selectedType = Inventory.GetSelectedType();
        // True when the held item asks for area-job visuals; it lifts the selection-only
        // restriction for all renderers.
        bool shouldShowAreaJobForcesOnly = Welremex.AI.Areas.AreaTracker.ShouldShowWhileHolding(selectedType);

        // This read lock is released in FinishRenderInstancedMeshes, not here. That keeps
        // BlockRenderers unchanged until the finish loop releases the per-renderer locks.
        MeshesBlocksLock.EnterReadLock();
        if (BlockRenderers.Count == 0)
        {
            MeshesBlocksLock.ExitReadLock();
            return context;
        }
        // ClearMemory leaves IsAssigned false for any context that is not written.
        context.Contexts = new(BlockRenderers.Count, Unity.Collections.NativeArrayOptions.ClearMemory);

        for (int i = 0; i < BlockRenderers.Count; i++)
        {
            var renderer = BlockRenderers[i];

            // Every renderer is write-locked, even when skipped below. The finish step exits the
            // lock for all of them, and Add and Remove block until then.
            renderer.chunksLock.EnterWriteLock();

            // Gives false for renderers that are empty, have no mesh, or are limited to a selected
            // item that is not in hand.
            bool shouldRender = renderer.ShouldTryRender(ticks, selectedType, shouldShowAreaJobForcesOnly);
            if (!shouldRender)
            {
                context.Contexts.GetRef(i).IsAssigned = false;
                continue;
            }

            // Entry i matches BlockRenderers[i]; later steps use this index alignment to find
            // lists and renderers.
            context.Contexts.GetRef(i) = renderer.GetCullingContext();
        }

        // One list slot per context; CullerBridgeJob fills the slots after CullerStep1 has counted
        // draw calls.
        context.InputDrawCalls = new(context.Contexts.Length, Unity.Collections.NativeArrayOptions.ClearMemory);
        context.OutputDrawCalls = new(context.Contexts.Length, Unity.Collections.NativeArrayOptions.ClearMemory);

        // ChunkKeyOffset turns a chunk's real corner key into its centre in floating-origin space:
        // +8 reaches the middle of a 16-block chunk, then the origin is subtracted.
        var culler = new CullerStep1()
        {
            Contexts = context.Contexts,
            ChunkKeyOffset = (float3)(Vector3.one * 8f - FloatingOrigin.OriginFloats),
            PlayerPosFake = PlayerBody.PositionFake,
            MaxIndicesRendered = SavedVariables.Get.DetailRenderCount,
            FrustumCamera = new(frustum, Unity.Collections.Allocator.TempJob),
            FrustumShadows = ShadowCastingFrustum,
            ShadowDistance = SavedVariables.Get.ResolveDetailShadowDistance
        }.Schedule();

        // Depends on the culler, because the slot counts come from CullerStep1's draw-call
        // numbers.
        JobHandle jobHandle = new CullerBridgeJob()
        {
            Contexts = context.Contexts,
            InputDrawCalls = context.InputDrawCalls,
            OutputDrawCalls = context.OutputDrawCalls,
            JobPointer = CullerBridgeJob.JobPointerStatic.PointerPip,
        }.Schedule(culler);

        // One parallel index per renderer context, with batch size 1; each index writes only to
        // its own lists.
        jobHandle = new CullerStep2()
        {
            Contexts = context.Contexts,
            InputDrawCalls = context.InputDrawCalls,
            OutputDrawCalls = context.OutputDrawCalls,
            Origin = (int3)FloatingOrigin.Origin,
        }.Schedule(context.Contexts.Length, 1, jobHandle);

        context.Job = jobHandle;
        // Starts the queued jobs now, so they run while the main thread continues until the finish
        // callback.
        JobHandle.ScheduleBatchedJobs();
        return context;
    }

    /// <summary>
    /// The per-frame state passed from start to finish. All native buffers here are TempJob
    /// allocations that the finish step disposes.
    /// </summary>
    public struct RenderInstancedMeshContext
    {
        /// <summary>
        /// Null when StartRenderInstancedMeshes returned early; the finish step then skips
        /// everything, including lock release.
        /// </summary>
        public JobHandle? Job;

        public Welremex.Collections.Native.UnsafeNativeArray<CullerStep1.TypeCullingContext, Welremex.Collections.Native.UnsafeTempJobAllocator> Contexts;

        public Welremex.Collections.Native.UnsafeNativeArray<Welremex.Collections.Native.UnsafeNativeList<CullerStep2.DrawCallData, Welremex.Collections.Native.UnsafeTempJobAllocator>, Welremex.Collections.Native.UnsafeTempJobAllocator> InputDrawCalls;
        public Welremex.Collections.Native.UnsafeNativeArray<Welremex.Collections.Native.UnsafeNativeList<CullerStep2.DrawCallData, Welremex.Collections.Native.UnsafeTempJobAllocator>, Welremex.Collections.Native.UnsafeTempJobAllocator> OutputDrawCalls;
    }
    /// <summary>
    /// Waits for the jobs, issues one instanced draw per filled draw call, frees the frame buffers,
    /// returns visible-chunk storage, and releases all locks taken at start.
    /// </summary>
    public static void FinishRenderInstancedMeshes(RenderInstancedMeshContext context)
    {
        if(context.Job is null)
        {
            return;
        }
        // Completing first is required, because the jobs write the pinned arrays that
        // DrawMeshInstanced reads.
        context.Job.Value.Complete();

        try
        {
            // Output lists hold only filled draws, each with between 1 and MAX_DRAW_COUNT
            // matrices.
            for (int i = 0; i < context.OutputDrawCalls.Length; i++)
            {
                ref var optionalResult = ref context.OutputDrawCalls.GetRef(i);
                for (int j = 0; j < optionalResult.Count; j++)
                {
                    var drawCall = optionalResult.GetRef(j);
                    // Draws whose renderer ID no longer resolves are skipped.
                    if (BlocksRenderersByID.TryGetValue(drawCall.RendererID, out var renderer))
                    {
                        // Maps the culler's visibility class to Unity's shadow mode: ShadowsOnly
                        // draws only into shadow maps, VisibleOnly never casts, and Both does
                        // both.
                        UnityEngine.Rendering.ShadowCastingMode mode = drawCall.VisibleState switch
                        {
                            MeshedBlockListRenderer.ChunkData.EVisibleState.ShadowsOnly => UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly,
                            MeshedBlockListRenderer.ChunkData.EVisibleState.VisibleOnly => UnityEngine.Rendering.ShadowCastingMode.Off,
                            MeshedBlockListRenderer.ChunkData.EVisibleState.Both => UnityEngine.Rendering.ShadowCastingMode.On,
                            _ => UnityEngine.Rendering.ShadowCastingMode.Off,
                        };
                        // Reads the matrices from the pooled array that DrawID selects; count
                        // limits the draw to the entries CullerStep2 filled.
                        Graphics.DrawMeshInstanced(
                            mesh: renderer.Mesh, submeshIndex: 0, material: renderer.Material, matrices: managedDraws[drawCall.DrawID].Array, count: drawCall.MatrixCount, properties: null,
                            castShadows: mode, receiveShadows: true, layer: 8);
                    }
                }
                // Both lists of context i are freed here, whether or not the context was assigned.
                optionalResult.Dispose();
                context.InputDrawCalls.GetRef(i).Dispose();
            }
            context.InputDrawCalls.Dispose();
            context.OutputDrawCalls.Dispose();

            // VisibleChunks lists are persistent. They are handed back to their renderer to be
            // reused next frame instead of being freed.
            for (int i = 0; i < context.Contexts.Length; i++)
            {
                ref var chunkCheckTemp = ref context.Contexts.GetRef(i);
                if(chunkCheckTemp.IsAssigned && BlocksRenderersByID.TryGetValue(chunkCheckTemp.RendererID, out var renderer))
                {
                    // CullerStep1 may have allocated this list on the context, so returning it is
                    // what stores it on the renderer.
                    renderer.ReturnVisibleChunksStorage(chunkCheckTemp.VisibleChunks);
                }
            }
            // Runs in finally so that an exception while drawing still releases the locks.
            context.Contexts.Dispose();
        }
        finally
        {
            // Mirrors the write locks taken in StartRenderInstancedMeshes. The outer read lock
            // kept this list the same length, so each lock entered is exited once.
            for (int i = 0; i < BlockRenderers.Count; i++)
            {
                BlockRenderers[i].chunksLock.ExitWriteLock();
            }
            MeshesBlocksLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Makes a type's selection-only renderer visible for a span of time, without the item being
    /// held.
    /// </summary>
    public static void ForceShowMeshedBlocks(ushort type, TimeSpan span)
    {
        MeshedBlockListRenderer renderer;
        MeshesBlocksLock.EnterReadLock();
        try
        {
            if (!BlocksRenderersByType.TryGetValue(type, out renderer))
            {
                return;
            }
        }
        finally
        {
            MeshesBlocksLock.ExitReadLock();
        }

        // Called outside the collection lock; only the renderer's own deadline field changes.
        renderer.ForceShow(span.Ticks);
    }

    /// <summary>
    /// Records a block instance, creating or sharing a renderer for its settings on first use of
    /// the type.
    /// </summary>
    public static void AddMeshedBlock(Welremex.Vector3Int position, ItemTypes.ItemType type)
    {
        // Upgradeable read lets only one thread at a time run the lookup-and-create path, while
        // plain readers continue until the upgrade below.
        MeshesBlocksLock.EnterUpgradeableReadLock();

        MeshedBlockListRenderer renderer;
        try
        {
            // The fast path for known types skips building settings and taking the write lock.
            if (!BlocksRenderersByType.TryGetValue(type.ItemIndex, out renderer))
            {
                MeshRendererSettings renderSettings;
                try
                {
                    // Settings are built before the write lock, so a failure is logged and the
                    // block is not added, with no lock held except the upgradeable one, which the
                    // finally releases.
                    renderSettings = new MeshRendererSettings(type);
                }
                catch (Exception e)
                {
                    Log.WriteException("Problem getting mesh for type " + type.Name, e);
                    return;
                }

                // Upgrades to exclusive access; this waits for any frame that holds the read lock
                // between start and finish.
                MeshesBlocksLock.EnterWriteLock();
                try
                {
                    // Another item type with equal settings already has a renderer, so this type
                    // maps to it and no new renderer is created.
                    if (BlocksRenderersByMesh.TryGetValue(renderSettings, out renderer))
                    {
                        BlocksRenderersByType[type.ItemIndex] = renderer;
                        // Jumping out runs both finally blocks, releasing the write lock and then
                        // the upgradeable lock, before the instance is added.
                        goto Finish;
                    }
                    // The new renderer is registered under all three lookups and appended to
                    // BlockRenderers, which gives it a new context index from next frame.
                    renderer = new MeshedBlockListRenderer(renderSettings);
                    BlockRenderers.Add(renderer);

                    BlocksRenderersByType[type.ItemIndex] = renderer;
                    BlocksRenderersByID[renderer.UniqueID] = renderer;
                    BlocksRenderersByMesh[renderSettings] = renderer;
                }
                finally
                {
                    MeshesBlocksLock.ExitWriteLock();
                }
            }
        }
        finally
        {
            MeshesBlocksLock.ExitUpgradeableReadLock();
        }

        Finish:;
        // Called without the collection lock; Add takes the renderer's own write lock.
        renderer.Add(type.Mesh.MeshRotation, position);
    }

    /// <summary>
    /// Removes one instance matching this rotation and position. Unknown types are ignored.
    /// </summary>
    public static void RemoveMeshesBlock(Welremex.Vector3Int position, ItemTypes.ItemType type)
    {
        MeshedBlockListRenderer renderer;
        MeshesBlocksLock.EnterReadLock();
        try
        {
            if (!BlocksRenderersByType.TryGetValue(type.ItemIndex, out renderer))
            {
                return;
            }
        }
        finally
        {
            MeshesBlocksLock.ExitReadLock();
        }

        // The lookup lock is released first, and Remove then takes only the renderer's own chunk
        // lock.
        renderer.Remove(type.Mesh.MeshRotation, position);
    }
    /// <summary>
    /// Fills the pool up to count by creating renderers and releasing them into it at once.
    /// </summary>
    public static void PrepareSpareRendererCount(int count)
    {
        while (UnusedRenderers.Count < count)
        {
            TerrainRenderWrapper.New().Release();
        }
    }

    /// <summary>
    /// Reuses a pooled renderer when one exists; otherwise instantiates a new one.
    /// </summary>
    public static TerrainRenderWrapper GetRenderer()
    {
        return (UnusedRenderers.Count > 0) ? UnusedRenderers.Pop() : TerrainRenderWrapper.New();
    }

    /// <summary>
    /// Selects one of four material variants from the two flags; InitializeMaterial must have run
    /// first.
    /// </summary>
    public static Material GetMeshMaterial(bool useNormalMap, bool useHeightMap)
    {
        if (useNormalMap)
        {
            return useHeightMap ? matHeightNormal : matNormal;
        }
        else
        {
            return useHeightMap ? matHeight : mat;
        }
    }

    /// <summary>
    /// Builds the variants from the shared mesh material. Calling it again destroys the previous
    /// copies first, but never the base material.
    /// </summary>
    public static void InitializeMaterial()
    {
        // matHeight serves as the "already built" marker, since all three copies are created
        // together.
        if (matHeight != null)
        {
            UnityEngine.Object.Destroy(matNormal);
            UnityEngine.Object.Destroy(matHeight);
            UnityEngine.Object.Destroy(matHeightNormal);
        }

        // The base is used as-is for meshes that need no maps; the others are copies with shader
        // keywords enabled.
        mat = TerrainMaterial.GetMeshesMaterial();
        matHeight = UnityEngine.Object.Instantiate(mat);
        matHeight.EnableKeyword("PIP_MESH_HEIGHTMAP");
        matHeightNormal = UnityEngine.Object.Instantiate(mat);
        matHeightNormal.EnableKeyword("PIP_MESH_HEIGHTMAP");
        matHeightNormal.EnableKeyword("PIP_MESH_NORMALMAP");
        matNormal = UnityEngine.Object.Instantiate(mat);
        matNormal.EnableKeyword("PIP_MESH_NORMALMAP");
    }

    /// <summary>
    /// A handle around one pooled chunk renderer GameObject; each method does nothing when the
    /// object is missing.
    /// </summary>
    public struct TerrainRenderWrapper
    {
        private readonly GameObject RootObject;

        private TerrainRenderWrapper(GameObject go)
        {
            this.RootObject = go;
        }

        /// <summary>
        /// False for a default handle, or once Unity has destroyed the object.
        /// </summary>
        public bool IsValid { get { return this.RootObject != null; } }

        /// <summary>
        /// Instantiates the chunk renderer prefab under a shared parent, creating the parent on
        /// first use.
        /// </summary>
        public static TerrainRenderWrapper New()
        {
            GameObject pendingRendererTemplate = GameManager.Instance.PrefabChunkRenderer;

            if (WorldRenderer.ParentObject == null)
            {
                WorldRenderer.ParentObject = new GameObject("WorldRenderer Cached renderers").transform;
            }

            return new TerrainRenderWrapper(GameObject.Instantiate(pendingRendererTemplate, ParentObject));
        }

        /// <summary>
        /// Destroys the mesh assigned to the renderer; the GameObject itself stays.
        /// </summary>
        public void Dispose()
        {
            if (this.RootObject == null)
            {
                return;
            }
            MeshFilter mf = this.RootObject.GetComponent<MeshFilter>();
            if (mf.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(mf.sharedMesh);
            }
        }

        /// <summary>
        /// Returns the renderer to the pool, deactivated, with its mesh destroyed and material
        /// cleared so it holds no assets.
        /// </summary>
        public void Release()
        {
            if (this.RootObject == null)
            {
                return;
            }
            this.RootObject.SetActive(false);
            this.RootObject.layer = 8;
            MeshFilter mf = this.RootObject.GetComponent<MeshFilter>();
            if (mf.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(mf.sharedMesh);
            }
            this.RootObject.GetComponent<MeshRenderer>().sharedMaterial = null;
            // The handle is pushed, so pooled entries refer to the same GameObject.
            WorldRenderer.UnusedRenderers.Push(this);
        }

        /// <summary>
        /// Assigns a mesh and material and places the object at the real position, converted to
        /// floating-origin space, then activates it.
        /// </summary>
        public void Set(Mesh mesh, Material material, Welremex.Vector3Int realPosition)
        {
            if (this.RootObject == null)
            {
                return;
            }
            // Passing true releases the CPU copy of the mesh after upload, so the mesh can no
            // longer be read or edited from script.
            mesh.UploadMeshData(true);
            UpdatePosition(realPosition);
            this.RootObject.layer = 8;
            this.RootObject.GetComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = this.RootObject.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // Two-sided shadows make faces cast shadows from both sides.
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
            this.RootObject.SetActive(true);
        }

        public void UpdatePosition(Welremex.Vector3Int realPosition)
        {
            if (this.RootObject == null)
            {
                return;
            }
            // Positions are stored in real world coordinates and converted to floating-origin
            // (fake) space for the transform.
            this.RootObject.transform.position = FloatingOrigin.RealToFake(realPosition).Vector;
        }
    }

    /// <summary>
    /// Holds all instances of one shared mesh setting, keyed by 16-aligned chunk. The culling jobs
    /// read its chunks under chunksLock; the lock is held from frame start to finish.
    /// </summary>
    public class MeshedBlockListRenderer
    {
        public UnityEngine.Mesh Mesh { get; private set; }
        public UnityEngine.Material Material { get; private set;}
        public int UniqueID { get; private set; }

        /// <summary>
        /// Chunk key (corner position, multiple of 16) to the instance groups in that chunk. Values
        /// are changed in place through internal refs.
        /// </summary>
        Welremex.Collections.Native.UnsafeNativeDictionary<Welremex.Vector3Int, ChunkData, Welremex.Vector3Int, Welremex.Collections.Native.UnsafePersistentAllocator> chunks;
        /// <summary>
        /// A reusable list that culling fills with visible chunks. Ownership goes to the frame's
        /// context and comes back through ReturnVisibleChunksStorage.
        /// </summary>
        Welremex.Collections.Native.UnsafeNativeList<CullerStep1.CullerChunk, Welremex.Collections.Native.UnsafePersistentAllocator> chunksVisible;
        /// <summary>
        /// Tick deadline before which selection-only rendering is forced on; ForceShow only moves
        /// it later.
        /// </summary>
        private long forceShowUpToTicks = 0;
        /// <summary>
        /// Item index that must be held for selection-only rendering to show.
        /// </summary>
        private readonly ushort renderOnlyIfSelectedType;

        private readonly bool farShadows;
        private readonly bool renderOnlyIfSelected;
        private readonly MeshRendererSettings.EMeshRendererFlags flags;

        /// <summary>
        /// Shared counter across all renderers. Interlocked.Increment makes the first ID 1, so a
        /// zeroed context ID never matches a renderer.
        /// </summary>
        static int NextUniqueID;

        /// <summary>
        /// Taken for writing by Add and Remove, and by StartRenderInstancedMeshes for the whole
        /// frame.
        /// </summary>
        public System.Threading.ReaderWriterLockSlim chunksLock;
        public MeshedBlockListRenderer(MeshRendererSettings renderSettings)
        {
            chunksLock = new System.Threading.ReaderWriterLockSlim(System.Threading.LockRecursionPolicy.NoRecursion);

            this.UniqueID = System.Threading.Interlocked.Increment(ref NextUniqueID);
            this.chunks = new(16);

            Mesh mesh;
            // The mesh may stay null if lookup fails; ShouldTryRender then keeps the renderer out
            // of every frame.
            Rendering.TryGetMesh(renderSettings.MeshSettings, out mesh);
            this.Mesh = mesh;
            this.flags = renderSettings.Flags;
            this.renderOnlyIfSelectedType = renderSettings.RenderConditionType;
            this.renderOnlyIfSelected = (renderSettings.Flags & MeshRendererSettings.EMeshRendererFlags.RenderOnlyIfSelected) != 0;
            this.farShadows = (renderSettings.Flags & MeshRendererSettings.EMeshRendererFlags.UseFarShadows) != 0;

            this.Material = WorldRenderer.GetMeshMaterial(
                useNormalMap: (this.flags & MeshRendererSettings.EMeshRendererFlags.UseNormalMaps) != 0,
                useHeightMap: (this.flags & MeshRendererSettings.EMeshRendererFlags.UseHeightMaps) != 0);
        }

        /// <summary>
        /// Gives the culler this renderer's chunks, settings and reusable visible list; counts and
        /// indices are filled in by CullerStep1.
        /// </summary>
        public CullerStep1.TypeCullingContext GetCullingContext()
        {
            return new CullerStep1.TypeCullingContext
            {
                Chunks = chunks,
                AlwaysUseShadows = farShadows,
                ShadowedDrawCalls = 0,
                RendererID = UniqueID,
                IndicesPerInstance = (int)Mesh.GetIndexCount(0),
                VisibleChunks = chunksVisible,
                FurtherCullStartIndex = 0,
                IsAssigned = true,
            };
        }

        /// <summary>
        /// Frees the visible list, each chunk's nested lists, then the dictionary itself.
        /// </summary>
        public void Dispose()
        {
            if(chunksVisible.IsAllocated)
            {
                chunksVisible.Dispose();
            }

            // Each chunk value owns native lists, so the values must be disposed before the
            // dictionary.
            var enumerator = chunks.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var pair = enumerator.Current;
                pair.value.Dispose();
            }
            chunks.Dispose();
        }

        /// <summary>
        /// Extends the forced-visible window to now + extraTicks, never shortening an existing one.
        /// </summary>
        public void ForceShow(long extraTicks)
        {
            forceShowUpToTicks = Welremex.Math.Max(Welremex.Time.TicksSinceStart + extraTicks, forceShowUpToTicks);
        }
        /// <summary>
        /// Adds a position under its rotation in the owning chunk, creating the chunk when absent.
        /// </summary>
        public void Add(UnityEngine.Matrix4x4 rotation, Welremex.Vector3Int position)
        {
            // For example, position (37, 5, -3) gives key (32, 0, -16) and local (5, 5, 13),
            // because masking negative values rounds down.
            Welremex.Vector3Int chunkKey = ToRenderChunk(position);

            Vector3Byte localKey = ToRenderChunkLocal(position);
            chunksLock.EnterWriteLock();
            try
            {
                // The value is changed through a ref, since ChunkData is a struct stored in the
                // dictionary.
                if (chunks.TryFindInternalEntryIndex(chunkKey, out int index))
                {
                    ref ChunkData chunk = ref chunks.GetInternalValueRef(index);

                    chunk.Add(rotation, localKey);
                    return;
                }

                ChunkData chunkD = ChunkData.New(rotation, localKey);
                // Insert returns the previous value if one was replaced; that value is disposed so
                // its lists are freed.
                if (chunks.Insert(ref chunkKey, ref chunkD) is var result && result.HasValue)
                {
                    // the key already existed, that means we messed up looking it up
                    Log.WriteWarning("Unexpected overwritten instances list!");
                    result.Value.Dispose();
                }
            }
            finally
            {
                chunksLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes one matching instance and drops the chunk once it holds no groups.
        /// </summary>
        public void Remove(UnityEngine.Matrix4x4 rotation, Welremex.Vector3Int position)
        {
            Welremex.Vector3Int chunkKey = ToRenderChunk(position);

            Vector3Byte localKey = ToRenderChunkLocal(position);

            chunksLock.EnterWriteLock();
            try
            {
                if (chunks.TryFindInternalEntryIndex(chunkKey, out int index))
                {
                    ref ChunkData group = ref chunks.GetInternalValueRef(index);
                    group.Remove(rotation, localKey);

                    // An empty chunk is disposed and removed, so culling never sees chunks without
                    // instances.
                    if (group.IsEmpty)
                    {
                        group.Dispose();
                        chunks.Remove(chunkKey);
                    }
                }
            }
            finally
            {
                chunksLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Decides whether the renderer gets a culling context this frame.
        /// </summary>
        public bool ShouldTryRender(long ticksNow, ushort selectedType, bool overridesSelectedTypeShowing)
        {
            if (chunks.Count == 0 || Mesh == null)
            {
                return false;
            }
            // A selection-only renderer is hidden unless an area view overrides it, the required
            // item is held, or the force-show deadline has not passed yet.
            if (renderOnlyIfSelected && !overridesSelectedTypeShowing && selectedType != renderOnlyIfSelectedType && ticksNow > forceShowUpToTicks)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rounds down to the enclosing 16-block chunk corner by clearing the low four bits.
        /// </summary>
        static Welremex.Vector3Int ToRenderChunk(Welremex.Vector3Int position)
        {
            return new Welremex.Vector3Int() { x = position.x & ~15, y = position.y & ~15, z = position.z & ~15 };
        }

        static Vector3Byte ToRenderChunkLocal(Welremex.Vector3Int position)
        {
            // The low four bits give 0..15 on each axis, which fits in a signed byte.
            return new Vector3Byte { x = (sbyte)(position.x & 15), y = (sbyte)(position.y & 15), z = (sbyte)(position.z & 15) };
        }

        /// <summary>
        /// Takes back a frame's visible list, emptied but with its allocation kept for the next
        /// frame.
        /// </summary>
        public void ReturnVisibleChunksStorage(Welremex.Collections.Native.UnsafeNativeList<CullerStep1.CullerChunk, Welremex.Collections.Native.UnsafePersistentAllocator> visibleChunks)
        {
            visibleChunks.Clear();
            chunksVisible = visibleChunks;
        }

        /// <summary>
        /// The instances of one chunk, grouped by rotation matrix, plus the visibility class the
        /// culler last gave it.
        /// </summary>
        public struct ChunkData
        {
            /// <summary>
            /// One rotation matrix and every local position that uses it.
            /// </summary>
            public struct MatrixInstances
            {
                public Matrix4x4 Matrix;
                public Welremex.Collections.Native.UnsafeNativeList<Vector3Byte, Welremex.Collections.Native.UnsafePersistentAllocator> Positions;

                public void Dispose()
                {
                    if (Positions.IsAllocated)
                    {
                        Positions.Dispose();
                    }
                }
            }

            /// <summary>
            /// How a chunk is drawn this frame: only into shadows, only to the camera, or both.
            /// </summary>
            public enum EVisibleState : byte
            {
                ShadowsOnly,
                VisibleOnly,
                Both
            }

            /// <summary>
            /// Linear list of rotation groups; Add and Remove compare matrices for exact equality.
            /// </summary>
            public Welremex.Collections.Native.UnsafeNativeList<MatrixInstances, Welremex.Collections.Native.UnsafePersistentAllocator> Data;
            public EVisibleState VisibleState;

            /// <summary>
            /// Creates a chunk holding a single instance.
            /// </summary>
            public static ChunkData New(Matrix4x4 matrix, Vector3Byte position)
            {
                ChunkData data = new ChunkData();
                data.Data = new(3);

                MatrixInstances instance = new MatrixInstances
                {
                    Matrix = matrix,
                    Positions = new(16),
                };
                instance.Positions.Add(position);
                data.Data.Add(instance);
                return data;
            }

            /// <summary>
            /// True once the last group has been removed; Remove on the renderer relies on it to
            /// delete the chunk.
            /// </summary>
            public bool IsEmpty { get { return Data.Count == 0; } }

            /// <summary>
            /// Frees every group's positions list, then the group list.
            /// </summary>
            public void Dispose()
            {
                if (Data.IsAllocated)
                {
                    if (Data.Count > 0)
                    {
                        for (int i = 0; i < Data.Count; i++)
                        {
                            Data[i].Dispose();
                        }
                    }
                    Data.Dispose();
                }
            }

            /// <summary>
            /// Appends to the group with an equal matrix, or starts a new group.
            /// </summary>
            public void Add(Matrix4x4 matrix, Vector3Byte position)
            {
                for (int i = 0; i < Data.Count; i++)
                {
                    ref MatrixInstances match = ref Data.GetRef(i);
                    if (match.Matrix == matrix)
                    {
                        match.Positions.Add(position);
                        return;
                    }
                }
                MatrixInstances instance = new MatrixInstances
                {
                    Matrix = matrix,
                    Positions = new(16),
                };
                instance.Positions.Add(position);
                Data.Add(instance);
            }

            /// <summary>
            /// Removes the first equal position from the group with a matching matrix. Absent
            /// positions are ignored.
            /// </summary>
            public void Remove(Matrix4x4 matrix, Vector3Byte position)
            {
                for (int i = 0; i < Data.Count; i++)
                {
                    ref MatrixInstances match = ref Data.GetRef(i);
                    if (match.Matrix != matrix)
                    {
                        continue;
                    }

                    // Only one instance is removed, so duplicates at the same position need one
                    // call each.
                    for (int j = 0; j < match.Positions.Count; j++)
                    {
                        if (match.Positions[j].Equals(position))
                        {
                            match.Positions.RemoveAt(j);
                            break;
                        }
                    }
                    // An emptied group is freed and removed, which keeps IsEmpty accurate.
                    if (match.Positions.Count == 0)
                    {
                        match.Positions.Dispose();
                        Data.RemoveAt(i);
                    }

                    return;
                }
            }
        }
    }


    /// <summary>
    /// First culling pass. For each renderer it tests chunks against camera and shadow frustums,
    /// sorts visible chunks by distance, and counts draw calls. Then, if the total index count
    /// exceeds the budget, it keeps only the nearest chunks across all renderers.
    /// </summary>
    [BurstCompile(OptimizeFor = OptimizeFor.Performance, FloatMode = FloatMode.Fast)]
    public struct CullerStep1 : IJob
    {
        /// <summary>
        /// Per-renderer job state, indexed like BlockRenderers. Built by GetCullingContext and
        /// completed by this job.
        /// </summary>
        public struct TypeCullingContext
        {
            public Welremex.Collections.Native.UnsafeNativeDictionary<Welremex.Vector3Int, MeshedBlockListRenderer.ChunkData, Welremex.Vector3Int, Welremex.Collections.Native.UnsafePersistentAllocator> Chunks;

            public Welremex.Collections.Native.UnsafeNativeList<CullerChunk, Welremex.Collections.Native.UnsafePersistentAllocator> VisibleChunks;

            /// <summary>
            /// Draw calls needed for each visibility class: instances / MAX_DRAW_COUNT + 1 when
            /// there is any instance, otherwise 0.
            /// </summary>
            public int MixedDrawCalls;
            public int ShadowedDrawCalls;
            public int UnshadowedDrawCalls;

            public int RendererID;
            public int IndicesPerInstance;

            /// <summary>
            /// Index count for this renderer's kept instances; it is compared with the render
            /// budget.
            /// </summary>
            public int TotalIndicesToRender;

            /// <summary>
            /// How far into the sorted VisibleChunks the distance-budget scan has reached.
            /// </summary>
            public int FurtherCullStartIndex;

            public bool AlwaysUseShadows;
            /// <summary>
            /// False for renderers skipped this frame; all jobs ignore them.
            /// </summary>
            public bool IsAssigned;
        }
        /// <summary>
        /// Orders visible chunks nearest first by squared distance.
        /// </summary>
        private struct DistanceSorter : Welremex.Collections.Native.IUnsafeComparer<CullerChunk>
        {
            public int Compare(ref CullerChunk a, ref CullerChunk b)
            {
                return a.DistSquared.CompareTo(b.DistSquared);
            }
        }
        /// <summary>
        /// Shared with CullerBridgeJob and CullerStep2; this job writes counts and visible lists
        /// into it.
        /// </summary>
        public Welremex.Collections.Native.UnsafeNativeArray<TypeCullingContext, Welremex.Collections.Native.UnsafeTempJobAllocator> Contexts;

        /// <summary>
        /// Added to a chunk key to give the chunk centre in floating-origin space.
        /// </summary>
        public float3 ChunkKeyOffset;
        /// <summary>
        /// Player position in the same floating-origin space, used for distances.
        /// </summary>
        public float3 PlayerPosFake;

        /// <summary>
        /// A TempJob copy of the camera planes, freed automatically when the job finishes.
        /// </summary>
        [ReadOnly]
        [DeallocateOnJobCompletion]
        public NativeArray<Plane> FrustumCamera;

        /// <summary>
        /// Light-aligned box planes from BurstCalculateShadowFrustum.
        /// </summary>
        public Welremex.Collections.Native.UnsafeNativeArray<Plane, Welremex.Collections.Native.UnsafePersistentAllocator> FrustumShadows;

        /// <summary>
        /// Total index budget. The budget scan subtracts from this field.
        /// </summary>
        public int MaxIndicesRendered;
        public float ShadowDistance;
        /// <summary>
        /// Fills visibility, visible lists and counts, then trims by distance when the total
        /// exceeds the budget.
        /// </summary>
        public void Execute()
        {
            // A shadow distance of zero or less turns off shadow testing, so every visible chunk
            // is VisibleOnly.
            bool cullShadows = ShadowDistance > 0;
            for (int i = 0; i < Contexts.Length; i++)
            {
                ref var chunksForIndex = ref Contexts.GetRef(i);
                if (!chunksForIndex.IsAssigned)
                {
                    continue;
                }
                // Each chunk's VisibleState is written through an internal ref, so later jobs see
                // the class assigned here.
                var enumerator = chunksForIndex.Chunks.GetEnumerator();

                int shadowInstances = 0;
                int cameraOnlyInstances = 0;
                int mixedInstances = 0;
                while (enumerator.MoveNext())
                {
                    ref var group = ref chunksForIndex.Chunks.GetInternalValueRef(enumerator.CurrentIndex);
                    var key = (int3)enumerator.Current.key;

                    // Chunk keys are real corners; this turns them into fake-space centres.
                    float3 chunkCenter = key + ChunkKeyOffset;
                    // The test box is 22 units wide around the centre, 3 units beyond the 16-block
                    // chunk on each side.
                    float3 min = chunkCenter + new float3(-11f, -11f, -11f);
                    float3 max = chunkCenter + new float3(+11f, +11f, +11f);
                    // Shadow planes are tested only when shadows are on.
                    bool shadowTest = cullShadows && Welremex.Math.TestPlanesAABB(FrustumShadows, min, max);
                    bool cameraTest = Welremex.Math.TestPlanesAABB(FrustumCamera, min, max);

                    if (shadowTest || cameraTest)
                    {
                        // Squared distance, used for sorting and for the budget cutoff without a
                        // square root.
                        float distToChunkSqr = math.lengthsq((PlayerPosFake - chunkCenter));

                        // A chunk casts shadows if it is inside the shadow volume, or if it is on
                        // camera for a renderer with far shadows while shadows are on.
                        bool castsShadows = (cameraTest && chunksForIndex.AlwaysUseShadows) && cullShadows || shadowTest;

                        int instanceCount = 0;
                        for (int j = 0; j < group.Data.Count; j++)
                        {
                            ref var data = ref group.Data.GetRef(j);
                            instanceCount += data.Positions.Count;
                        }

                        // Class choice: shadow and camera give Both; shadow only gives
                        // ShadowsOnly; camera only gives VisibleOnly.
                        if (castsShadows)
                        {
                            if (cameraTest)   // what is culled by the players camera, but still casts a shadow
                            {
                                group.VisibleState = MeshedBlockListRenderer.ChunkData.EVisibleState.Both;
                                mixedInstances += instanceCount;
                            }
                            else   // only casts a shadow
                            {
                                group.VisibleState = MeshedBlockListRenderer.ChunkData.EVisibleState.ShadowsOnly;
                                shadowInstances += instanceCount;
                            }
                        }
                        else    // only visible to the camera
                        {
                            group.VisibleState = MeshedBlockListRenderer.ChunkData.EVisibleState.VisibleOnly;
                            cameraOnlyInstances += instanceCount;
                        }

                        // The first frame for a renderer, or a renderer whose storage was never
                        // returned, gets a new persistent list here; the finish step later hands
                        // it to the renderer.
                        if(!chunksForIndex.VisibleChunks.IsAllocated)
                        {
                            chunksForIndex.VisibleChunks = new(64);
                        }
                        chunksForIndex.VisibleChunks.Add(new CullerChunk
                        {
                            Chunk = key,
                            TotalIndices = instanceCount * chunksForIndex.IndicesPerInstance,
                            DistSquared = distToChunkSqr,
                        });
                    }
                }

                // Sorted nearest first, so the budget scan can consume each list as a prefix.
                chunksForIndex.VisibleChunks.SortUnstable<DistanceSorter>(default);

                chunksForIndex.TotalIndicesToRender = 0;
                chunksForIndex.ShadowedDrawCalls = 0;
                chunksForIndex.MixedDrawCalls = 0;
                chunksForIndex.UnshadowedDrawCalls = 0;

                // For example, 2000 mixed instances give 2000/1000 + 1 = 3 slots; CullerStep2
                // fills 1000 and 1000, and the third slot is not added to output.
                if (mixedInstances > 0)
                {
                    chunksForIndex.MixedDrawCalls = (mixedInstances / MAX_DRAW_COUNT) + 1;
                    chunksForIndex.TotalIndicesToRender += chunksForIndex.IndicesPerInstance * mixedInstances;
                }
                if (shadowInstances > 0)
                {
                    chunksForIndex.ShadowedDrawCalls = (shadowInstances / MAX_DRAW_COUNT) + 1;
                    chunksForIndex.TotalIndicesToRender += chunksForIndex.IndicesPerInstance * shadowInstances;
                }
                if (cameraOnlyInstances > 0)
                {
                    chunksForIndex.UnshadowedDrawCalls = (cameraOnlyInstances / MAX_DRAW_COUNT) + 1;
                    chunksForIndex.TotalIndicesToRender += chunksForIndex.IndicesPerInstance * cameraOnlyInstances;
                }
            }

            // Sums index counts over assigned renderers to compare with the budget.
            int totalIndicesToRender = 0;
            for (int i = 0; i < Contexts.Length; i++)
            {
                ref var condition = ref Contexts.GetRef(i);
                if(condition.IsAssigned)
                {
                    totalIndicesToRender += condition.TotalIndicesToRender;
                }
            }

            // Within budget, every visible chunk is kept and the counts above stand.
            if (totalIndicesToRender <= MaxIndicesRendered)
            {
                return;
            }

            // time to cull further!
            Welremex.Collections.Native.UnsafeNativeMaxHeap<float, int, Welremex.Collections.Native.UnsafeFloatHasher, Welremex.Collections.Native.UnsafeTempJobAllocator> orderedRecent = new(128);
            // Chunks are gathered in shells of 32-unit radius steps, so only nearby chunks enter
            // the heap each round.
            float nextSphereToTry = 32.0f;
            float cullCutoff;

            // Each round adds chunks within the current radius from every renderer, then spends
            // the budget on them nearest first, until one does not fit.
            while (true)
            {
                float nextSphereToTrySqr = nextSphereToTry * nextSphereToTry;

                // Stays true only if no renderer has any chunks left to scan.
                bool found = true;

                for (int i = 0; i < Contexts.Length; i++)
                {
                    ref var context = ref Contexts.GetRef(i);
                    if(!context.IsAssigned)
                    {
                        continue;
                    }
                    // Chunks consumed in earlier rounds are skipped, so each chunk enters the heap
                    // at most once.
                    int fromIndex = context.FurtherCullStartIndex;
                    while(fromIndex < context.VisibleChunks.Count)
                    {
                        // Any remaining chunk, even one just beyond the radius, means more rounds
                        // may follow.
                        found = false;

                        ref var visibleChunk = ref context.VisibleChunks.GetRef(fromIndex);
                        if (visibleChunk.DistSquared > nextSphereToTrySqr)
                        {
                            break;
                        }
                        // The key is negated, so extracting the maximum returns the nearest chunk.
                        orderedRecent.Add(-visibleChunk.DistSquared, visibleChunk.TotalIndices);
                        fromIndex++;
                    }
                    context.FurtherCullStartIndex = fromIndex;
                }
                if (found)  // we either ran out of chunks or somehow they should all be rendered
                {
                    cullCutoff = -1;
                    break;
                }

                // Every chunk in the heap lies within the radius, and all later chunks lie outside
                // it, so extraction follows global distance order.
                while(orderedRecent.TryExtractMax(out var closest))
                {
                    // For example, with budget 10000 and nearest chunks of 4000, 5000 and 3000
                    // indices: the budget drops to 6000, then 1000, and the third chunk's distance
                    // becomes the cutoff.
                    if (MaxIndicesRendered <= closest.value)
                    {
                        cullCutoff = -closest.key;
                        goto Found;
                    }
                    // This chunk fits; its indices are subtracted and the next nearest is tried.
                    MaxIndicesRendered -= closest.value;
                }

                // The heap is empty, so the next round widens the radius by 32.
                nextSphereToTry += 32;
            }
            Found:;

            orderedRecent.Dispose();

            // A negative cutoff means no cutoff was found, so all visible chunks stay.
            if(cullCutoff < 0)
            {
                return;
            }

            // Trims each sorted list at the cutoff and recounts its instances and draw calls.
            for (int i = 0; i < Contexts.Length; i++)
            {
                ref var context = ref Contexts.GetRef(i);
                if(!context.IsAssigned)
                {
                    continue;
                }
                int shadowInstances = 0;
                int cameraOnlyInstances = 0;
                int mixedInstances = 0;
                for (int j = 0; j < context.VisibleChunks.Count; j++)
                {
                    ref var culled = ref context.VisibleChunks.GetRef(j);
                    // Chunks at exactly the cutoff distance are kept; the first farther one ends
                    // the list.
                    if (culled.DistSquared > cullCutoff)
                    {
                        context.VisibleChunks.TruncateTo(j);
                        break;
                    }
                    // The lookup fills chunk and runs inside Hint.Assume, which tells Burst that
                    // it succeeds; visible entries come from this same dictionary.
                    Hint.Assume(context.Chunks.TryGetValue((Welremex.Vector3Int)culled.Chunk, out var chunk));

                    int instanceCount = 0;
                    for (int dataIndex = 0; dataIndex < chunk.Data.Count; dataIndex++)
                    {
                        ref var data = ref chunk.Data.GetRef(dataIndex);
                        instanceCount += data.Positions.Count;
                    }

                    // The class set in the first pass is reused, so only the counts change.
                    switch (chunk.VisibleState)
                    {
                        case MeshedBlockListRenderer.ChunkData.EVisibleState.ShadowsOnly:
                            shadowInstances += instanceCount;
                            break;
                        case MeshedBlockListRenderer.ChunkData.EVisibleState.VisibleOnly:
                            cameraOnlyInstances += instanceCount;
                            break;
                        case MeshedBlockListRenderer.ChunkData.EVisibleState.Both:
                            mixedInstances += instanceCount;
                            break;
                    }
                }

                // Same formula as the first pass, applied to the kept chunks only.
                context.TotalIndicesToRender = 0;
                context.ShadowedDrawCalls = 0;
                context.UnshadowedDrawCalls = 0;
                context.MixedDrawCalls = 0;

                if (mixedInstances > 0)
                {
                    context.MixedDrawCalls = mixedInstances / MAX_DRAW_COUNT + 1;
                    context.TotalIndicesToRender += context.IndicesPerInstance * mixedInstances;
                }
                if (shadowInstances > 0)
                {
                    context.ShadowedDrawCalls = shadowInstances / MAX_DRAW_COUNT + 1;
                    context.TotalIndicesToRender += context.IndicesPerInstance * shadowInstances;
                }
                if (cameraOnlyInstances > 0)
                {
                    context.UnshadowedDrawCalls = cameraOnlyInstances / MAX_DRAW_COUNT + 1;
                    context.TotalIndicesToRender += context.IndicesPerInstance * cameraOnlyInstances;
                }
            }
        }

        /// <summary>
        /// One visible chunk: its key, its index cost, and its squared distance to the player.
        /// </summary>
        public struct CullerChunk
        {
            public int3 Chunk;
            public int TotalIndices;
            public float DistSquared;
        }
    }
    /// <summary>
    /// Performs draw command preperations
    /// </summary>
    [BurstCompile(OptimizeFor = OptimizeFor.Performance, FloatMode = FloatMode.Fast)]
    public struct CullerStep2 : IJobParallelFor
    {
        /// <summary>
        /// One instanced draw: a view of a pooled pinned matrix array, how many entries are filled,
        /// the owning renderer, and the pool index.
        /// </summary>
        public struct DrawCallData
        {
            /// <summary>
            /// The memory is owned by the managed pinned array, not by this view.
            /// </summary>
            public Welremex.Collections.Native.UnsafeNativeArray<Matrix4x4, Welremex.Collections.Native.UnsafeDummyAllocator> Matrices;
            public int MatrixCount;
            public int RendererID;
            public int DrawID;

            public MeshedBlockListRenderer.ChunkData.EVisibleState VisibleState;
        }
        /// <summary>
        /// Per-renderer inputs, with slots reserved by CullerBridgeJob.
        /// </summary>
        public Welremex.Collections.Native.UnsafeNativeArray<CullerStep1.TypeCullingContext, Welremex.Collections.Native.UnsafeTempJobAllocator> Contexts;

        public Welremex.Collections.Native.UnsafeNativeArray<Welremex.Collections.Native.UnsafeNativeList<DrawCallData, Welremex.Collections.Native.UnsafeTempJobAllocator>, Welremex.Collections.Native.UnsafeTempJobAllocator> InputDrawCalls;

        public Welremex.Collections.Native.UnsafeNativeArray<Welremex.Collections.Native.UnsafeNativeList<DrawCallData, Welremex.Collections.Native.UnsafeTempJobAllocator>, Welremex.Collections.Native.UnsafeTempJobAllocator> OutputDrawCalls;

        /// <summary>
        /// Integer floating origin, subtracted from chunk keys to give origin-relative
        /// translations.
        /// </summary>
        public int3 Origin;
        /// <summary>
        /// Builds world matrices for one renderer's kept chunks into its draw slots. Up to three
        /// draws are open at once, one per visibility class, and full or final draws go to results.
        /// </summary>
        public void Execute(int i)
        {
            ref var lists = ref Contexts.GetRef(i);
            if(!lists.IsAssigned)
            {
                return;
            }

            // No draw calls means no slots were reserved, so nothing may be taken from the input
            // list.
            if (lists.UnshadowedDrawCalls == 0 && lists.ShadowedDrawCalls == 0 && lists.MixedDrawCalls == 0)
            {
                return;
            }
            ref var drawCalls = ref InputDrawCalls.GetRef(i);
            ref var results = ref OutputDrawCalls.GetRef(i);

            // Next unused input slot, shared by all three classes in reserve order.
            int drawCallIndex = 0;
            // Draws open for Both, VisibleOnly and ShadowsOnly. A slot not yet taken has an
            // unallocated Matrices view.
            DrawCallData drawCallCameraShadows = default, drawCallCameraOnly = default;

            DrawCallData drawCallShadowOnly = default;

            DrawCallData drawCallNone = default;
            
            for (int cullerResultIndex = 0; cullerResultIndex < lists.VisibleChunks.Count; cullerResultIndex++)
            {
                ref var cullerResult = ref lists.VisibleChunks.GetRef(cullerResultIndex);
                Hint.Assume(lists.Chunks.TryGetValue((Welremex.Vector3Int)cullerResult.Chunk, out var chunk));

                // drawCall is a ref alias for whichever open draw matches the chunk's class.
                ref var drawCall = ref drawCallNone;
                switch (chunk.VisibleState)
                {
                    case MeshedBlockListRenderer.ChunkData.EVisibleState.ShadowsOnly:
                        // The first chunk of this class takes the next reserved slot.
                        if(!drawCallShadowOnly.Matrices.IsAllocated)
                        {
                            drawCallShadowOnly = drawCalls.GetRef(drawCallIndex++);
                            drawCallShadowOnly.VisibleState = chunk.VisibleState;
                        }
                        drawCall = ref drawCallShadowOnly;
                        break;
                    case MeshedBlockListRenderer.ChunkData.EVisibleState.VisibleOnly:
                        if (!drawCallCameraOnly.Matrices.IsAllocated)
                        {
                            drawCallCameraOnly = drawCalls.GetRef(drawCallIndex++);
                            drawCallCameraOnly.VisibleState = chunk.VisibleState;
                        }
                        drawCall = ref drawCallCameraOnly;
                        break;
                    case MeshedBlockListRenderer.ChunkData.EVisibleState.Both:
                        if (!drawCallCameraShadows.Matrices.IsAllocated)
                        {
                            drawCallCameraShadows = drawCalls.GetRef(drawCallIndex++);
                            drawCallCameraShadows.VisibleState = chunk.VisibleState;
                        }
                        drawCall = ref drawCallCameraShadows;
                        break;
                    default:
                        continue;
                }

                // The chunk's translation relative to the origin, added to each rotation matrix's
                // translation column.
                var offset = cullerResult.Chunk - Origin;
                for (int dataIndex = 0; dataIndex < chunk.Data.Count; dataIndex++)
                {
                    ref var data = ref chunk.Data.GetRef(dataIndex);
                    // A copy, so the stored group matrix stays unchanged.
                    var matrix = data.Matrix;
                    matrix.m03 += offset.x;
                    matrix.m13 += offset.y;
                    matrix.m23 += offset.z;

                    for (int position = 0; position < data.Positions.Count; position++)
                    {
                        ref var pos = ref data.Positions.GetRef(position);
                        // Adds the local 0..15 offset. For example, key x=32, origin x=0, local
                        // x=5 gives translation x=37 plus the rotation's own offset.
                        var posMatrix = matrix;
                        posMatrix.m03 += pos.x;
                        posMatrix.m13 += pos.y;
                        posMatrix.m23 += pos.z;

                        // A full draw is moved to results and replaced by the next reserved slot
                        // of the same class. For example, 2500 instances fill 1000, 1000 and 500.
                        if(Hint.Unlikely(drawCall.MatrixCount == MAX_DRAW_COUNT))
                        {
                            results.Add(ref drawCall);
                            switch (chunk.VisibleState)
                            {
                                case MeshedBlockListRenderer.ChunkData.EVisibleState.ShadowsOnly:
                                    drawCallShadowOnly = drawCalls.GetRef(drawCallIndex++);
                                    drawCallShadowOnly.VisibleState = chunk.VisibleState;
                                    drawCall = ref drawCallShadowOnly;
                                    break;
                                case MeshedBlockListRenderer.ChunkData.EVisibleState.VisibleOnly:
                                    drawCallCameraOnly = drawCalls.GetRef(drawCallIndex++);
                                    drawCallCameraOnly.VisibleState = chunk.VisibleState;
                                    drawCall = ref drawCallCameraOnly;
                                    break;
                                case MeshedBlockListRenderer.ChunkData.EVisibleState.Both:
                                    drawCallCameraShadows = drawCalls.GetRef(drawCallIndex++);
                                    drawCallCameraShadows.VisibleState = chunk.VisibleState;
                                    drawCall = ref drawCallCameraShadows;
                                    break;
                            }
                        }
                        // Slots come from the reserved count, so writes stay within the
                        // MAX_DRAW_COUNT array.
                        drawCall.Matrices[drawCall.MatrixCount++] = posMatrix;
                    }
                }
            }

            // Partly filled open draws are flushed last; empty ones are left out so no zero-count
            // draw is issued.
            if (drawCallShadowOnly.MatrixCount > 0)
            {
                results.Add(ref drawCallShadowOnly);
            }
            if (drawCallCameraOnly.MatrixCount > 0)
            {
                results.Add(ref drawCallCameraOnly);
            }
            if (drawCallCameraShadows.MatrixCount > 0)
            {
                results.Add(ref drawCallCameraShadows);
            }
        }
    }

    /// <summary>
    /// A pooled matrix array and the pinned handle that keeps its address fixed for native writes.
    /// </summary>
    private struct ManagedDrawData
    {
        public Matrix4x4[] Array;
        public GCHandle Handle;
    }

    /// <summary>
    /// Per-item-type render key. Types with equal mesh settings, flags and condition type share one
    /// renderer.
    /// </summary>
    public struct MeshRendererSettings : System.IEquatable<MeshRendererSettings>
    {
        public MeshImporter.MeshSettings MeshSettings;
        public EMeshRendererFlags Flags;
        public ushort RenderConditionType;

        /// <summary>
        /// Bits parsed from an item's custom JSON data, used to select material variant, shadow
        /// behaviour and selection gating.
        /// </summary>
        [System.Flags]
        public enum EMeshRendererFlags : byte
        {
            None = 0,
            UseFarShadows = 1 << 0,
            RenderOnlyIfSelected = 1 << 1,
            UseHeightMaps = 1 << 2,
            UseNormalMaps = 1 << 3
        }

        /// <summary>
        /// Reads the mesh settings and optional flags from the item's custom data. Keys that are
        /// absent leave their flag off.
        /// </summary>
        public MeshRendererSettings(ItemTypes.ItemType type)
        {
            MeshSettings = new MeshImporter.MeshSettings(type);
            Flags = EMeshRendererFlags.None;

            var node = type.CustomDataNode;
            RenderConditionType = 0;
            // Item types without an object node get no flags and condition type 0.
            if(node is JObject jObject)
            {
                Flags |= (jObject.GetAsOrDefault("farShadows", false)) ? EMeshRendererFlags.UseFarShadows : EMeshRendererFlags.None;
                Flags |= (jObject.GetAsOrDefault("useNormalMap", false)) ? EMeshRendererFlags.UseNormalMaps : EMeshRendererFlags.None;
                Flags |= (jObject.GetAsOrDefault("useHeightMap", false)) ? EMeshRendererFlags.UseHeightMaps : EMeshRendererFlags.None;
                // A string item name sets the selection gate, and the name is resolved to its item
                // index.
                if (jObject.TryGetAs("renderOnlyIfSelected", out string itemName))
                {
                    Flags |= EMeshRendererFlags.RenderOnlyIfSelected;
                    RenderConditionType = ItemTypes.IndexLookup.GetIndex(itemName);
                }
            }
        }

        /// <summary>
        /// Cheap field checks run first; mesh settings are compared last.
        /// </summary>
        public bool Equals(MeshRendererSettings other)
        {
            if(this.Flags != other.Flags)
            {
                return false;
            }
            if(this.RenderConditionType != other.RenderConditionType)
            {
                return false;
            }
            return this.MeshSettings.Equals(other.MeshSettings);
        }

        /// <summary>
        /// Combines the same three fields that Equals compares, so equal settings hash alike;
        /// unchecked lets the arithmetic wrap.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 27;
                hash = (hash * 13) + (int)Flags;
                hash = (hash * 13) + RenderConditionType;
                hash = (hash * 13) + MeshSettings.GetHashCode();
                return hash;
            }
        }
    }
}
