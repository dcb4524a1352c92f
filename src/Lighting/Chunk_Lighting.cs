/*
 * Computes per-light voxel volume data for point lights and the camera's ambient lighting on Unity
 * jobs. A LightInstance cycles through Done, QueuedUpdate, ProcessingUpdate and UpdateReady.
 * Changes queue it on LightProcessingThread, and OnLateUpdate hands queued lights to a fixed set
 * of job slots. OnEndReadOnly completes those jobs and passes each result to its light, and Render
 * later uploads a ready result into a slice of a texture array. The same object runs a four-phase
 * ambient trace that alternates between an upward sky trace and a sun-or-moon trace. It smooths
 * both visibilities and sets the ambient probe, ambient colour and torch strength from them.
 */
namespace Lighting
{
    using ColonySurvival.Client;
    using Welremex;
    using static RalreDex;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Unity.Jobs;
    using Unity.Jobs.LowLevel.Unsafe;
    using Unity.Mathematics;
    using UnityEngine;

    using Vector3Int = Welremex.Vector3Int;
    using BoundsRalreDex = Welremex.BoundsPip;
    using Time = UnityEngine.Time;

    public struct LightingWorldSampler
    {
        public World.WorldNativeReadCopy WorldSampler;
        public Welremex.Collections.Native.UnsafeNativeArray<byte, Welremex.Collections.Native.UnsafePersistentAllocator> TransparencyValues;
        public static LightingWorldSampler New()
        {
            return new LightingWorldSampler()
            {
                WorldSampler = GameManager.WorldContext.World.GetNativeReadData(),
                TransparencyValues = ItemTypesClient.NativeLightingTransparency,
            };
        }
        /// <summary>
        /// pos &amp; -16 rounds each axis down to the chunk origin, negatives included, and pos
        /// &amp; 15 gives the local coordinate, flattened as x*256 + y*16 + z. For example, (17,
        /// -1, 5) lands in chunk (16, -16, 0) at local (1, 15, 5), index 501. Missing or non-Data
        /// chunks read as 0.
        /// </summary>
        public byte GetLightWorldValue(int3 pos)
        {
            bool didGet;
            var chunk = WorldSampler.GetChunk(pos & -16, out didGet);
            if (didGet && chunk.ChunkType == ChunkType.Data)
                return TransparencyValues[chunk.GetAt(math.dot(pos & 15, math.int3(256, 16, 1)))];
            return 0;

        }
    }

    /// <summary>
    /// SetUpdateToApply publishes a finished result by writing the data first and the state last,
    /// and Render consumes it, so RenderState is the handshake between producer and consumer.
    /// </summary>
    public class LightInstance
    {
        public bool HadFirstShadowmap { get; private set; } = false;

        public bool IsMovable { get; }
        public Vector3Int PositionVoxel { get; private set; }
        public IBlockTypeLightSettings LightSettings { get; }

        public int Radius => LightSettings.Radius;
        public float Volume => LightSettings.Volume;
        /// <summary>
        /// Real-space light centre: the voxel plus the settings' per-position offset. Bounds and
        /// shader values convert it to floating-origin space.
        /// </summary>
        public Vector3 Position => PositionVoxel.Vector + LightSettings.GetOffset(PositionVoxel);
        public bool Enabled { get; private set; } = true;

        public Vector4 prop_LightColor;
        public Vector4 prop_LightPositionRange;
        /// <summary>
        /// The w component is 1 for movable lights and 0 otherwise. This value and
        /// prop_LightPositionRange are rebuilt by GatherCacheData.
        /// </summary>
        public Vector4 prop_LightVoxelPosition;

        public ERenderState RenderState = ERenderState.Done;

        /// <summary>
        /// The position a move asked for. PositionVoxel only changes when Render applies a finished
        /// update.
        /// </summary>
        private Vector3Int DesiredPositionVoxel;

        /// <summary>
        /// Block changes are tested against this world box: 16.5 around the voxel until the first
        /// result, then the result's bounds grown by one voxel on each side.
        /// </summary>
        private BoundsRalreDex worldVolumeBounds;
        private Bounds volumeBounds;

        /// <summary>
        /// These values are valid only for the origin stored in cached_Origin; Render sets it to
        /// invalidPos to force a rebuild.
        /// </summary>
        private Vector3Int cached_Origin;
        private Bounds cached_RenderBounds;
        private Matrix4x4 cached_Matrix;


        /// <summary>
        /// Set by SetUpdateToApply and held until Render applies it or a newer update discards it.
        /// </summary>
        private Bounds updateReadyVolumeBounds;
        private ColorBuffer updateReadyVolumeData;
        private Vector3Int updateReadyPositionVoxel;

        public enum ERenderState
        {
            QueuedUpdate,
            ProcessingUpdate,
            UpdateReady,
            Done,
            Destroyed,
        }

        public LightInstance(Vector3Int positionVoxel, IBlockTypeLightSettings settings, bool isMovable = false)
        {
            LightSettings = settings;
            PositionVoxel = positionVoxel;
            worldVolumeBounds = BoundsRalreDex.FromCenterExtents(PositionVoxel.Vector, math.float3(16.5f));
            DesiredPositionVoxel = PositionVoxel;

            this.prop_LightColor = (Vector4)settings.Color;
            this.IsMovable = isMovable;
        }

        public bool SetEnabled(bool state)
        {
            // Returns true only when the state actually changed.
            if (Enabled != state)
            {
                Enabled = state;
                return true;
            }
            return false;
        }

        public void QueueMoveLight(LightProcessingThread thread, Vector3Int pos)
        {
            // Repeated calls with the same voxel do nothing.
            if (DesiredPositionVoxel != pos)
            {
                DesiredPositionVoxel = pos;
                Recalculate(thread);
            }
        }

        public Vector3Int GetDesiredPositionVoxel()
        {
            return DesiredPositionVoxel;
        }


        public Bounds GetBounds()
        {
            // Before the first volume there are no real bounds, so an uncached cube of side
            // 2*Radius is returned (Radius 8 gives 16). Afterwards the cache is rebuilt whenever
            // the origin has moved.
            if (cached_Origin != FloatingOrigin.Origin)
            {
                if (!HadFirstShadowmap)
                    return new Bounds(FloatingOrigin.RealToFake(Position), Vector3.one * (Radius * 2));
                GatherCacheData();
            }
            return cached_RenderBounds;
        }

        void GatherCacheData()
        {
            cached_Origin = FloatingOrigin.Origin;

            cached_RenderBounds = volumeBounds;
            // volumeBounds is relative to the light's voxel, so its centre is shifted by that
            // voxel's floating-origin position.
            cached_RenderBounds.center += FloatingOrigin.RealToFake(PositionVoxel.Vector);
            cached_Matrix = Matrix4x4.TRS(cached_RenderBounds.center, Quaternion.identity, cached_RenderBounds.size);

            prop_LightVoxelPosition = FloatingOrigin.RealToFake(PositionVoxel).Vector;
            prop_LightVoxelPosition.w = IsMovable ? 1f : 0f;

            prop_LightPositionRange = FloatingOrigin.RealToFake(Position);
            prop_LightPositionRange.w = 1f / Radius;
        }

        public void GetMatrix(ref Matrix4x4 matrix)
        {
            if (cached_Origin != FloatingOrigin.Origin)
            {
                if (!HadFirstShadowmap)
                {
                    matrix = Matrix4x4.TRS(FloatingOrigin.RealToFake(Position), Quaternion.identity, Vector3.one * (Radius * 2));
                    return;
                }
                else
                {
                    GatherCacheData();
                }
            }

            matrix = cached_Matrix;
        }

        public void SetUpdateToApply(Vector3Int positionVoxel, Bounds volume, ColorBuffer colors)
        {
            // A light destroyed while its job ran gives the buffer back to the pool instead of
            // keeping it.
            if (RenderState == ERenderState.Destroyed)
            {
                // Abort
                colors.ReturnBuffer();
                return;
            }

            updateReadyVolumeData = colors;
            updateReadyVolumeBounds = volume;
            updateReadyPositionVoxel = positionVoxel;
            // The barrier keeps the three writes above from moving after the state change, so
            // whoever sees UpdateReady also sees the data.
            System.Threading.Thread.MemoryBarrier();
            RenderState = ERenderState.UpdateReady;
        }

        public void Recalculate(LightProcessingThread thread)
        {
            // Only Done and UpdateReady requeue; queued, processing or destroyed lights are left
            // alone. A result not yet applied is dropped because it predates this change.
            switch (RenderState)
            {
                case ERenderState.Done:
                    RenderState = ERenderState.QueuedUpdate;
                    thread.Queue(this);
                    break;
                case ERenderState.UpdateReady:
                    // Update finished but not applied, clear updated data and queue again
                    ClearUpdateResult();
                    RenderState = ERenderState.QueuedUpdate;
                    thread.Queue(this);
                    break;
            }
        }

        private void ClearUpdateResult()
        {
            updateReadyVolumeData.ReturnBuffer();
            updateReadyVolumeData = default;
        }

        public void QueueUpdateIfOverlapInternal(LightProcessingThread thread, BoundsRalreDex bounds)
        {
            // Movable lights never react to block changes here.
            if (IsMovable)
                return;

            switch (RenderState)
            {
                case ERenderState.Done:
                    if (worldVolumeBounds.Intersects(bounds))
                    {
                        RenderState = ERenderState.QueuedUpdate;
                        thread.Queue(this);
                    }
                    break;
                case ERenderState.UpdateReady:

                    if (worldVolumeBounds.Intersects(bounds))
                    {
                        // Update finished but not applied, clear updated data and queue again
                        ClearUpdateResult();
                        RenderState = ERenderState.QueuedUpdate;
                        thread.Queue(this);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns 1 when a result waits for upload, 2 when the light should be drawn as is, and 0
        /// otherwise. Drawn movable lights refresh their shader position on every call, since
        /// GatherCacheData only reruns when the origin moves.
        /// </summary>
        public byte RenderPrep()
        {
            switch (RenderState)
            {
                case ERenderState.UpdateReady:
                    return 1;
                default:
                    if (Enabled && HadFirstShadowmap)
                    {
                        // Update movable light positions
                        if (IsMovable)
                        {
                            var pos = FloatingOrigin.RealToFake(Position);
                            prop_LightPositionRange.x = pos.x;
                            prop_LightPositionRange.y = pos.y;
                            prop_LightPositionRange.z = pos.z;
                        }
                        return 2;
                    }
                    break;
            }
            return 0; // Do Nothing
        }

        public bool Render(Texture2DArray array, int index, ref bool arrayDirty, ref int allowUpdateTexture)
        {

            switch (RenderState)
            {
                case ERenderState.UpdateReady:
                    {
                        // allowUpdateTexture is only checked here, not decremented. The upload
                        // writes slice index, sets arrayDirty, adopts the result's bounds and
                        // voxel, and invalidates the cache.
                        if (allowUpdateTexture > 0)
                        {
                            using var nativeArray = updateReadyVolumeData.colors.BorrowNativeArray();
                            array.SetPixelData(nativeArray.Array, 0, index);
                            arrayDirty = true;
                            HadFirstShadowmap = true;

                            volumeBounds = updateReadyVolumeBounds;
                            PositionVoxel = updateReadyPositionVoxel;
                            worldVolumeBounds = BoundsRalreDex.FromCenterExtents(volumeBounds.center + PositionVoxel.Vector, (float3)volumeBounds.extents + 1f);

                            updateReadyVolumeData.ReturnBuffer();
                            updateReadyVolumeData = default;

                            // Recalculate Cache
                            cached_Origin = Vector3Int.invalidPos;
                            RenderState = ERenderState.Done;
                        }
                    }
                    break;
            }

            // Returns whether the light should be drawn this frame.
            if (Enabled && HadFirstShadowmap)
                return true;
            return false;
        }

        public void OnDestroy()
        {
            // Marks the light Destroyed so a job still running returns its buffer in
            // SetUpdateToApply, then returns any result not yet applied.
            RenderState = ERenderState.Destroyed;

            updateReadyVolumeData.ReturnBuffer();
            updateReadyVolumeData = default;
        }
    }

    /// <summary>
    /// Movable lights go to the priority queue. OnLateUpdate fills job slots from index 0 and
    /// relies on OnEndReadOnly having completed and emptied every slot since the previous call.
    /// </summary>
    public class LightProcessingThread : IDisposable
    {
        private Queue<LightInstance> queuedUpdatesPriority = new Queue<LightInstance>(30);
        private Queue<LightInstance> queuedUpdates = new Queue<LightInstance>(30);

        private AmbientJobPrimaryBuffer ambientPrimaryJob;
        private JobHandle? ambientPrimaryJobHandle;
        private float runningSunVisibility = 1f;
        private float runningSkyVisibility = 1f;

        private float lastAmbientBrightness = 1f;
        private float lastTorchStrength = 1f;

        /// <summary>
        /// The ambient probe is evaluated in these five directions to estimate how bright the
        /// surroundings are.
        /// </summary>
        private static readonly Vector3[] AmbientSamples = new Vector3[]
        {
            new Vector3( 0.0f , 1f ,  0.0f) , // Straight up
            new Vector3( 0.6f , 0.6f,  0.6f) , // Top corners of 1m cube
            new Vector3(-0.6f , 0.6f,  0.6f) ,
            new Vector3(-0.6f , 0.6f, -0.6f) ,
            new Vector3( 0.6f , 0.6f, -0.6f) ,
        };
        private static readonly Color[] AmbientSamplesResult = new Color[AmbientSamples.Length];

        public float AmbientBrightness => lastAmbientBrightness;
        public float TorchStrength => lastTorchStrength;

        public (float sunLightVisibility, float skyLightVisibility) RunningLightVisibilities => (runningSunVisibility, runningSkyVisibility);

        public enum EJobIndex
        {
            TraceVisiblesHalf0,
            TraceVisiblesHalf1,
            TraceDirectionHalf0,
            TraceDirectionHalf1,
        }

        public enum EJobType
        {
            AimSky,
            AimSun,
        }

        public LightProcessingThread()
        {
            ambientPrimaryJob = AmbientJobPrimaryBuffer.New();

            const int jobsPerCore = 2;
            var torchLightJobs = SavedVariables.Get.TorchLightJobsPerCore;
            // Slot count is worker threads times the saved per-core setting, but at least 2. For
            // example, 8 workers at 2 per core give 16 slots, and 0 workers still give 2.
            this.updateLightJobs = new PointLightJobBuffer[System.Math.Max(jobsPerCore, JobsUtility.JobWorkerCount * torchLightJobs)];
            this.updateLightJobsHandle = new JobHandle[updateLightJobs.Length];
            this.updateLightJobsInstances = new LightInstance[updateLightJobs.Length];

            for (int i = 0; i < updateLightJobs.Length; i++)
            {
                updateLightJobs[i] = PointLightJobBuffer.New();
            }

            // The colour buffer pool holds two buffers per job slot.
            ColorBuffer.InitializePool(updateLightJobs.Length * 2);
        }

        public void Queue(LightInstance light)
        {
            if (light.IsMovable)
                queuedUpdatesPriority.Enqueue(light);
            else
                queuedUpdates.Enqueue(light);
        }

        private PointLightJobBuffer[] updateLightJobs;
        private JobHandle[] updateLightJobsHandle;
        private LightInstance[] updateLightJobsInstances;

        public void OnEndReadOnly()
        {
            if (ambientPrimaryJobHandle.HasValue)
            {
                ambientPrimaryJobHandle.Value.Complete();
                ambientPrimaryJobHandle = null;

                ApplyAmbientTracingResult();
            }

            // Each occupied slot is completed, its result passed to its light, and the slot freed.
            for (int i = 0; i < updateLightJobsInstances.Length; i++)
            {
                var instance = updateLightJobsInstances[i];
                if (instance != null)
                {
                    updateLightJobsHandle[i].Complete();
                    updateLightJobs[i].ApplyResult(instance);
                    updateLightJobsHandle[i] = default;
                    updateLightJobsInstances[i] = null;
                }
            }
        }

        private float runningSunHitVelocity = 0f;
        private float runningSkyVelocity = 0f;
        /// <summary>
        /// Each job type finishes once per eight frames (a four-phase cycle, alternating types), so
        /// SmoothDamp gets eight frames of delta time.
        /// </summary>
        private const int INTERVAL_FRAME_COUNT = 8; // Every 8th frame

        /// <summary>
        /// Smoothing time when visibility rises, and the longer one used when it falls.
        /// </summary>
        private const float SPEED_ADJUST_UP = 3f;
        private const float SPEED_ADJUST_DOWN = 5f;

        public void OnLateUpdate()
        {
            ScheduleAmbientTracing();

            int jobs = 0;

            // With 16 slots, 12 movable and 20 static lights queued: the first pass takes 8
            // movable, static lights fill the other 8, and the final pass finds no free slot, so 4
            // movable lights wait.
            void SpawnPriorityJobs(int maxJobs)
            {
                while (queuedUpdatesPriority.Count > 0 && jobs < maxJobs)
                    SpawnJob(queuedUpdatesPriority);
            }

            void SpawnJob(Queue<LightInstance> queues)
            {
                var dequeued = queues.Dequeue();
                // Entries no longer in QueuedUpdate, such as destroyed lights, are dropped without
                // taking a slot.
                if (dequeued.RenderState == LightInstance.ERenderState.QueuedUpdate)
                {
                    dequeued.RenderState = LightInstance.ERenderState.ProcessingUpdate;
                    ref var job = ref updateLightJobs[jobs];
                    job.Setup(dequeued);
                    updateLightJobsHandle[jobs] = job.Schedule();
                    updateLightJobsInstances[jobs] = dequeued;
                    jobs++;
                }
            }

            // Reserve half the jobs for priority updates
            SpawnPriorityJobs(updateLightJobs.Length / 2);
            // Then spawn all other non priority stuff
            while (queuedUpdates.Count > 0 && jobs < updateLightJobs.Length)
                SpawnJob(queuedUpdates);

            // Spawn all remaining priority stuff if possible
            if (jobs < updateLightJobs.Length && queuedUpdatesPriority.Count > 0)
                SpawnPriorityJobs(updateLightJobs.Length);

            // Schedule only batches jobs; this call hands them to the workers now.
            JobHandle.ScheduleBatchedJobs();
        }

        private Vector3 GetSunRay(TOD_Sky todSky)
        {
            var ray = todSky.IsDay ? todSky.SunDirection : todSky.MoonDirection;
            // A sun or moon below the horizon is lifted to y = 0.1 before normalizing, so (1,
            // -0.5, 0) traces along about (0.995, 0.0995, 0).
            if (ray.y <= 0)
                ray.y = 0.1f;
            return ray.normalized;
        }

        /// <summary>
        /// Each call advances one phase and schedules the job with a fresh world sampler; JobIndex
        /// holds the phase being run. The last case starts a new cycle with the camera position and
        /// flips the type. An AimSun cycle traces toward the sun or moon, and an AimSky cycle
        /// traces straight up.
        /// </summary>
        private void ScheduleAmbientTracing()
        {
            this.ambientPrimaryJob.SetLightWorld(LightingWorldSampler.New());
            switch (this.ambientPrimaryJob.JobIndex)
            {
                case EJobIndex.TraceVisiblesHalf0:
                    this.ambientPrimaryJob.JobIndex = EJobIndex.TraceVisiblesHalf1;
                    ambientPrimaryJobHandle = this.ambientPrimaryJob.Schedule();
                    break;
                case EJobIndex.TraceVisiblesHalf1:
                    this.ambientPrimaryJob.JobIndex = EJobIndex.TraceDirectionHalf0;
                    ambientPrimaryJobHandle = this.ambientPrimaryJob.Schedule();
                    break;
                case EJobIndex.TraceDirectionHalf0:
                    this.ambientPrimaryJob.JobIndex = EJobIndex.TraceDirectionHalf1;
                    ambientPrimaryJobHandle = this.ambientPrimaryJob.Schedule();
                    break;
                case EJobIndex.TraceDirectionHalf1:
                    this.ambientPrimaryJob.JobIndex = EJobIndex.TraceVisiblesHalf0;
                    ambientPrimaryJob.Position = new Welremex.Vector3Int(PlayerBody.PositionRealCamera);
                    switch (this.ambientPrimaryJob.JobType)
                    {
                        case EJobType.AimSky:
                            this.ambientPrimaryJob.SunDirection = GetSunRay(TOD_Sky.Instance);
                            this.ambientPrimaryJob.JobType = EJobType.AimSun;
                            ambientPrimaryJobHandle = this.ambientPrimaryJob.Schedule();
                            break;
                        case EJobType.AimSun:
                            this.ambientPrimaryJob.SunDirection = Vector3.up;
                            this.ambientPrimaryJob.JobType = EJobType.AimSky;
                            ambientPrimaryJobHandle = this.ambientPrimaryJob.Schedule();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        void ApplyAmbientTracingResult()
        {
            // Only the last phase of a cycle carries a finished result.
            if (this.ambientPrimaryJob.JobIndex != EJobIndex.TraceDirectionHalf1) return;

            var result = this.ambientPrimaryJob.GetContextRef().Result;
            // Maps 0 to 0.8 onto 0 to 1 and treats anything higher as fully visible: 0.6 becomes
            // 0.75, 0.9 becomes 1.
            result = Mathf.Min(0.8f, result) * 1.25f;

            switch (this.ambientPrimaryJob.JobType)
            {
                case EJobType.AimSky:
                    {
                        var factor = (result > runningSkyVisibility) ? SPEED_ADJUST_UP : SPEED_ADJUST_DOWN;
                        runningSkyVisibility = Mathf.SmoothDamp(runningSkyVisibility, result, ref runningSkyVelocity, factor, float.PositiveInfinity, Time.unscaledDeltaTime * INTERVAL_FRAME_COUNT);
                        break;
                    }
                case EJobType.AimSun:
                    {
                        var factor = (result > runningSunVisibility) ? SPEED_ADJUST_UP : SPEED_ADJUST_DOWN;
                        runningSunVisibility = Mathf.SmoothDamp(runningSunVisibility, result, ref runningSunHitVelocity, factor, float.PositiveInfinity, Time.unscaledDeltaTime * INTERVAL_FRAME_COUNT);
                        break;
                    }
                default: throw new ArgumentOutOfRangeException();
            }

            if (Welremex.UI.DevMenu.ShaderFeatures.OverrideAmbient)
            {
                runningSunVisibility = Welremex.UI.DevMenu.ShaderFeatures.OverrideSunVisibility;
                runningSkyVisibility = Welremex.UI.DevMenu.ShaderFeatures.OverrideSkyVisibility;
            }

            var todSky = TOD_Sky.Instance;
            // Direct light: sun visibility times the day/night blend of the light colour's alpha
            // and of the configured intensity.
            float lightIntensity = runningSunVisibility * Mathf.Lerp(todSky.MoonLightColor.a, todSky.SunLightColor.a, todSky.LerpValue) * Mathf.Lerp(todSky.Night.LightIntensity, todSky.Day.LightIntensity, todSky.LerpValue);
            // Leans 20% toward sky visibility when direct light is stronger and 80% otherwise. For
            // example, light 1 and sky 0.5 give 0.9, and light 0.2 and sky 0.6 give 0.52.
            var ambientIntensity = Mathf.Lerp(lightIntensity, runningSkyVisibility, (lightIntensity > runningSkyVisibility) ? 0.2f : 0.8f);
            var ambientMultiplier = Mathf.Lerp(todSky.Night.AmbientMultiplier, todSky.Day.AmbientMultiplier, todSky.LerpValue);
            ambientIntensity *= ambientMultiplier;
            var ambientSaturation = todSky.Ambient.Saturation;
            {        
                var sh = todSky.RenderToSphericalHarmonics(ambientIntensity, ambientSaturation);
                RenderSettings.ambientProbe = sh;

                sh.Evaluate(AmbientSamples, AmbientSamplesResult);

                var sum = AmbientSamplesResult[0];
                for (int i = 1; i < AmbientSamplesResult.Length; i++)
                    sum += AmbientSamplesResult[i];

                // Luminance of the summed samples with standard RGB weights. Multiplying by 5 and
                // dividing by the five samples leaves the sum's luminance, clamped to 0 to 1.
                lastAmbientBrightness = System.Math.Clamp((5f * (0.2126f * sum.r + 0.7152f * sum.g + 0.0722f * sum.b)) / AmbientSamples.Length, 0, 1);
                
                var ambientMul = ambientIntensity;
                // Torches weaken as ambient brightness rises, scaled by the changed dimming
                // strength when set. For example, brightness 0.6 at strength 0.5 gives 0.7.
                lastTorchStrength = 1f - lastAmbientBrightness * (SavedVariables.Get.TorchDimmingEffectStrengthChanged ?? SavedVariables.Get.TorchDimmingEffectStrength);
                if (Welremex.UI.DevMenu.ShaderFeatures.OverrideTorchStrength)
                    lastTorchStrength = Welremex.UI.DevMenu.ShaderFeatures.OverrideTorchStrengthValue;

                Shader.SetGlobalFloat("_PipTorchStrength", lastTorchStrength);

                var ambientLightAdjusted = TOD_Util.AdjustRGB(todSky.AmbientColor, ambientMul, ambientSaturation);
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Skybox;
                RenderSettings.ambientLight = ambientLightAdjusted;
                RenderSettings.ambientIntensity = ambientMul;
            }
        }

        public void Dispose()
        {
            // Handles are completed before their buffers are disposed, and the ambient job
            // likewise.
            foreach (var handle in updateLightJobsHandle)
                handle.Complete();
            foreach (var job in updateLightJobs)
                job.Dispose();

            if (ambientPrimaryJobHandle.HasValue)
            {
                ambientPrimaryJobHandle.Value.Complete();
                ambientPrimaryJobHandle = null;
            }
            ambientPrimaryJob.Dispose();
        }
    }
}
