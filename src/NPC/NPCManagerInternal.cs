/*
 * Keeps the client's registry of live NPCs, indexed by ID and by the chunk their position falls
 * in, and drives their per-frame visual update. UpdateVisualPositions schedules one job per worker
 * thread plus one, and each job claims whole chunks from the shared chunk list through an atomic
 * counter. NPCs in chunks inside the camera frustum get a full visual update, the rest a culled
 * one. Each job writes draw entries, body toggles, transform changes, removals and chunk moves
 * into its own wrapper. The main thread applies these in a fixed order after all jobs finish,
 * merging draws from every job into instanced batches of up to 500.
 */
using ColonySurvival.Client;
using Welremex;
using Welremex.Collections;
using Welremex.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using Time = UnityEngine.Time;
using Vector3Int = Welremex.Vector3Int;
using Unity.Collections;
using Unity.Jobs;

namespace NPC
{
    public static class NPCManagerInternal
    {
        /// <summary>
        /// Calls OnDiscard on every tracked NPC, then replaces both registries with fresh empty
        /// ones instead of removing NPCs one at a time.
        /// </summary>
        public static void Release()
        {
            foreach (var npc in collection)
            {
                npc.Value.OnDiscard();
            }
            collectionPerChunk = new SortedList<Vector3Int, SortedList<NPCID, NPCBase>>(50);
            collection = new System.Collections.Generic.Dictionary<NPCID, NPCBase>(20);
        }

        /// <summary>
        /// Hands out the live pooled list for that chunk, not a copy. When the chunk empties,
        /// TrackingStop and TrackingUpdate clear that list and return it to the pool, so callers
        /// should not keep it across tracking changes.
        /// </summary>
        public static bool TryGetByChunk(Vector3Int chunk, out SortedList<NPCID, NPCBase> npcs)
        {
            return collectionPerChunk.TryGetValue(chunk, out npcs);
        }

        public static bool Exists(NPCID id)
        {
            return collection.ContainsKey(id);
        }

        public static bool TryGetNPC(NPCID id, out NPCBase npc)
        {
            return collection.TryGetValue(id, out npc);
        }

        /// <summary>
        /// Unknown IDs are ignored. The NPC leaves both registries before OnDiscard runs.
        /// </summary>
        public static void Remove(NPCID ID)
        {
            if(collection.TryGetValue(ID, out var npc)) {
                TrackingStop(npc);
                npc.OnDiscard();
            }
        }

        /// <summary>
        /// Stops tracking the NPC, as Remove does, but hands it to OnRagdoll with the optional
        /// force instead of discarding it.
        /// </summary>
        public static void Ragdoll(NPCID ID, Vector3? spawnForce)
        {
            if (collection.TryGetValue(ID, out var npc))
            {
                TrackingStop(npc);
                npc.OnRagdoll(spawnForce);
            }
        }

        /// <summary>
        /// Returns null when the ID is not tracked, since TryGetValue leaves the reference-type out
        /// value at its default.
        /// </summary>
        public static NPCBase GetNPCBase(NPCID id)
        {
            collection.TryGetValue(id, out var val);
            return val;
        }

        public static void UpdateVisualPositions()
        {
            NPCUpdating.UpdateVisualPositions();
        }

        public static void TrackingStart(NPCBase npc)
        {
            // Dictionary.Add throws on a duplicate ID, so starting to track an NPC twice fails
            // before its chunk list is touched.
            collection.Add(npc.Identifier, npc);
            var chunk = new Vector3Int(npc.Position).ToChunk();
            SortedList<NPCID, NPCBase> chunkList;
            int index;
            // Contains also yields an index. When the chunk is found it locates the existing list;
            // otherwise it is handed to Add as the position for the new key, which keeps the keys
            // sorted without a second search.
            if (collectionPerChunk.Contains(chunk, out index))
                chunkList = collectionPerChunk.GetValueAtIndex(index);
            else
            {
                chunkList = ChunkListPool.Get();
                collectionPerChunk.Add(chunk, chunkList, index);
            }
            chunkList.Add(npc.Identifier, npc);
        }

        /// <summary>
        /// Finds the chunk from the NPC's current Position. This relies on that position still
        /// mapping to the chunk the NPC was filed under; otherwise the ID stays in that chunk's
        /// list.
        /// </summary>
        public static void TrackingStop(NPCBase npc)
        {
            collection.Remove(npc.Identifier);
            var chunk = new Vector3Int(npc.Position).ToChunk();
            if (collectionPerChunk.Contains(chunk, out var index))
            {
                SortedList<NPCID, NPCBase> chunkList = collectionPerChunk.GetValueAtIndex(index);
                chunkList.Remove(npc.Identifier);
                // An empty chunk list goes back to the pool and its key is dropped. Chunk keys
                // therefore only exist for chunks that hold NPCs, and the jobs only iterate those.
                if (chunkList.Count == 0)
                {
                    ChunkListPool.Return(chunkList);
                    collectionPerChunk.RemoveAt(index);
                }
            }
        }

        public static void TrackingUpdate(NPCBase npc, Vector3 posOld, Vector3 posNew)
        {
            // Each component is pushed 0.5 away from zero before the Vector3Int is built. For
            // example, x = 2.6 becomes 3.1 and x = -3.2 becomes -3.7. The same conversion is used
            // in UpdateNPCChunk, so both places agree on which chunk a position belongs to.
            Vector3Int ChunkOld = new Vector3Int(posOld.x + (posOld.x < 0 ? -0.5f : 0.5f), posOld.y + (posOld.y < 0 ? -0.5f : 0.5f), posOld.z + (posOld.z < 0 ? -0.5f : 0.5f)).ToChunk();
            Vector3Int ChunkNew = new Vector3Int(posNew.x + (posNew.x < 0 ? -0.5f : 0.5f), posNew.y + (posNew.y < 0 ? -0.5f : 0.5f), posNew.z + (posNew.z < 0 ? -0.5f : 0.5f)).ToChunk();

            // Movement within one chunk needs no list changes, so most calls return here.
            if(ChunkOld.x == ChunkNew.x && ChunkOld.y == ChunkNew.y && ChunkOld.z == ChunkNew.z)
            {
                return;
            }

            SortedList<NPCID, NPCBase> chunkList;
            // When the old chunk is not found, the NPC is still added to the new chunk below.
            if (collectionPerChunk.Contains(ChunkOld, out var index))
            {
                chunkList = collectionPerChunk.GetValueAtIndex(index);
                chunkList.Remove(npc.Identifier);
                if (chunkList.Count == 0)
                {
                    ChunkListPool.Return(chunkList);
                    collectionPerChunk.RemoveAt(index);
                }
            }

            if(collectionPerChunk.Contains(ChunkNew, out index))
                chunkList = collectionPerChunk.GetValueAtIndex(index);
            else
            {
                chunkList = ChunkListPool.Get();
                collectionPerChunk.Add(ChunkNew, chunkList, index);
            }
            chunkList.Add(npc.Identifier, npc);
        }

        /// <summary>
        /// Same move as the public overload, but takes chunks already computed by the jobs and does
        /// not compare them. UpdateNPCChunk only queues a move when the two chunks differ.
        /// </summary>
        static void TrackingUpdate(NPCBase npc, Vector3Int chunkOld, Vector3Int chunkNew)
        {
            SortedList<NPCID, NPCBase> chunkList;
            if (collectionPerChunk.Contains(chunkOld, out var index))
            {
                chunkList = collectionPerChunk.GetValueAtIndex(index);
                chunkList.Remove(npc.Identifier);
                if (chunkList.Count == 0)
                {
                    ChunkListPool.Return(chunkList);
                    collectionPerChunk.RemoveAt(index);
                }
            }

            if (collectionPerChunk.Contains(chunkNew, out index))
                chunkList = collectionPerChunk.GetValueAtIndex(index);
            else
            {
                chunkList = ChunkListPool.Get();
                collectionPerChunk.Add(chunkNew, chunkList, index);
            }
            chunkList.Add(npc.Identifier, npc);
        }

        /// <summary>
        /// Lookup by ID. It holds the same NPC instances as the per-chunk lists, and TrackingStart
        /// and TrackingStop keep both in step.
        /// </summary>
        static System.Collections.Generic.Dictionary<NPCID, NPCBase> collection = new System.Collections.Generic.Dictionary<NPCID, NPCBase>(20);
        /// <summary>
        /// Keyed by chunk coordinate and kept sorted. The update jobs address chunks by position in
        /// this list, so it must not change while jobs run.
        /// </summary>
        static SortedList<Vector3Int, SortedList<NPCID, NPCBase>> collectionPerChunk = new SortedList<Vector3Int, SortedList<NPCID, NPCBase>>(50);
        /// <summary>
        /// Pooled per-chunk lists, created with capacity 5; the reset callback clears a list when
        /// it is returned.
        /// </summary>
        static ObjectPool<SortedList<NPCID, NPCBase>> ChunkListPool = new ObjectPool<SortedList<NPCID, NPCBase>>(() => { return new SortedList<NPCID, NPCBase>(5); }, 10, list => { list.Clear(); });

        public static class NPCUpdating
        {
            /// <summary>
            /// Per-job scratch state: the job and the queues it fills while running. Each wrapper
            /// is written only by the job with its index, so the lists need no locking, and they
            /// are drained on the main thread after completion.
            /// </summary>
            public struct NPCUpdateJobWrapper
            {
                //job    
                public NPCUpdateJob Job;
                //scedules
                public StructList<GameObject> BodiesToDisable;
                public StructList<GameObject> BodiesToEnable;
                public StructList<NPCID> NPCRemovals;
                public StructList<DrawcallTexture> NPCDrawsTexture;
                public StructList<DrawcallVertex> NPCDrawsVertex;
                public StructList<Reposition> Repositions;
                public StructList<TrackingUpdate> TrackingUpdates;
                /// <summary>
                /// Binds the job to its slot index and the shared function pointer. Each queue
                /// starts with capacity 16.
                /// </summary>
                public static NPCUpdateJobWrapper Create(int index, FunctionPointerPip<NPCUpdateChunkJob> fp)
                {
                    return new NPCUpdateJobWrapper
                    {
                        Job = new NPCUpdateJob
                        {
                            JobIndex = index,
                            JobPointer = fp,
                        },

                        BodiesToDisable = new StructList<GameObject>(16),
                        BodiesToEnable = new StructList<GameObject>(16),
                        NPCRemovals = new StructList<NPCID>(16),
                        NPCDrawsTexture = new StructList<DrawcallTexture>(16),
                        NPCDrawsVertex = new StructList<DrawcallVertex>(16),
                        Repositions = new StructList<Reposition>(16),
                        TrackingUpdates = new StructList<TrackingUpdate>(16),
                    };
                }

                /// <summary>
                /// A shadow-casting batch and a non-shadow-casting batch for one material, since
                /// shadow mode is fixed per instanced draw.
                /// </summary>
                struct BatchedDrawTextureDouble
                {
                    public BatchedDrawTexture Unshadowed;
                    public BatchedDrawTexture Shadowed;

                    public static BatchedDrawTextureDouble Create()
                    {
                        return new BatchedDrawTextureDouble
                        {
                            Shadowed = BatchedDrawTexture.Create(true),
                            Unshadowed = BatchedDrawTexture.Create(false)
                        };
                    }
                }

                /// <summary>
                /// Collects up to DRAW_MAX instances of the shared static mesh with per-instance
                /// animation index and two mask colours. This is a struct, so count lives in each
                /// copy while the arrays are shared references.
                /// </summary>
                struct BatchedDrawTexture
                {
                    Matrix4x4[] matrices;
                    float[] animIndices;
                    Vector4[] color1;
                    Vector4[] color2;
                    int count;

                    UnityEngine.Mesh mesh;
                    bool isShadowDraw;

                    const int DRAW_MAX = 500;

                    /// <summary>
                    /// Shared by every batch of this type. Its arrays are set immediately before
                    /// each draw, so it carries no state between draws.
                    /// </summary>
                    static MaterialPropertyBlock propBlock;

                    public int Count => count;

                    public static BatchedDrawTexture Create(bool isShadow)
                    {
                        BatchedDrawTexture drawCall = new BatchedDrawTexture();
                        drawCall.matrices = new Matrix4x4[DRAW_MAX];
                        drawCall.animIndices = new float[DRAW_MAX];
                        drawCall.color1 = new Vector4[DRAW_MAX];
                        drawCall.color2 = new Vector4[DRAW_MAX];
                        drawCall.count = 0;
                        // Every texture batch uses the static mesh of the same fixed animation
                        // mesh ID; only the material varies.
                        drawCall.mesh = AnimationManager.GetMeshData(AnimationManager.BririvanID).StaticMesh;
                        drawCall.isShadowDraw = isShadow;
                        if (propBlock == null)
                            propBlock = new MaterialPropertyBlock();
                        return drawCall;
                    }

                    public void Queue(ref DrawcallTexture entry)
                    {
                        int index = count++;
                        matrices[index] = entry.Matrix;
                        animIndices[index] = entry.AnimIdx;
                        // Colours are converted from Color32 to linear space before upload.
                        color1[index] = ((Color)entry.Color1).linear;
                        color2[index] = ((Color)entry.Color2).linear;
                        // A full batch is drawn at once with the entry's material, and count
                        // returns to 0 so later entries reuse the arrays. For example, the 500th
                        // entry triggers a draw and the 501st is written to slot 0.
                        if (count == DRAW_MAX)
                            Flush(entry.Material);
                    }

                    public void Flush(NPCMaterial.MaterialID id)
                    {
                        // An empty batch issues no draw call.
                        if (count <= 0)
                            return;
                        propBlock.SetFloatArray(AnimationManager.PropPipAnimUTexture, animIndices);
                        propBlock.SetVectorArray(AnimationManager.PropMask0Color, color1);
                        propBlock.SetVectorArray(AnimationManager.PropMask1Color, color2);
                        ShadowCastingMode shadowCastingMode = isShadowDraw ? ShadowCastingMode.On : ShadowCastingMode.Off;
                        // Only the first count entries are drawn, so stale data left in higher
                        // slots from earlier frames is ignored. Shadow casting follows the batch's
                        // flag, and shadows are received in both cases.
                        Graphics.DrawMeshInstanced(mesh, 0, NPCMaterial.GetMaterial(id), matrices, count, propBlock, shadowCastingMode, true, 9, null, LightProbeUsage.Off, null);
                        count = 0;
                    }
                }

                /// <summary>
                /// A shadow-casting and a non-shadow-casting batch for one animated mesh index.
                /// </summary>
                struct BatchedDrawVertexDouble
                {
                    public BatchedDrawVertex Unshadowed;
                    public BatchedDrawVertex Shadowed;

                    public static BatchedDrawVertexDouble Create(AnimationManager.MeshID animMeshIndex)
                    {
                        return new BatchedDrawVertexDouble
                        {
                            Shadowed = BatchedDrawVertex.Create(animMeshIndex, true),
                            Unshadowed = BatchedDrawVertex.Create(animMeshIndex, false)
                        };
                    }
                }

                /// <summary>
                /// Same batching as BatchedDrawTexture but with only an animation index per
                /// instance. The material and mesh come from the animated mesh index and are fixed
                /// when the batch is created.
                /// </summary>
                struct BatchedDrawVertex
                {
                    Matrix4x4[] matrices;
                    float[] animIndices;
                    int count;

                    UnityEngine.Material material;
                    UnityEngine.Mesh mesh;
                    bool isShadow;

                    const int DRAW_MAX = 500;

                    static MaterialPropertyBlock propBlock;

                    /// <summary>
                    /// A default-constructed batch has null arrays. ProcessVertexDraws uses this to
                    /// tell an unused slot from a created one.
                    /// </summary>
                    public bool IsAllocated => matrices != null;

                    public int Count => count;

                    public static BatchedDrawVertex Create(AnimationManager.MeshID animMeshIndex, bool isShadow)
                    {
                        BatchedDrawVertex drawCall = new BatchedDrawVertex();
                        drawCall.matrices = new Matrix4x4[DRAW_MAX];
                        drawCall.animIndices = new float[DRAW_MAX];
                        drawCall.count = 0;
                        drawCall.material = AnimationManager.GetNPCMaterialBase(animMeshIndex);
                        drawCall.mesh = AnimationManager.GetMeshData(animMeshIndex).StaticMesh;
                        drawCall.isShadow = isShadow;
                        if (propBlock == null)
                            propBlock = new MaterialPropertyBlock();
                        return drawCall;
                    }

                    public void Queue(ref DrawcallVertex entry)
                    {
                        int index = count++;
                        matrices[index] = entry.Matrix;
                        animIndices[index] = entry.AnimIdx;
                        if (count == DRAW_MAX)
                            Flush();
                    }

                    public void Flush()
                    {
                        if (count <= 0)
                            return;
                        propBlock.SetFloatArray(AnimationManager.PropPipAnimUVertex, animIndices);
                        ShadowCastingMode shadowCastingMode = isShadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
                        Graphics.DrawMeshInstanced(mesh, 0, material, matrices, count, propBlock, shadowCastingMode, true, 9, null, LightProbeUsage.Off, null);
                        count = 0;
                    }
                }

                /// <summary>
                /// Texture batch pairs keyed by material index. They persist across frames so their
                /// arrays are allocated once per material.
                /// </summary>
                static Hashmap<ushort, BatchedDrawTextureDouble> DrawsByMaterialID = new Hashmap<ushort, BatchedDrawTextureDouble>(16);

                /// <summary>
                /// Vertex batch pairs indexed directly by animated mesh index; slots never used
                /// stay default.
                /// </summary>
                static StructList<BatchedDrawVertexDouble> DrawsVertex = new StructList<BatchedDrawVertexDouble>(4);

                /// <summary>
                /// Draws whatever remains in every batch after all jobs' entries are queued. It
                /// works through refs so that the reset of count sticks in the stored batch.
                /// </summary>
                public static void FlushDraws()
                {
                    var enumerator = DrawsByMaterialID.GetRawEnumerator();
                    while(enumerator.MoveNext())
                    {
                        var materialID = new NPCMaterial.MaterialID { Index = enumerator.CurrentKey };
                        ref var drawCall = ref enumerator.CurrentValue;
                        drawCall.Shadowed.Flush(materialID);
                        drawCall.Unshadowed.Flush(materialID);
                    }

                    for (int i = 0; i < DrawsVertex.Count; i++)
                    {
                        ref var entry = ref DrawsVertex.GetAt(i);
                        entry.Shadowed.Flush();
                        entry.Unshadowed.Flush();
                    }
                }

                /// <summary>
                /// Runs on main menu load and empties only the vertex batches. Their materials and
                /// meshes are looked up again on next use.
                /// </summary>
                public static void Reset()
                {
                    DrawsVertex.Clear();
                }

                /// <summary>
                /// Each texture draw joins the batch pair of its material; a batch that fills up is
                /// drawn at once, the rest in FlushDraws.
                /// </summary>
                public void ProcessTextureDraws()
                {
                    for (int i = 0; i < NPCDrawsTexture.Count; i++)
                    {
                        ref DrawcallTexture draw = ref NPCDrawsTexture.GetAt(i);
                        // TryGetValue returns a copy of the pair. The Insert below writes the copy
                        // back; without it, the new count would be lost while the shared arrays
                        // still changed.
                        if (!DrawsByMaterialID.TryGetValue(draw.Material.Index, out BatchedDrawTextureDouble batches))
                            batches = BatchedDrawTextureDouble.Create();
                        if (draw.Shadowed)
                            batches.Shadowed.Queue(ref draw);
                        else
                            batches.Unshadowed.Queue(ref draw);
                        DrawsByMaterialID.Insert(draw.Material.Index, batches);
                    }
                    NPCDrawsTexture.ClearBlittables();
                }

                /// <summary>
                /// Vertex draws are batched per animated mesh index; a pair is created on its first use.
                /// </summary>
                public void ProcessVertexDraws()
                {
                    for (int i = 0; i < NPCDrawsVertex.Count; i++)
                    {
                        ref DrawcallVertex draw = ref NPCDrawsVertex.GetAt(i);
                        // Grows the list with default slots until the index is valid. For example,
                        // index 2 in an empty list adds three slots.
                        while (DrawsVertex.Count <= draw.AnimMeshIdx)
                            DrawsVertex.Add(default);
                        // Taken by ref, so queuing changes the stored pair directly and no
                        // write-back is needed.
                        ref BatchedDrawVertexDouble batches = ref DrawsVertex.GetAt(draw.AnimMeshIdx);
                        if (!batches.Shadowed.IsAllocated)
                            batches = BatchedDrawVertexDouble.Create(new AnimationManager.MeshID(draw.AnimMeshIdx));
                        if (draw.Shadowed)
                            batches.Shadowed.Queue(ref draw);
                        else
                            batches.Unshadowed.Queue(ref draw);
                    }
                    NPCDrawsVertex.ClearBlittables();
                }

                /// <summary>
                /// Each queued ID goes through Remove, so IDs already gone are skipped.
                /// </summary>
                public void ProcessNPCRemovals()
                {
                    if (NPCRemovals.Count > 0)
                    {
                        for (int i = 0; i < NPCRemovals.Count; i++)
                        {
                            NPCManagerInternal.Remove(NPCRemovals[i]);
                        }
                        NPCRemovals.ClearBlittables();
                    }
                }

                /// <summary>
                /// Bodies are shown or hidden here on the main thread from lists filled during the
                /// jobs.
                /// </summary>
                public void ProcessDisables()
                {
                    if (BodiesToDisable.Count > 0)
                    {
                        for (int i = 0; i < BodiesToDisable.Count; i++)
                        {
                            BodiesToDisable[i].SetActive(false);
                        }
                        BodiesToDisable.Clear();
                    }
                }

                public void ProcessEnables()
                {
                    if (BodiesToEnable.Count > 0)
                    {
                        for (int i = 0; i < BodiesToEnable.Count; i++)
                        {
                            BodiesToEnable[i].SetActive(true);
                        }
                        BodiesToEnable.Clear();
                    }
                }

                /// <summary>
                /// A reposition may set position, rotation, both in one call, or neither.
                /// </summary>
                public void ProcessRepositions()
                {
                    if (Repositions.Count > 0)
                    {
                        for (int i = 0; i < Repositions.Count; i++)
                        {
                            ref Reposition reposition = ref Repositions.GetAt(i);
                            if (reposition.Position.HasValue)
                            {
                                if (reposition.Rotation.HasValue)
                                    reposition.tf.SetLocalPositionAndRotation(reposition.Position.Value, reposition.Rotation.Value);
                                else
                                    reposition.tf.localPosition = reposition.Position.Value;
                            }
                            else if (reposition.Rotation.HasValue)
                                reposition.tf.localRotation = reposition.Rotation.Value;
                            // Clears the Transform reference so the reused slot no longer points
                            // to it once the list is reset.
                            reposition.tf = null;
                        }
                        Repositions.ClearBlittables();
                    }
                }

                /// <summary>
                /// Applies chunk moves found during the jobs. The chunk registry can only change
                /// now, when no job is walking it by index.
                /// </summary>
                public void ProcessTrackingUpdates()
                {
                    if (TrackingUpdates.Count > 0)
                    {
                        for (int i = 0; i < TrackingUpdates.Count; i++)
                        {
                            ref TrackingUpdate update = ref TrackingUpdates.GetAt(i);
                            NPCManagerInternal.TrackingUpdate(update.NPC, update.Old, update.New);
                            update.NPC = null;
                        }
                        TrackingUpdates.ClearBlittables();
                    }
                }

                /// <summary>
                /// One texture-batched instance as queued by a job: transform, animation index, two
                /// mask colours, material, and whether it casts shadows.
                /// </summary>
                public struct DrawcallTexture
                {
                    public Matrix4x4 Matrix;
                    public float AnimIdx;
                    public Color32 Color1;
                    public Color32 Color2;
                    public NPCMaterial.MaterialID Material;
                    public bool Shadowed;
                }

                /// <summary>
                /// One vertex-batched instance. AnimMeshIdx selects the slot in DrawsVertex.
                /// </summary>
                public struct DrawcallVertex
                {
                    public Matrix4x4 Matrix;
                    public float AnimIdx;
                    public int AnimMeshIdx;
                    public bool Shadowed;
                }

                /// <summary>
                /// A pending local transform change; a null Position or Rotation means that part
                /// stays as it is.
                /// </summary>
                public struct Reposition
                {
                    public Transform tf;
                    public Vector3? Position;
                    public Quaternion? Rotation;
                }

                /// <summary>
                /// A chunk move recorded by a job. Old and New are chunk coordinates, not world
                /// positions.
                /// </summary>
                public struct TrackingUpdate
                {
                    public Vector3Int Old;
                    public Vector3Int New;
                    public NPCBase NPC;
                }
            }
            /// <summary>
            /// The job carries only its slot index, the per-frame shadow distance and a pointer to
            /// UpdateNPCChunk, which does the work.
            /// </summary>
            public struct NPCUpdateJob : IJob
            {
                public FunctionPointerPip<NPCUpdateChunkJob> JobPointer;
                public int JobIndex;

                public float DetailShadowDistance;
                public void Execute()
                {
                    JobPointer.GetDelegate()(JobIndex, DetailShadowDistance);
                }
            }

            /// <summary>
            /// Lifecycle hooks: returning to the main menu drops the vertex batches, and quitting
            /// frees the persistent handle array.
            /// </summary>
            class Callbacks : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnMainMenuLoaded
            {
                public void OnMainMenuLoaded()
                {
                    NPCUpdateJobWrapper.Reset();
                }

                public void OnQuit()
                {
                    if(UpdateHandles.IsCreated) UpdateHandles.Dispose();
                }
            }

            public delegate void NPCUpdateChunkJob(int jobIndex, float detailShadowDistance);
            /// <summary>
            /// Runs on a job thread. Each pass claims the next unprocessed chunk through an atomic
            /// increment of the shared counter, so jobs share the chunks without overlap until
            /// every index is taken.
            /// </summary>
            static void UpdateNPCChunk(int jobIndex, float detailShadowDistance)
            {
                int chunkIndex;
                ref NPCUpdateJobWrapper wrapper = ref UpdateJobs[jobIndex];
                // Squares the distance once, so the per-chunk check compares squared lengths. For
                // example, a 64 unit distance becomes 4096.
                float sqrDetailShadowDistance = detailShadowDistance * detailShadowDistance;
                while (true)
                {
                    // The counter starts at -1 each frame, so the first claim gets chunk 0.
                    chunkIndex = System.Threading.Interlocked.Increment(ref UpdateJobContext.nextIndex);
                    //exit case
                    if (chunkIndex >= collectionPerChunk.Count)
                    {
                        break;
                    }
                    Vector3Int chunk = collectionPerChunk.GetKeyAtIndex(chunkIndex);
                    const float chunkRadius = 8f;
                    Bounds chunkBounds = new Bounds();
                    // Treats the chunk key as the lowest corner and offsets it by chunkRadius to
                    // get the centre. The box is 18 units per side, reaching one unit beyond
                    // chunkRadius on each side of the centre.
                    Vector3 chunkCenter = new Vector3 (chunk.x + chunkRadius, chunk.y + chunkRadius, chunk.z + chunkRadius);
                    // The frustum test uses the box shifted by the floating origin, while the
                    // distance test below uses the unshifted centre against the camera's real
                    // position.
                    chunkBounds.center = new Vector3(chunkCenter.x - UpdateJobContext.origin.x, chunkCenter.y - UpdateJobContext.origin.y, chunkCenter.z - UpdateJobContext.origin.z);
                    chunkBounds.size = new Vector3(18, 18, 18);
                    var chunkList = collectionPerChunk.GetValueAtIndex(chunkIndex);
                    if (Welremex.Math.TestPlanesAABB(UpdateJobContext.frustrumPlanes, chunkBounds))
                    {
                        // closeEnough is decided once per chunk and passed to every NPC in it.
                        bool closeEnough = Vector3.SqrMagnitude(chunkCenter - PlayerBody.PositionRealCameraCached) < sqrDetailShadowDistance;
                        //chunk is in frustrum, queue up render calls without bounds checks.
                        for (int i = 0; i < chunkList.Count; i++)
                        {
                            var item = chunkList.GetValueAtIndex(i);
                            // Position is read before and after the update, which may move the
                            // NPC.
                            Vector3 originalPos = item.Position;
                            item.UpdateVisualPosition(ref UpdateJobContext, ref wrapper, closeEnough);
                            Vector3 newPos = item.Position;
                            NPCUpdateJobWrapper.TrackingUpdate update = new NPCUpdateJobWrapper.TrackingUpdate()
                            {
                                NPC = item,
                                Old = new Vector3Int(originalPos.x + (originalPos.x < 0 ? -0.5f : 0.5f), originalPos.y + (originalPos.y < 0 ? -0.5f : 0.5f), originalPos.z + (originalPos.z < 0 ? -0.5f : 0.5f)).ToChunk(),
                                New = new Vector3Int(newPos.x + (newPos.x < 0 ? -0.5f : 0.5f), newPos.y + (newPos.y < 0 ? -0.5f : 0.5f), newPos.z + (newPos.z < 0 ? -0.5f : 0.5f)).ToChunk(),
                            };
                            // A changed chunk is only queued. Moving the NPC now would change
                            // collectionPerChunk while other jobs still index into it.
                            if (update.Old.x != update.New.x || update.Old.y != update.New.y || update.Old.z != update.New.z)
                            {
                                wrapper.TrackingUpdates.Add(update);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < chunkList.Count; i++)
                        {
                            var item = chunkList.GetValueAtIndex(i);
                            Vector3 originalPos = item.Position;
                            Vector3Int posOld = new Vector3Int(originalPos.x + (originalPos.x < 0 ? -0.5f : 0.5f), originalPos.y + (originalPos.y < 0 ? -0.5f : 0.5f), originalPos.z + (originalPos.z < 0 ? -0.5f : 0.5f)).ToChunk();
                            // Chunks outside the frustum get the culled update, but chunk changes
                            // are still recorded the same way.
                            item.UpdateVisualPositionCulled(ref UpdateJobContext, ref wrapper);
                            Vector3 newPos = item.Position;
                            NPCUpdateJobWrapper.TrackingUpdate update = new NPCUpdateJobWrapper.TrackingUpdate()
                            {
                                NPC = item,
                                Old = posOld,
                                New = new Vector3Int(newPos.x + (newPos.x < 0 ? -0.5f : 0.5f), newPos.y + (newPos.y < 0 ? -0.5f : 0.5f), newPos.z + (newPos.z < 0 ? -0.5f : 0.5f)).ToChunk(),
                            };
                            if (posOld.x != update.New.x || posOld.y != update.New.y || posOld.z != update.New.z)
                            {
                                wrapper.TrackingUpdates.Add(update);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Frame data shared by all jobs. The main thread writes it before scheduling, and
            /// during the jobs only nextIndex changes, and only through Interlocked.
            /// </summary>
            static NPCManagerInternal.NPCUpdateJobSharedContext UpdateJobContext;
            static NPCUpdateJobWrapper[] UpdateJobs;
            static FunctionPointerHelper<NPCUpdateChunkJob> NPCUpdateJobFunctionHelper;

            static NativeArray<JobHandle> UpdateHandles;
            /// <summary>
            /// Builds the wrappers and handle array on first use, and again only after OnQuit has
            /// disposed the handles. There is one slot per job worker plus one.
            /// </summary>
            static void EnsureSetup()
            {
                if (!UpdateHandles.IsCreated)
                {
                    int amt = Unity.Jobs.LowLevel.Unsafe.JobsUtility.JobWorkerCount + 1;
                    NPCUpdateJobWrapper[] jobs = new NPCUpdateJobWrapper[amt];

                    NPCUpdateJobFunctionHelper = new FunctionPointerHelper<NPCUpdateChunkJob>(UpdateNPCChunk);

                    for(int i = 0; i < amt; i++)
                    {
                        jobs[i] = NPCUpdateJobWrapper.Create(i, NPCUpdateJobFunctionHelper.PointerPip);
                    }

                    UpdateJobs = jobs;

                    UpdateHandles = new NativeArray<JobHandle>(jobs.Length, Allocator.Persistent);
                }
            }

            public static void UpdateVisualPositions()
            {
                EnsureSetup();
                // With no frustum planes available the frame's update is skipped entirely.
                UpdateJobContext.frustrumPlanes = Welremex.Math.BorrowMainCameraFrameFrustrumPlanes();
                if(UpdateJobContext.frustrumPlanes == null)
                {
                    return;
                }
                // Never schedules more jobs than there are chunks. For example, 3 chunks and 8
                // slots schedule 3 jobs; extra jobs would only find the counter already past the
                // end.
                int scheduleAmtMax = Welremex.Math.Min(NPCManagerInternal.collectionPerChunk.Count, UpdateJobs.Length);
                if (scheduleAmtMax == 0)
                {
                    return;
                }
                UpdateJobContext.timeNow = Welremex.Time.SecondsSinceStartDoubleThisFrame;
                UpdateJobContext.timeDelta = UnityEngine.Time.deltaTime;
                UpdateJobContext.origin = FloatingOrigin.OriginFloats;
                // Resets the shared chunk counter, as the first claim in UpdateNPCChunk expects.
                UpdateJobContext.nextIndex = -1;
                //copy over settings
                float detailShadowDistance = SavedVariables.Get.ResolveDetailShadowDistance;

                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].Job.DetailShadowDistance = detailShadowDistance;
                    UpdateHandles[i] = UpdateJobs[i].Job.Schedule();
                }
                // Blocks until every job finishes; everything below runs on the main thread and
                // reads the wrappers' queues.
                JobHandle.CompleteAll(UpdateHandles);

                // All jobs' draws are queued before FlushDraws, so instances from different jobs
                // share batches and draw calls.
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessTextureDraws();
                }
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessVertexDraws();
                }
                NPCUpdateJobWrapper.FlushDraws();

                // Removals, body toggles, repositions and chunk moves follow in this order, each
                // pass covering every scheduled job before the next starts.
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessNPCRemovals();
                }
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessEnables();
                }
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessDisables();
                }
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessRepositions();
                }
                for (int i = 0; i < scheduleAmtMax; i++)
                {
                    UpdateJobs[i].ProcessTrackingUpdates();
                }
            }
        }

        /// <summary>
        /// Per-frame values shared by the update jobs: frustum planes, time, frame delta, floating
        /// origin, and the chunk counter they claim work from.
        /// </summary>
        public struct NPCUpdateJobSharedContext
        {
            public Plane[] frustrumPlanes;
            public double timeNow;
            public Vector3 origin;
            public float timeDelta;
            public int nextIndex;
        }
    }
}
