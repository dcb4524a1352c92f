/*
 * Keeps the light sources spawned by blocks that carry "torches" custom data, filed in per-region
 * lists, and drives their recalculation and rendering each frame. Item actions registered in the
 * constructor create and destroy LightInstance objects as blocks are placed and removed. Each
 * instance goes into a sorted list found through a dictionary from region coordinate to list ID.
 * Block changes that alter lighting transparency, and chunk loads, become bounding boxes that the
 * Burst job MatchLightDirtyingToAreas matches to region lists; each light in a matched list is
 * asked to queue an update if it overlaps. At the start of each read-only phase the queued block
 * changes are processed, then the processing thread and the nested RenderingManager run, the
 * latter preparing visibility in parallel and recording far, close and water light draws into
 * camera command buffers.
 */
using Welremex;
using Welremex.Collections.Native;
using Welremex.Jobs;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3Int = Welremex.Vector3Int;
using BoundsRalreDex = Welremex.BoundsPip;

namespace Lighting
{
    /// <summary>
    /// Owns every light instance in the world: static block lights live in region lists, movable
    /// ones in a plain list, and both kinds are also registered with renderManager, which does the
    /// drawing. Dispose must be called to release the native containers, the processing thread and
    /// the render resources.
    /// </summary>
    public class LightingManager
    {
        /// <summary>
        /// Mod loader hooks that forward world events to the current world's LightingManager, found
        /// through GameManager.WorldContext each call rather than held as a field.
        /// </summary>
        private class Callbacks : ModLoaderInterfaces.IOnEndReadOnly, ModLoaderInterfaces.IOnBlockChange, ModLoaderInterfaces.IOnStartReadOnly, ModLoaderInterfaces.IModCallbackConsumer
        {
            /// <summary>
            /// Only block changes that alter lighting transparency reach the dirtying queue; the
            /// position is queued, not processed here, and is handled later in OnStartReadOnly.
            /// </summary>
            public void OnBlockChange(World.Callbacks.BlockChangeData data)
            {
                var w = GameManager.WorldContext.World;

                var light = w.LightingManager;

                if (!light.ShouldUpdateTorchOnBlockChange(data.TypeOld, data.TypeNew))
                {
                    return;
                }

                light.QueueDirtyingNearPoint(data.Position);
            }
            public void OnEndReadOnly()
            {
                GameManager.WorldContext.World?.LightingManager.OnEndReadOnly();
            }

            /// <summary>
            /// Start of the read-only phase is when queued dirtying, the processing thread and
            /// rendering all run for the frame.
            /// </summary>
            public void OnStartReadOnly()
            {
                GameManager.WorldContext.World?.LightingManager.OnStartReadOnly();
            }
        }

        /// <summary>
        /// Block positions queued by QueueDirtyingNearPoint since the last
        /// ProcessLightDirtyingUpdates; the list is handed to the dirtying job by value and cleared
        /// only after the results have been applied.
        /// </summary>
        private UnsafeNativeList<int3, UnsafePersistentAllocator> lightDirtyingUpdates = 
            new UnsafeNativeList<Unity.Mathematics.int3, UnsafePersistentAllocator>(128);
        /// <summary>
        /// Cache of light settings per block type, created on first OnAddedBlock; only types whose
        /// settings could be built are stored, so a type without settings is looked up again on
        /// every placement.
        /// </summary>
        private Dictionary<ushort, IBlockTypeLightSettings> lightSettingsByType;

        public (float sun, float sky) RunningLightVisibilities { get { return processThread.RunningLightVisibilities; } }

        /// <summary>
        /// Maps a region coordinate (from ToQuarterRegion, and from a shift by 6 in the dirtying
        /// job) to an index in lightInstanceListByIDs. An entry exists only while its list holds at
        /// least one instance, because OnRemovedBlock drops it when the list empties.
        /// </summary>
        private UnsafeNativeDictionary<int3, int, UnsafeInt3Hasher, UnsafePersistentAllocator> 
            lightInstanceListIDsByPosition = new(50);

        /// <summary>
        /// Region lists indexed by list ID, each sorted by block position; removed lists leave a
        /// null slot that GetFreeListID hands out again, so readers that walk this list skip nulls.
        /// </summary>
        private List<Welremex.Collections.SortedList<Welremex.Vector3Int, LightInstance>> lightInstanceListByIDs = new(50);

        /// <summary>
        /// Lights that are not tied to a block; they are kept out of the region lists, so only
        /// QueueDirtyingNearPoint recalculates them.
        /// </summary>
        private List<LightInstance> lightInstancesMovable = new();

        private RenderingManager renderManager;
        private LightProcessingThread processThread;
        public LightProcessingThread ProcessThread
        {
            get
            {
                return processThread;
            }
        }

        /// <summary>
        /// Read by RenderingManager through the current world's LightingManager; when false,
        /// texture updates still run but no light draws are recorded.
        /// </summary>
        public bool DoRenderTorches = true;

        public LightingManager()
        {
            processThread = new LightProcessingThread();

            renderManager = new RenderingManager();

            //could be worth to make it a tag, but this should be reasonably fast still
            foreach (var v in ItemTypes._TypeByUShort.Values)
            {
                if (v.CustomDataNode == null)
                {
                    continue;
                }

                if (!v.CustomDataNode.ContainsKey("torches"))
                {
                    continue;
                }

                // Each item type whose custom data has a "torches" key gets add and remove
                // callbacks, so placing or removing that block spawns or destroys its light.
                ItemTypesClient.RegisterItemAction(v.ItemIndex, new ItemTypesClient.ItemAction(OnAddedBlock, OnRemovedBlock));
            }
        }

        /// <summary>
        /// Movable lights go to both the movable list, for recalculation near dirtied blocks, and
        /// the renderer; RemoveMovable must undo both.
        /// </summary>
        public void RegisterMovable(LightInstance instance)
        {
            lightInstancesMovable.Add(instance);
            renderManager.Add(instance);
        }

        public void RemoveMovable(LightInstance instance)
        {
            lightInstancesMovable.Remove(instance);
            renderManager.Remove(instance);
        }

        /// <summary>
        /// A change matters only when the transparency entry differs, for example replacing one
        /// block with another of the same transparency queues nothing.
        /// </summary>
        public bool ShouldUpdateTorchOnBlockChange(ushort oldType, ushort newType)
        {
            return ItemTypesClient.NativeLightingTransparency[oldType] != ItemTypesClient.NativeLightingTransparency[newType];
        }

        public void OnEndReadOnly()
        {
            processThread.OnEndReadOnly();
        }

        /// <summary>
        /// Dirtying is applied first so the processing thread sees the updates queued from this
        /// frame's block changes before its late update, and rendering comes last.
        /// </summary>
        public void OnStartReadOnly()
        {
            ProcessLightDirtyingUpdates();

            processThread.OnLateUpdate();

            renderManager.OnLateUpdate();
        }

        /// <summary>
        /// Forces every light in the region lists to recalculate; movable lights are not in those
        /// lists and are not touched.
        /// </summary>
        public void RecalculateAll()
        {
            for(int i = 0; i < lightInstanceListByIDs.Count; i++)
            {
                var list = lightInstanceListByIDs[i];
                if(list == null)
                {
                    continue;
                }
                for (int j = 0; j < list.Count; j++)
                {
                    list.GetValueAtIndex(j).Recalculate(processThread);
                }
            }
        }

        /// <summary>
        /// Appends to instancesFound every region-list light whose position lies within range of
        /// position and returns how many were added, leaving earlier entries alone. The integer box
        /// around the sphere is converted to region coordinates and every region in it is scanned.
        /// For example position (10,0,0) with range 3 gives the box (7,-3,-3) to (13,3,3) before
        /// conversion.
        /// </summary>
        public int GetSourcesInSphereRange(Vector3 position, float range, List<LightInstance> instancesFound)
        {
            Welremex.Vector3Int lowerBound;
            lowerBound.x = Mathf.FloorToInt(position.x - range);
            lowerBound.y = Mathf.FloorToInt(position.y - range);
            lowerBound.z = Mathf.FloorToInt(position.z - range);

            Welremex.Vector3Int upperBound;
            upperBound.x = Mathf.CeilToInt(position.x + range);
            upperBound.y = Mathf.CeilToInt(position.y + range);
            upperBound.z = Mathf.CeilToInt(position.z + range);

            // Both corners are converted separately, so the loops below cover every region the box
            // touches, inclusive on both ends.
            lowerBound = lowerBound.ToQuarterRegion();
            upperBound = upperBound.ToQuarterRegion();

            float rangeSqr = range * range;

            int countBefore = instancesFound.Count;
            for (int x = lowerBound.x; x <= upperBound.x; x++)
            {
                for (int y = lowerBound.y; y <= upperBound.y; y++)
                {
                    for (int z = lowerBound.z; z <= upperBound.z; z++)
                    {
                        Vector3Int quarter = new Vector3Int(x, y, z);
                        int listID;
                        if (this.lightInstanceListIDsByPosition.TryGetValue((int3)quarter, out listID))
                        {
                            var list = this.lightInstanceListByIDs[listID];
                            for (int i = 0; i < list.Count; i++)
                            {
                                ref var instance = ref list.GetValueAtIndexRef(i);
                                Vector3 diff = instance.Position - position;
                                // Comparing squared lengths keeps the test exact at the boundary
                                // without a square root; a light at exactly range is included.
                                if (diff.sqrMagnitude <= rangeSqr)
                                {
                                    instancesFound.Add(instance);
                                }
                            }
                        }
                    }
                }
            }
            // Count difference rather than a fresh count, because the caller's list may already
            // hold entries.
            return instancesFound.Count - countBefore;
        }

        /// <summary>
        /// Block lights are updated later through the queued position, while movable lights are
        /// recalculated at once because the dirtying job only searches the region lists.
        /// </summary>
        public void QueueDirtyingNearPoint(Vector3Int posInt)
        {
            lightDirtyingUpdates.PrepareAdd() = (int3)posInt;

            foreach(var m in lightInstancesMovable)
            {
                var lightBlock = m.GetDesiredPositionVoxel();
                // The offset is taken between each movable light's desired voxel and the changed
                // block; only those whose MinPartAbs value is below 17 are recalculated.
                var diff = (lightBlock - posInt).MinPartAbs;

                if(diff < 17)
                {
                    m.Recalculate(processThread);
                }
            }
        }

        /// <summary>
        /// Builds, but does not schedule, a chunk-mode dirtying job over the received chunks; the
        /// caller runs it and must pass it to EndChunkLoadUpdateJob, which applies the results and
        /// disposes it.
        /// </summary>
        public MatchLightDirtyingToAreas StartChunkLoadUpdateJob(UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator> receivedChunksPointers, UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill)
        {
            return MatchLightDirtyingToAreas.New(receivedChunksPointers, chunksToFill, lightInstanceListIDsByPosition);
        }

        /// <summary>
        /// Applies chunk-load results the same way ProcessLightDirtyingUpdates does: each result
        /// names a region list and the chunk bounds, and every light in that list checks the bounds
        /// for overlap.
        /// </summary>
        public void EndChunkLoadUpdateJob(MatchLightDirtyingToAreas job)
        {
            var results = job.GetResults();
            // The results list is created only when some chunk touched a region with lights, so a
            // run with no matches leaves it unallocated and nothing is applied.
            if (results.IsAllocated)
            {
                for(int i = 0; i < results.Count; i++)
                {
                    ref var result = ref results.GetRef(i);
                    var list = this.lightInstanceListByIDs[result.ListID];
                    for(int j = 0; j < list.Count; j++)
                    {
                        list.GetValueAtIndex(j).QueueUpdateIfOverlapInternal(processThread, result.Bounds);
                    }
                }
                results.Dispose();
            }
            job.Dispose();
        }

        /// <summary>
        /// One match between a dirtied box and a region list; a single update that touches several
        /// regions yields one result per region, each with the same bounds.
        /// </summary>
        public struct LightDirtyingUpdateResult
        {
            public BoundsRalreDex Bounds;
            public int ListID;
        }

        /// <summary>
        /// Parallel job with two modes: block mode turns each queued block position into a
        /// one-voxel box, chunk mode turns each received chunk into a 16-voxel box. Each box is
        /// widened by MAX_SUPPORTED_RANGE, mapped to regions, and every region that has a list
        /// produces a result.
        /// </summary>
        [Unity.Burst.BurstCompile]
        public struct MatchLightDirtyingToAreas : IJobParallelFor, IDisposable
        {
            /// <summary>
            /// All job state sits behind one reference so every parallel Execute call shares the
            /// same results list and spin lock instead of working on copies.
            /// </summary>
            UnsafeReference<Data, UnsafeTempJobAllocator> DataArray;

            /// <summary>
            /// Block-mode constructor; the chunk fields are left at their cleared defaults.
            /// </summary>
            public static MatchLightDirtyingToAreas New(
                    UnsafeNativeList<int3, UnsafePersistentAllocator> lightDirtyingUpdates,
                    UnsafeNativeDictionary<int3, int, UnsafeInt3Hasher, UnsafePersistentAllocator> lightInstanceListIDsByPosition
                )
            {
                var job = new MatchLightDirtyingToAreas();


                // Clearing the memory leaves the results list unallocated and the unused mode's
                // fields at their defaults; Execute chooses its mode from whether
                // lightBlockDirtyingUpdates is allocated.
                job.DataArray = new UnsafeReference<Data, UnsafeTempJobAllocator>(NativeArrayOptions.ClearMemory);
                ref var data = ref job.DataArray.GetRef();

                data.lightBlockDirtyingUpdates = lightDirtyingUpdates;
                data.lightInstanceListIDsByPosition = lightInstanceListIDsByPosition;

                return job;
            }

            /// <summary>
            /// Chunk-mode constructor; lightBlockDirtyingUpdates is never set here, which is what
            /// sends Execute into its chunk branch. Index k is used in both receivedChunksPointers
            /// and chunksToFill, so they must line up entry for entry.
            /// </summary>
            public static MatchLightDirtyingToAreas New(
                    UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator> receivedChunksPointers,
                    UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill,
                    UnsafeNativeDictionary<int3, int, UnsafeInt3Hasher, UnsafePersistentAllocator> lightInstanceListIDsByPosition
                )
            {
                var job = new MatchLightDirtyingToAreas();

                job.DataArray = new UnsafeReference<Data, UnsafeTempJobAllocator>(NativeArrayOptions.ClearMemory);
                ref var data = ref job.DataArray.GetRef();

                data.receivedChunksPointers = receivedChunksPointers;
                data.chunksToFill = chunksToFill;
                data.lightInstanceListIDsByPosition = lightInstanceListIDsByPosition;
                return job;
            }

            /// <summary>
            /// Returns the shared results list by value; the caller owns it and disposes it
            /// separately from the job.
            /// </summary>
            public UnsafeNativeList<LightDirtyingUpdateResult, UnsafeTempJobAllocator> GetResults()
            {
                return DataArray.GetRef().lightDirtyingUpdateResults;
            }


            public struct Data
            {
                public UnsafeNativeList<int3, UnsafePersistentAllocator> lightBlockDirtyingUpdates;
                public UnsafeNativeArray<IntPtr, UnsafeTempJobAllocator> receivedChunksPointers;
                public UnsafeNativeList<ChunkManager.QueuedPacket, UnsafePersistentAllocator> chunksToFill;
                /// <summary>
                /// Guards both the lazy creation of lightDirtyingUpdateResults and each append,
                /// since Execute runs on several workers at once.
                /// </summary>
                public UnsafeNativeSpinLock resultsLock;
                public UnsafeNativeDictionary<int3, int, UnsafeInt3Hasher, UnsafePersistentAllocator> lightInstanceListIDsByPosition;
                public UnsafeNativeList<LightDirtyingUpdateResult, UnsafeTempJobAllocator> lightDirtyingUpdateResults;
            }

            public void Dispose()
            {
                DataArray.Dispose();
            }

            /// <summary>
            /// k indexes the queued block positions in block mode or the received chunks in chunk
            /// mode; the job length must match that collection's count.
            /// </summary>
            public void Execute(int k)
            {
                ref var data = ref DataArray.GetRef();

                ref var lightInstanceListIDsByPosition = ref data.lightInstanceListIDsByPosition;
                ref var results = ref data.lightDirtyingUpdateResults;
                BoundsRalreDex bounds;
                if(data.lightBlockDirtyingUpdates.IsAllocated)
                {
                    var blockDirtying = data.lightBlockDirtyingUpdates[k];
                    // A block at integer position p covers p-0.5 to p+0.5 in this voxel space, so
                    // the box is exactly one voxel.
                    bounds.Min = (float3)blockDirtying - new float3(0.5f);
                    bounds.Max = (float3)blockDirtying + new float3(0.5f);
                } else
                {
                    // A zero pointer marks a chunk that was not received, which contributes no
                    // dirtying.
                    if (data.receivedChunksPointers[k] == IntPtr.Zero)
                    {
                        return;
                    }
                    var chunk = (int3)data.chunksToFill.GetRef(k).Decoded.Chunk;
                    bounds.Min = (float3)chunk - new float3(0.5f);//move to voxel space
                    // The chunk coordinate is its lowest voxel, so the box spans 16 voxels from
                    // chunk-0.5 to chunk+15.5.
                    bounds.Max = (float3)chunk + new float3(15.5f);//move to voxel space
                }

                // The box is grown by the maximum light range and divided into 64-unit regions
                // with an arithmetic shift, which rounds negative values down. For block
                // (100,5,-3): min 99.5,4.5,-3.5 minus 16 floors to (83,-12,-20) and shifts to
                // (1,-1,-1); max 100.5,5.5,-2.5 plus 16 ceils to (117,22,13) and shifts to
                // (1,0,0), so four regions are checked.
                int3 lowerBound = math.int3(math.floor(bounds.Min - new float3(MAX_SUPPORTED_RANGE))) >> 6;
                int3 upperBound = math.int3(math.ceil(bounds.Max + new float3(MAX_SUPPORTED_RANGE))) >> 6;

                // Fast path for a box that stays inside one region, for example block (32,32,32)
                // gives 15 and 49, both shifting to 0, so one lookup and no loop.
                if(math.all(lowerBound == upperBound))
                {
                    if (lightInstanceListIDsByPosition.TryGetValue(lowerBound, out var listID))
                    {
                        data.resultsLock.Enter();

                        try
                        {
                            // Allocated on first match under the lock, so a job with no matches
                            // never creates the list.
                            if (!results.IsAllocated)
                            {
                                results = new UnsafeNativeList<LightDirtyingUpdateResult, UnsafeTempJobAllocator>(128);
                            }

                            ref var result = ref results.PrepareAdd();
                            result.Bounds = bounds;
                            result.ListID = listID;
                        } finally
                        {
                            data.resultsLock.Exit();
                        }
                    }
                    return;
                }

                // Every region in the inclusive range is looked up; regions without a list are
                // skipped, and each hit adds its own result.
                for (int x = lowerBound.x; x <= upperBound.x; x++)
                {
                    for (int y = lowerBound.y; y <= upperBound.y; y++)
                    {
                        for (int z = lowerBound.z; z <= upperBound.z; z++)
                        {
                            int3 quarter = math.int3(x, y, z);
                            if (lightInstanceListIDsByPosition.TryGetValue(quarter, out var listID))
                            {
                                data.resultsLock.Enter();

                                try
                                {
                                    if (!results.IsAllocated)
                                    {
                                        results = new UnsafeNativeList<LightDirtyingUpdateResult, UnsafeTempJobAllocator>(128);
                                    }

                                    ref var result = ref results.PrepareAdd();
                                    result.Bounds = bounds;
                                    result.ListID = listID;
                                }
                                finally
                                {
                                    data.resultsLock.Exit();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the block-mode job synchronously over all queued positions, then asks each light in
        /// every matched region list to update if it overlaps the matched box. Returns early when
        /// nothing is queued so no job or result list is created.
        /// </summary>
        private void ProcessLightDirtyingUpdates()
        {
            if(lightDirtyingUpdates.Count == 0)
            {
                return;
            }

            var job = MatchLightDirtyingToAreas.New(this.lightDirtyingUpdates, lightInstanceListIDsByPosition);

            // Run executes on the calling thread, so the results are complete when it returns.
            job.Run(this.lightDirtyingUpdates.Count);

            var results = job.GetResults();

            // Disposing the job releases only its shared data holder; the results list is read
            // after this and released at the end of this method.
            job.Dispose();

            for (int i = 0; i < results.Count; i++)
            {
                ref var result = ref results.GetRef(i);
                var list = this.lightInstanceListByIDs[result.ListID];
                for (int j = 0; j < list.Count; j++)
                {
                    list.GetValueAtIndex(j).QueueUpdateIfOverlapInternal(processThread, result.Bounds);
                }
            }
            if(results.IsAllocated)
            {
                results.Dispose();
            }
            

            // Cleared only after the results are applied, so positions queued before this call are
            // all handled in this pass.
            lightDirtyingUpdates.Clear();
        }
        
        /// <summary>
        /// Reuses the lowest null slot left by OnRemovedBlock before growing the list; a new slot
        /// is added as null and the caller fills it.
        /// </summary>
        private int GetFreeListID()
        {
            for(int i = 0; i < lightInstanceListByIDs.Count; i++)
            {
                if(lightInstanceListByIDs[i] == null)
                {
                    return i;
                }
            }
            lightInstanceListByIDs.Add(null);
            return lightInstanceListByIDs.Count - 1;
        }

        
        /// <summary>
        /// Largest light reach, in voxels, the dirtying job allows for when widening a changed box
        /// before looking up regions; lights reaching farther than this may miss updates from
        /// nearby changes.
        /// </summary>
        public const int MAX_SUPPORTED_RANGE = 16;

        /// <summary>
        /// Spawns the light for a newly placed block, registers it for audio and rendering, files
        /// it in its region's sorted list, creating the list and its ID when the region has none,
        /// and starts its first recalculation.
        /// </summary>
        public void OnAddedBlock(Vector3Int position, ushort type)
        {
            if (lightSettingsByType == null)
            {
                lightSettingsByType = new Dictionary<ushort, IBlockTypeLightSettings>();
            }

            // On a cache miss the local CreateSettings fills settings through the captured
            // variable.
            if (!lightSettingsByType.TryGetValue(type, out var settings))
            {
                // Get the settings
                CreateSettings();
                // No settings means the type is not a supported light; nothing is cached, so the
                // same check runs again on the next placement of this type.
                if (settings == null)
                    return;

                // Register the settings so they can be returned next time
                this.lightSettingsByType[type] = settings;
            }

            // Spawns the torch (or however this light source works)
            LightInstance instance = settings.Spawn(position);

            // Register audio stuff and what-not
            RegisterInstance(instance);

            // Lights are grouped by region so dirtying and range queries only visit nearby lists.
            Vector3Int listPos = position.ToQuarterRegion();
            Welremex.Collections.SortedList<Vector3Int, LightInstance> list;
            int listID;
            if (lightInstanceListIDsByPosition.TryGetValue((int3)listPos, out listID))
            {
                list = lightInstanceListByIDs[listID];
            } else
            {
                list = new Welremex.Collections.SortedList<Vector3Int, LightInstance>(10);
                // The ID is taken before the dictionary insert so the dictionary never points at
                // an empty slot.
                listID = GetFreeListID();

                lightInstanceListByIDs[listID] = list;
                lightInstanceListIDsByPosition.Insert((int3)listPos, listID);
            }
            
            list.Add(position, instance);

            // Recalculate is called after the instance is in its list, so dirtying queued during
            // the calculation can find it.
            instance.Recalculate(processThread);

            // Only "torches" data that contains a "merged" key yields settings; any other layout
            // leaves settings null and the block spawns no light.
            void CreateSettings()
            {
                var customData = ItemTypes.GetType((ushort)type).CustomDataNode;
                if (customData == null || !customData.TryGetValue("torches", out customData))
                    return; // Not a torch
                
                if (customData.ContainsKey("merged"))
                {
                    settings = new BlockTypeLightSettingsMerged(customData);
                    return;
                }
            }

            // Audio is keyed by position, matching the position-based AudioManager.RemoveTorch
            // call in OnRemovedBlock.
            void RegisterInstance(LightInstance instance)
            {
                if (instance == null)
                    return;
                AudioManager.AddTorch(instance.Position, instance.Volume);
                this.renderManager.Add(instance);
            }
        }

        /// <summary>
        /// Undoes OnAddedBlock for the block at position: stops its audio, destroys the instance,
        /// removes it from the renderer and its region list. A position with no region list or no
        /// entry is ignored.
        /// </summary>
        public void OnRemovedBlock(Vector3Int position, ushort type)
        {
            Vector3Int listPos = position.ToQuarterRegion();
            if (this.lightInstanceListIDsByPosition.TryGetValue((int3)listPos, out var listID))
            {
                var list = this.lightInstanceListByIDs[listID];
                if (list.Contains(position, out var indexInList))
                {
                    var instance = list.GetValueAtIndex(indexInList);
                    AudioManager.RemoveTorch(instance.Position);
                    instance.OnDestroy();
                    this.renderManager.Remove(instance);

                    // The sorted index from Contains is removed directly, avoiding a second
                    // search.
                    list.RemoveAt(indexInList, 1);

                    // An empty list gives up both its region entry and its ID slot, keeping the
                    // rule that a region entry exists only for a non-empty list.
                    if (list.Count == 0)
                    {
                        this.lightInstanceListIDsByPosition.Remove((int3)listPos);
                        this.lightInstanceListByIDs[listID] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Teardown order: the dirtying queue and processing thread first, then each block light is
        /// destroyed and removed from the renderer before the renderer itself is disposed, followed
        /// by the cached light settings and the region containers.
        /// </summary>
        public void Dispose()
        {
            lightDirtyingUpdates.Dispose();

            processThread.Dispose();
            processThread = null;

            foreach (var list in this.lightInstanceListByIDs)
            {
                if (list == null)
                {
                    continue;
                }
                foreach(var kvp in list)
                {
                    var instance = kvp.Value;
                    instance.OnDestroy();
                    renderManager.Remove(instance);
                }
            }

            renderManager.Dispose();
            renderManager = null;

            // The water camera's lights buffer receives draws from RenderingManager, so it is
            // disposed together with the lighting.
            Camera.main.GetComponent<WaterCamera>().Dispose();

            if (lightSettingsByType != null)
            {
                foreach (var v in lightSettingsByType.Values)
                {
                    v.Dispose();
                }
            }

            lightSettingsByType = null;

            lightInstanceListByIDs = null;
            lightInstanceListIDsByPosition.Dispose();
        }

        /// <summary>
        /// Packs lights into LightList buckets of up to PER_LIST_MAX, each with its own shadow
        /// texture array and materials, and records their draws each frame into two camera command
        /// buffers and the water camera's lights buffer. Per-frame scratch arrays for the far and
        /// close passes are static and shared by all lists.
        /// </summary>
        private class RenderingManager : IDisposable
        {
            /// <summary>
            /// Slots per LightList; this also sizes each list's texture array depth and the static
            /// far-pass arrays, so a list's far pass never exceeds them.
            /// </summary>
            const int PER_LIST_MAX = 32;

            private List<LightList> lightLists = new List<LightList>();

            private UnityEngine.Material lightMaterialClose;
            private UnityEngine.Material waterLightMaterialClose;
            private UnityEngine.Material lightMaterialFar;
            private UnityEngine.Material waterLightMaterialFar;

            private UnityEngine.Mesh lightMesh;
            private UnityEngine.Camera thisCamera;

            private CommandBuffer emissiveDrawsBuffer;
            private CommandBuffer lightDrawsBuffer;
            private bool isDiposed;
            /// <summary>
            /// Six camera frustum planes, refilled each frame before the prepare job reads them.
            /// </summary>
            private UnsafeNativeArray<UnityEngine.Plane, UnsafePersistentAllocator> Frustum;

            public delegate void LightListPrepareDelegate(int listIndex, Vector3 playerPos);
            /// <summary>
            /// The prepare job calls back into this managed instance through a function pointer
            /// wrapper, which must be disposed with the manager.
            /// </summary>
            private FunctionPointerHelper<LightListPrepareDelegate> LightListPrepareMethodPointer;

            public RenderingManager()
            {
                Frustum = new UnsafeNativeArray<UnityEngine.Plane, UnsafePersistentAllocator>(6, NativeArrayOptions.UninitializedMemory);
                LightListPrepareMethodPointer = new FunctionPointerHelper<LightListPrepareDelegate>(LightListPrepare);
                lightMesh = GameManager.Instance.LightMesh;
                thisCamera = Camera.main;
                lightMaterialClose = GameManager.Instance.LightMaterialClose;
                waterLightMaterialClose = GameManager.Instance.WaterLightMaterialClose;
                lightMaterialFar = GameManager.Instance.LightMaterialFar;
                waterLightMaterialFar = GameManager.Instance.WaterLightMaterialFar;

                // The static close-pass arrays and textures are created the first time any
                // RenderingManager is built, and rebuilt when closepass_max has changed since. They
                // are sized with closepass_max as it was at that time.
                LightList.closepass_max = SavedVariables.Get.TorchClosePassOptimizationCount;

                // A size mismatch is detected through the close-pass matrix array, so
                // closepass_textures and every close-pass array are rebuilt together to stay the
                // same length.
                if (LightList.closepass_textures == null || LightList.closepass_matrices.Length != LightList.closepass_max)
                {
                    if (LightList.closepass_textures != null)
                    {
                        UnityEngine.Object.Destroy(LightList.closepass_textures);
                        UnityEngine.Object.Destroy(LightList.water_closepass_textures);
                    }
                    LightList.farpass_propblock = new MaterialPropertyBlock();
                    LightList.farpass_matrices = new Matrix4x4[PER_LIST_MAX];
                    LightList.farpass_pipLightColors = new Vector4[PER_LIST_MAX];
                    LightList.farpass_pipLightIndices = new float[PER_LIST_MAX];
                    LightList.farpass_pipLightPositionRanges = new Vector4[PER_LIST_MAX];
                    LightList.farpass_pipLightVoxelPositions = new Vector4[PER_LIST_MAX];

                    LightList.water_farpass_propblock = new MaterialPropertyBlock();
                    LightList.water_farpass_matrices = new Matrix4x4[PER_LIST_MAX];
                    LightList.water_farpass_pipLightColors = new Vector4[PER_LIST_MAX];
                    LightList.water_farpass_pipLightIndices = new float[PER_LIST_MAX];
                    LightList.water_farpass_pipLightPositionRanges = new Vector4[PER_LIST_MAX];
                    LightList.water_farpass_pipLightVoxelPositions = new Vector4[PER_LIST_MAX];

                    // Each slice is 1024 by PER_LIST_MAX texels, one slice per close-pass slot,
                    // holding copies of lights' shadow slices made during Render.
                    LightList.closepass_textures = new Texture2DArray(1024, PER_LIST_MAX, LightList.closepass_max, TextureFormat.RGB24, false, true);
                    LightList.closepass_textures.name = "LightListClose";
                    LightList.closepass_textures.hideFlags = HideFlags.DontSave;
                    LightList.closepass_textures.filterMode = FilterMode.Bilinear;
                    LightList.closepass_textures.wrapMode = TextureWrapMode.Clamp;
                    LightList.closepass_textures.anisoLevel = 1;

                    LightList.closepass_propblock = new MaterialPropertyBlock();
                    LightList.closepass_matrices = new Matrix4x4[LightList.closepass_max];
                    LightList.closepass_voxelpos = new Vector4[LightList.closepass_max];
                    LightList.closepass_indices = new float[LightList.closepass_max];
                    LightList.closepass_colors = new Vector4[LightList.closepass_max];
                    LightList.closepass_positionranges = new Vector4[LightList.closepass_max];

                    LightList.water_closepass_textures = new Texture2DArray(1024, PER_LIST_MAX, LightList.closepass_max, TextureFormat.RGB24, false, true);
                    LightList.water_closepass_textures.name = "WaterLightListClose";
                    LightList.water_closepass_textures.hideFlags = HideFlags.DontSave;
                    LightList.water_closepass_textures.filterMode = FilterMode.Bilinear;
                    LightList.water_closepass_textures.wrapMode = TextureWrapMode.Clamp;
                    LightList.water_closepass_textures.anisoLevel = 1;

                    LightList.water_closepass_propblock = new MaterialPropertyBlock();
                    LightList.water_closepass_matrices = new Matrix4x4[LightList.closepass_max];
                    LightList.water_closepass_voxelpos = new Vector4[LightList.closepass_max];
                    LightList.water_closepass_indices = new float[LightList.closepass_max];
                    LightList.water_closepass_colors = new Vector4[LightList.closepass_max];
                    LightList.water_closepass_positionranges = new Vector4[LightList.closepass_max];
                }
            }
            /// <summary>
            /// Target of the function pointer; each job index prepares one whole LightList.
            /// </summary>
            void LightListPrepare(int index, Vector3 playerPos)
            {
                this.lightLists[index].RenderPrepare(Frustum, playerPos);
            }

            /// <summary>
            /// Runs RenderPrepare for each LightList in parallel, one index per list, while the
            /// main thread sets up the command buffers.
            /// </summary>
            private struct LightListPrepareJob : IJobParallelFor
            {
                public Vector3 PlayerPos;

                public FunctionPointerPip<LightListPrepareDelegate> JobPointer;
                public void Execute(int index)
                {
                    JobPointer.GetDelegate()(index, PlayerPos);
                }
            }

            /// <summary>
            /// Per-frame render setup: finds the camera, tears down the buffers when nothing needs
            /// drawing, otherwise prepares visibility in parallel, rebuilds the draw buffers, lets
            /// each list record its draws, flushes leftover close-pass batches, and lets banners
            /// and filled areas add emissive draws.
            /// </summary>
            public void OnLateUpdate()
            {
                if (thisCamera == null)
                {
                    thisCamera = Camera.main;

                    //everything is null, if theres still no camera, its null
                    if (thisCamera == null)
                    {
                        return;
                    }
                }

                // With no lights and no banners to draw, both buffers are detached and dropped;
                // they are recreated the next time something needs drawing.
                if (lightLists.Count == 0 && !Client.Rendering.BannerRenderer.ShouldRender)
                {
                    if (emissiveDrawsBuffer != null)
                    {
                        thisCamera.RemoveCommandBuffer(CameraEvent.BeforeFinalPass, emissiveDrawsBuffer);
                        emissiveDrawsBuffer.Clear();
                        emissiveDrawsBuffer = null;
                    }
                    if (lightDrawsBuffer != null)
                    {
                        thisCamera.RemoveCommandBuffer(CameraEvent.BeforeFinalPass, lightDrawsBuffer);
                        lightDrawsBuffer.Clear();
                        lightDrawsBuffer = null;
                    }
                    return;
                }

                Vector3 playerPosition = thisCamera.transform.position;

                // Planes are computed before scheduling because the prepare job reads Frustum.
                Welremex.Math.CalculateFrustumPlanes(Frustum, thisCamera);
                
                var lightPrepareJob = new LightListPrepareJob()
                {
                    JobPointer = LightListPrepareMethodPointer.PointerPip,
                    PlayerPos = playerPosition
                };
               
                // Batch size 1 spreads lists across workers; the handle is completed before any
                // list's Render reads PrepData.
                var handle = lightPrepareJob.Schedule(this.lightLists.Count, 1);
                JobHandle.ScheduleBatchedJobs();

                if (lightDrawsBuffer != null)
                {
                    lightDrawsBuffer.Clear();
                } else
                {
                    lightDrawsBuffer = new CommandBuffer();
                    lightDrawsBuffer.name = "Deferred custom lights";
                    thisCamera.AddCommandBuffer(CameraEvent.BeforeFinalPass, lightDrawsBuffer);
                }
                
                if (emissiveDrawsBuffer != null)
                {
                    emissiveDrawsBuffer.name = "Emissive draws";
                    emissiveDrawsBuffer.Clear();
                }
                else
                {
                    emissiveDrawsBuffer = new CommandBuffer();
                    emissiveDrawsBuffer.name = "Emissive draws";
                    thisCamera.AddCommandBuffer(CameraEvent.BeforeFinalPass, emissiveDrawsBuffer);
                }
                // Read through the current world's LightingManager rather than the manager that
                // owns this renderer.
                bool drawing = GameManager.WorldContext.World.LightingManager.DoRenderTorches;
                int downScale;
                // Downscale factor for the light gather target: Ultra, High and unknown values use
                // 1, Middle 2, Performance 4.
                switch (SavedVariables.Get.TorchQuality)
                {
                    case UserSavedVariables.TorchQualityOptions.Ultra:
                        downScale = 1;
                        break;
                    case UserSavedVariables.TorchQualityOptions.High:
                        downScale = 1;
                        break;
                    case UserSavedVariables.TorchQualityOptions.Middle:
                        downScale = 2;
                        break;
                    case UserSavedVariables.TorchQualityOptions.Performance:
                        downScale = 4;
                        break;
                    default:
                        downScale = 1;
                        break;
                }

                int lightsGatherTex = Shader.PropertyToID("_PipLightsGather");
                // At a reduced scale lights go into a cleared temporary target, for example
                // 1920x1080 with Middle gives 960x540, and are blitted to the camera target later;
                // at scale 1 they draw straight into the current target.
                if (drawing && downScale != 1)
                {
                    lightDrawsBuffer.GetTemporaryRT(
                        lightsGatherTex, 
                        Screen.width/downScale,
                        Screen.height/downScale,
                        0,
                        FilterMode.Point,
                        RenderTextureFormat.DefaultHDR,
                        RenderTextureReadWrite.Linear);

                    lightDrawsBuffer.SetRenderTarget(lightsGatherTex);
                    lightDrawsBuffer.ClearRenderTarget(false, true, new Color(0f, 0f, 0f, 0f));
                }
                    
                CommandBuffer waterLights = thisCamera.GetComponent<WaterCamera>().GetLightsBuffer();
                waterLights.BeginSample("Draw mixed lights");
                // Shared budget for the frame: each list that applied texture changes decrements
                // it once, and it is passed by reference into each light's Render.
                int allowTextureUpdates = 2;
                // Waits for RenderPrepare on every list, since Render reads the flags it wrote.
                handle.Complete();

                for (int i = 0; i < lightLists.Count; i++)
                {
                    this.lightLists[i].Render(
                        lightDrawsBuffer, 
                        waterLights,
                        playerPosition, 
                        lightMesh, 
                        waterLightMaterialClose, 
                        lightMaterialClose, 
                        ref allowTextureUpdates, 
                        drawing);
                }
                waterLights.EndSample("Draw mixed lights");

                // Close-pass lights are batched across lists in static arrays, so any partial
                // batch left after the last list is drawn here.
                if (drawing)
                {
                    LightList.DrawClosePass(lightDrawsBuffer, lightMaterialClose, playerPosition);
                    waterLights.BeginSample("Draw leftover close lights");
                    LightList.DrawClosePassWater(waterLights, waterLightMaterialClose, playerPosition);
                    waterLights.EndSample("Draw leftover close lights");
                }

                // Composites the downscaled gather target onto the camera and frees it; this must
                // follow every light draw in the buffer.
                if (drawing && downScale != 1)
                {
                    lightDrawsBuffer.Blit(lightsGatherTex, BuiltinRenderTextureType.CameraTarget, GameManager.Instance.TorchesBlitMaterial);
                    lightDrawsBuffer.ReleaseTemporaryRT(lightsGatherTex);
                }

                //BannerRenderer
                Client.Rendering.BannerRenderer.RenderPass(Frustum, emissiveDrawsBuffer, playerPosition);
                Welremex.AI.Areas.AreaTracker.FilledAreaRenderer.RenderFilledAreas(Frustum, emissiveDrawsBuffer, playerPosition);
            }

            /// <summary>
            /// Removes the instance first so repeated adds cannot leave duplicates, then places it
            /// in the first list with a free slot, creating a new list when all are full.
            /// </summary>
            public void Add(LightInstance instance)
            {
                Remove(instance); //slow but whatever
                for (int i = 0; i < this.lightLists.Count; i++)
                {
                    if (this.lightLists[i].Add(instance))
                    {
                        return;
                    }
                }
                var list = new LightList(this.lightMaterialFar, this.waterLightMaterialFar);
                list.Add(instance);
                this.lightLists.Add(list);
            }

            /// <summary>
            /// Stops at the list that held the instance only when that list became empty, which is
            /// then disposed and dropped from lightLists.
            /// </summary>
            public void Remove(LightInstance instance)
            {
                for (int i = 0; i < this.lightLists.Count; i++)
                {
                    if (lightLists[i].Remove(instance) && lightLists[i].Occupied == 0)
                    {
                        lightLists[i].Dispose();
                        lightLists.RemoveAt(i);
                        return;
                    }
                }
            }

            public void Clear()
            {
                for (int i = 0; i < lightLists.Count; i++)
                {
                    lightLists[i].Dispose();
                }
                lightLists.Clear();
            }

            /// <summary>
            /// Managed cleanup runs only through Dispose(); the finalizer path only marks the
            /// object disposed without touching Unity objects or native memory.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!isDiposed)
                {
                    if (disposing)
                    {
                        LightListPrepareMethodPointer.Dispose();
                        for (int i = 0; i < lightLists.Count; i++)
                            {
                                lightLists[i].Dispose();
                            }
                            lightLists.Clear();
                        if (thisCamera != null && emissiveDrawsBuffer != null)
                        {
                            thisCamera.RemoveCommandBuffer(CameraEvent.BeforeFinalPass, emissiveDrawsBuffer);
                        }
                        if (thisCamera != null && lightDrawsBuffer != null)
                        {
                            thisCamera.RemoveCommandBuffer(CameraEvent.BeforeFinalPass, lightDrawsBuffer);
                        }

                        Frustum.Dispose();
                    }

                    isDiposed = true;
                }
            }

            ~RenderingManager()
            {
                Dispose(disposing: false);
            }

            public void Dispose()
            {
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Fixed bucket of PER_LIST_MAX light slots; slot i owns slice i of texArray, which
            /// holds that light's shadow data, and the index written into the shader arrays is this
            /// slot.
            /// </summary>
            public class LightList : IDisposable
            {
                public LightInstance[] Lights = null;
                /// <summary>
                /// Per-slot results of RenderPrepare, written by a worker thread and read by Render
                /// on the main thread after the job completes.
                /// </summary>
                RenderPrepareData[] PrepData = null;

                public Texture2DArray texArray;
                public Material LightMaterial;
                public Material WaterLightMaterial;

                /// <summary>
                /// Number of non-null entries in Lights; RenderingManager disposes the list once it
                /// drops to 0.
                /// </summary>
                public int Occupied = 0;

                static int prop_PipLightShadowTexture;
                static int prop_PipLightColor;
                static int prop_PipLightPositionRange;
                static int prop_PipLightVoxel;
                static int prop_PipLightIndex;
                static int prop_PipLightCount;

                /// <summary>
                /// Materials are cloned from the shared sources so each list can bind its own
                /// texArray without affecting the others.
                /// </summary>
                public LightList(Material lightFarSource, Material waterLightMaterial)
                {
                    prop_PipLightShadowTexture = Shader.PropertyToID("_PipLightShadowTexture");
                    prop_PipLightColor = Shader.PropertyToID("_PipLightColor");
                    prop_PipLightPositionRange = Shader.PropertyToID("_PipLightPositionRange");
                    prop_PipLightVoxel = Shader.PropertyToID("_PipLightVoxel");
                    prop_PipLightIndex = Shader.PropertyToID("_PipLightIndex");
                    prop_PipLightCount = Shader.PropertyToID("_PipLightCount");

                    PrepData = new RenderPrepareData[PER_LIST_MAX];

                    Lights = new LightInstance[PER_LIST_MAX];

                    texArray = new Texture2DArray(1024, PER_LIST_MAX, PER_LIST_MAX, TextureFormat.RGB24, false, true);
                    texArray.name = "LightList";
                    texArray.hideFlags = HideFlags.DontSave;
                    texArray.filterMode = FilterMode.Bilinear;
                    texArray.wrapMode = TextureWrapMode.Clamp;
                    texArray.anisoLevel = 1;

                    LightMaterial = new Material(lightFarSource);
                    LightMaterial.SetTexture(prop_PipLightShadowTexture, texArray);

                    WaterLightMaterial = new Material(waterLightMaterial);
                    WaterLightMaterial.SetTexture(prop_PipLightShadowTexture, texArray);
                }

                public void Dispose()
                {
                    UnityEngine.Object.Destroy(texArray);

                    UnityEngine.Object.Destroy(LightMaterial);
                    UnityEngine.Object.Destroy(WaterLightMaterial);
                }

                /// <summary>
                /// Fills the first empty slot; returns false when the bucket is full so
                /// RenderingManager tries the next list.
                /// </summary>
                public bool Add(LightInstance light)
                {
                    if(Occupied == Lights.Length)
                    {
                        return false;
                    }
                    for(int i = 0; i < Lights.Length; i++)
                    {
                        if(Lights[i] == null)
                        {
                            Lights[i] = light;
                            Occupied++;
                            return true;
                        }
                    }
                    return false;//should never happen lol
                }

                /// <summary>
                /// Clears the slot holding this exact instance, leaving a gap that Add reuses.
                /// </summary>
                public bool Remove(LightInstance light)
                {
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        if (Lights[i] == light)
                        {
                            Lights[i] = null;
                            Occupied--;
                            return true;
                        }
                    }
                    return false;
                }

                public struct RenderPrepareData
                {
                    public byte RenderPrep;
                    public bool IsVisible;
                    public bool IsNearPlayer;
                }

                /// <summary>
                /// Stores each light's RenderPrep result and, for lights where it is non-zero,
                /// frustum visibility and closeness to the player. Flags from earlier frames are
                /// left unchanged when RenderPrep is 0 or the light is off screen, and Render
                /// checks RenderPrep and IsVisible first so those stale values are never read.
                /// </summary>
                public void RenderPrepare(UnsafeNativeArray<Plane, UnsafePersistentAllocator> planes, Vector3 playerPos)
                {
                   
                    for(int i = 0; i < Lights.Length; i++)
                    {
                        var light = Lights[i];
                        if (light == null)
                        {
                            continue;
                        }

                        ref var data = ref PrepData[i];

                        if ((data.RenderPrep = light.RenderPrep()) == 0)
                        {
                            continue;
                        }

                        var bounds = light.GetBounds();

                        // Visibility is an axis-aligned box test of the light's bounds against the
                        // frustum planes.
                        if(data.IsVisible = Welremex.Math.TestPlanesAABB(planes, bounds.min, bounds.max))
                        {
                            // Expand grows the size by 1.5, so each side moves out by 0.75 before
                            // testing whether the player is inside.
                            bounds.Expand(1.5f);
                            data.IsNearPlayer = bounds.Contains(playerPos);
                        }
                    }
                }

                public static UnityEngine.Matrix4x4[] farpass_matrices;
                public static float[] farpass_pipLightIndices;
                public static Vector4[] farpass_pipLightVoxelPositions;
                public static Vector4[] farpass_pipLightColors;
                public static Vector4[] farpass_pipLightPositionRanges;
                public static MaterialPropertyBlock farpass_propblock;

                public static UnityEngine.Matrix4x4[] water_farpass_matrices;
                public static float[] water_farpass_pipLightIndices;
                public static Vector4[] water_farpass_pipLightVoxelPositions;
                public static Vector4[] water_farpass_pipLightColors;
                public static Vector4[] water_farpass_pipLightPositionRanges;
                public static MaterialPropertyBlock water_farpass_propblock;

                /// <summary>
                /// Shared close-pass batch: shadow slices copied from any list plus matching
                /// per-light arrays, filled across all lists and drawn when full or at the end of
                /// the frame.
                /// </summary>
                public static Texture2DArray closepass_textures;
                public static MaterialPropertyBlock closepass_propblock;
                public static UnityEngine.Matrix4x4[] closepass_matrices;
                public static Vector4[] closepass_voxelpos;
                public static float[] closepass_indices;
                public static Vector4[] closepass_colors;
                public static Vector4[] closepass_positionranges;
                public static int closepass_max;
                /// <summary>
                /// Fill count of the close-pass batch; it persists across lists and is reset only
                /// by DrawClosePass.
                /// </summary>
                static int closepass_count;

                public static Texture2DArray water_closepass_textures;
                public static MaterialPropertyBlock water_closepass_propblock;
                public static UnityEngine.Matrix4x4[] water_closepass_matrices;
                public static Vector4[] water_closepass_voxelpos;
                public static float[] water_closepass_indices;
                public static Vector4[] water_closepass_colors;
                public static Vector4[] water_closepass_positionranges;
                public static int water_closepass_max;
                static int water_closepass_count;

                /// <summary>
                /// Records this list's draws: near-player lights go to the shared close pass, other
                /// visible lights to an instanced far pass using this list's own texture array, and
                /// lights whose bounds overlap water are also drawn into the water buffer.
                /// </summary>
                public void Render(
                    CommandBuffer cameraBuffer,
                    CommandBuffer waterLightsBuffer,
                    Vector3 playerPos,
                    Mesh lightMesh, 
                    Material waterLightMaterialClose,
                    Material lightMaterialClose,
                    ref int allowTextureUpdates, 
                    bool doRender)
                {
                    int farPassMatrix = 0;
                    int water_farPassMatrix = 0;

                    bool hasUpdated = false;
                    for (int i = 0; i < Lights.Length; i++)
                    {
                        var light = Lights[i];
                        if (light == null)
                        {
                            continue;
                        }
                        var data = PrepData[i];
                        if (data.RenderPrep == 0)
                        {
                            continue;
                        }

                        // A RenderPrep of 2 skips the light's Render call; for any other non-zero
                        // value the light's Render must return true or the light is not drawn this
                        // frame.
                        if (data.RenderPrep != 2 && !light.Render(this.texArray, i, ref hasUpdated, ref allowTextureUpdates))
                        {
                            continue;
                        }

                        if (!data.IsVisible)
                        {
                            continue;
                        }

                        // Texture updates above still run when drawing is off, so shadows are
                        // current when drawing resumes.
                        if (!doRender)
                        {
                            continue;
                        }

                        if (data.IsNearPlayer)
                        {
                            // With a close-pass limit of 1 there is no batching: each near light
                            // is drawn alone with a fresh property block that samples this list's
                            // texture array at slot i.
                            if (LightList.closepass_max == 1)
                            {
                                Matrix4x4 matrix = new Matrix4x4();
                                light.GetMatrix(ref matrix);

                                Vector4[] tempLightColor = new Vector4[] { light.prop_LightColor };
                                Vector4[] tempLightPositionRange = new Vector4[] { light.prop_LightPositionRange };
                                Vector4[] tempLightVoxel = new Vector4[] { light.prop_LightVoxelPosition };
                                float[] tempLightIndex = new float[] { i };

                                MaterialPropertyBlock tempPropBlock = new MaterialPropertyBlock();

                                tempPropBlock.SetVectorArray(prop_PipLightColor, tempLightColor);
                                tempPropBlock.SetVectorArray(prop_PipLightPositionRange, tempLightPositionRange);
                                tempPropBlock.SetVectorArray(prop_PipLightVoxel, tempLightVoxel);
                                tempPropBlock.SetFloatArray(prop_PipLightIndex, tempLightIndex);
                                tempPropBlock.SetFloat(prop_PipLightCount, 1);
                                tempPropBlock.SetTexture(prop_PipLightShadowTexture, this.texArray);

                                // The close pass draws a cube scaled to 67 units centered on the
                                // player.
                                cameraBuffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 67), lightMaterialClose, 0, 0, tempPropBlock);
                                waterLightsBuffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 67), waterLightMaterialClose, 0, 0, tempPropBlock);


                            }
                            else
                            {
                                // Batched path: the light fills the next close-pass slot, whose
                                // index doubles as the slice it is copied into.
                                light.GetMatrix(ref LightList.closepass_matrices[LightList.closepass_count]);
                                LightList.closepass_colors[LightList.closepass_count] = light.prop_LightColor;
                                LightList.closepass_positionranges[LightList.closepass_count] = light.prop_LightPositionRange;
                                LightList.closepass_voxelpos[LightList.closepass_count] = light.prop_LightVoxelPosition;
                                LightList.closepass_indices[LightList.closepass_count] = LightList.closepass_count;

                                // The light's slice is copied into the shared close-pass array so
                                // one draw can cover lights from different lists.
                                cameraBuffer.CopyTexture(this.texArray, i, 0, LightList.closepass_textures, LightList.closepass_count, 0);

                                LightList.closepass_count++;
                                // A full batch is drawn at once, which resets the count to 0
                                // before the next light is added.
                                if (LightList.closepass_count == LightList.closepass_max)
                                {
                                    LightList.DrawClosePass(cameraBuffer, lightMaterialClose, playerPos);
                                }
                                // Lights that do not overlap water are left out of the water close
                                // pass.
                                if (!WaterMeshTracker.Overlaps(light.GetBounds()))
                                {
                                    continue;
                                }
                                light.GetMatrix(ref LightList.water_closepass_matrices[LightList.water_closepass_count]);
                                LightList.water_closepass_colors[LightList.water_closepass_count] = light.prop_LightColor;
                                LightList.water_closepass_positionranges[LightList.water_closepass_count] = light.prop_LightPositionRange;
                                LightList.water_closepass_voxelpos[LightList.water_closepass_count] = light.prop_LightVoxelPosition;
                                LightList.water_closepass_indices[LightList.water_closepass_count] = LightList.water_closepass_count;

                                waterLightsBuffer.CopyTexture(this.texArray, i, 0, LightList.water_closepass_textures, LightList.water_closepass_count, 0);

                                LightList.water_closepass_count++;
                                if (LightList.water_closepass_count == LightList.closepass_max)
                                {
                                    LightList.DrawClosePassWater(waterLightsBuffer, waterLightMaterialClose, playerPos);
                                }
                            }
                        } else {



                            // Far-pass slots are counted per list and start at 0 each call, so
                            // with PER_LIST_MAX slots they fit the static arrays; the index
                            // written is slot i in this list's texture array.
                            light.GetMatrix(ref LightList.farpass_matrices[farPassMatrix]);
                            LightList.farpass_pipLightColors[farPassMatrix] = light.prop_LightColor;

                            LightList.farpass_pipLightPositionRanges[farPassMatrix] = light.prop_LightPositionRange;
                            LightList.farpass_pipLightVoxelPositions[farPassMatrix] = light.prop_LightVoxelPosition;
                            LightList.farpass_pipLightIndices[farPassMatrix] = i;

                            farPassMatrix++;


                            // The water far pass keeps its own count, holding only the lights that
                            // overlap water.
                            if (WaterMeshTracker.Overlaps(light.GetBounds()))
                            {


                                light.GetMatrix(ref LightList.water_farpass_matrices[water_farPassMatrix]);

                                LightList.water_farpass_pipLightColors[water_farPassMatrix] = light.prop_LightColor;

                                LightList.water_farpass_pipLightPositionRanges[water_farPassMatrix] = light.prop_LightPositionRange;
                                LightList.water_farpass_pipLightVoxelPositions[water_farPassMatrix] = light.prop_LightVoxelPosition;
                                LightList.water_farpass_pipLightIndices[water_farPassMatrix] = i;

                                water_farPassMatrix++;

                            }
                                
                        }
                        
                    }

                    // Pending texture writes are uploaded once per list, and the frame's
                    // texture-update budget drops by one.
                    if (hasUpdated)
                    {
                        texArray.Apply();
                        allowTextureUpdates--;
                    }

                    // Each instanced draw uses only the first farPassMatrix entries; entries past
                    // that are left from earlier lists.
                    if (farPassMatrix > 0 & doRender)
                    {
                        LightList.farpass_propblock.SetVectorArray(prop_PipLightColor, LightList.farpass_pipLightColors);
                        LightList.farpass_propblock.SetVectorArray(prop_PipLightPositionRange, LightList.farpass_pipLightPositionRanges);
                        LightList.farpass_propblock.SetVectorArray(prop_PipLightVoxel, LightList.farpass_pipLightVoxelPositions);
                        LightList.farpass_propblock.SetFloatArray(prop_PipLightIndex, LightList.farpass_pipLightIndices);

                        cameraBuffer.DrawMeshInstanced(lightMesh, 0, this.LightMaterial, 0, LightList.farpass_matrices, farPassMatrix, LightList.farpass_propblock);

                    }
                    if (water_farPassMatrix > 0 & doRender)
                    {
                        LightList.water_farpass_propblock.SetVectorArray(prop_PipLightColor, LightList.water_farpass_pipLightColors);
                        LightList.water_farpass_propblock.SetVectorArray(prop_PipLightPositionRange, LightList.water_farpass_pipLightPositionRanges);
                        LightList.water_farpass_propblock.SetVectorArray(prop_PipLightVoxel, LightList.water_farpass_pipLightVoxelPositions);
                        LightList.water_farpass_propblock.SetFloatArray(prop_PipLightIndex, LightList.water_farpass_pipLightIndices);

                        waterLightsBuffer.DrawMeshInstanced(lightMesh, 0, this.WaterLightMaterial, 0, LightList.water_farpass_matrices, water_farPassMatrix, LightList.water_farpass_propblock);

                    }
                }

                /// <summary>
                /// Draws the pending close-pass batch as one cube draw with the batch count and the
                /// shared texture array, then empties the batch; with nothing pending it records
                /// nothing.
                /// </summary>
                public static void DrawClosePass(CommandBuffer cameraBuffer, UnityEngine.Material lightMaterial, Vector3 playerPos)
                {
                    if (LightList.closepass_count > 0)
                    {
                        LightList.closepass_propblock.SetVectorArray(LightList.prop_PipLightColor, LightList.closepass_colors);
                        LightList.closepass_propblock.SetVectorArray(LightList.prop_PipLightPositionRange, LightList.closepass_positionranges);
                        LightList.closepass_propblock.SetVectorArray(LightList.prop_PipLightVoxel, LightList.closepass_voxelpos);
                        LightList.closepass_propblock.SetFloatArray(LightList.prop_PipLightIndex, LightList.closepass_indices);
                        LightList.closepass_propblock.SetFloat(LightList.prop_PipLightCount, LightList.closepass_count);
                        LightList.closepass_propblock.SetTexture(LightList.prop_PipLightShadowTexture, LightList.closepass_textures);

                        cameraBuffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 67), lightMaterial, 0, 0, LightList.closepass_propblock);

                        LightList.closepass_count = 0;
                    }
                }

                /// <summary>
                /// Water counterpart of DrawClosePass, drawing the pending water batch into the
                /// given buffer and resetting its count.
                /// </summary>
                public static void DrawClosePassWater(CommandBuffer cameraBuffer, UnityEngine.Material lightMaterial, Vector3 playerPos)
                {
                    if (LightList.water_closepass_count > 0)
                    {
                        LightList.water_closepass_propblock.SetVectorArray(LightList.prop_PipLightColor, LightList.water_closepass_colors);
                        LightList.water_closepass_propblock.SetVectorArray(LightList.prop_PipLightPositionRange, LightList.water_closepass_positionranges);
                        LightList.water_closepass_propblock.SetVectorArray(LightList.prop_PipLightVoxel, LightList.water_closepass_voxelpos);
                        LightList.water_closepass_propblock.SetFloatArray(LightList.prop_PipLightIndex, LightList.water_closepass_indices);
                        LightList.water_closepass_propblock.SetFloat(LightList.prop_PipLightCount, LightList.water_closepass_count);
                        LightList.water_closepass_propblock.SetTexture(LightList.prop_PipLightShadowTexture, LightList.water_closepass_textures);

                        cameraBuffer.DrawMesh(GameManager.Instance.UnityCube, Matrix4x4.TRS(playerPos, Quaternion.identity, Vector3.one * 67), lightMaterial, 0, 0, LightList.water_closepass_propblock);

                        LightList.water_closepass_count = 0;
                    }
                }
            }
        }
    }
}
