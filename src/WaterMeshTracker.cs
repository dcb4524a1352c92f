/*
 * Tracks water meshes keyed by integer position, keeps a padded world-space box for each in a
 * native dictionary, and turns the ones inside the camera frustum into draw calls. StartTracking
 * hands out an ID, reusing freed ones from a queue, and stores the mesh in a managed list slot at
 * that index; StopTracking empties the slot and frees the ID. GetDraws recomputes the frustum
 * planes, runs a Burst job to completion that collects visible entries, then draws each mesh
 * shifted by the floating origin. Overlaps checks a Unity-space box against the stored boxes by
 * probing keys at multiples of 32. The mod callbacks create the containers on assembly load, empty
 * them on main menu and dispose them on quit, so the static methods only work between load and
 * quit.
 */
using System;
using System.Collections.Generic;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Vector3 = UnityEngine.Vector3;

public static class WaterMeshTracker
{
    private class ModCallbacks : IOnAssemblyLoaded, IModCallbackConsumer, IOnQuit, IOnMainMenuLoaded
    {
        public void OnAssemblyLoaded(string path)
        {
            Planes = new UnsafeNativeArray<Plane, UnsafePersistentAllocator>(6, NativeArrayOptions.ClearMemory);
            MeshesLookup = new UnsafeNativeDictionary<int3, WaterMeshEntry, UnsafeInt3Hasher, UnsafePersistentAllocator>(100);
            Meshes = new List<WaterMesh>();
            UnusedIDs = new Queue<WaterMeshID>();
            Renderables = new UnsafeReference<UnsafeNativeList<Renderable, UnsafePersistentAllocator>, UnsafePersistentAllocator>(new UnsafeNativeList<Renderable, UnsafePersistentAllocator>(50));
        }

        /// <summary>
        /// Empties the containers but keeps their native allocations for the next session; Planes
        /// is left alone because GetDraws refills it every frame.
        /// </summary>
        public void OnMainMenuLoaded()
        {
            foreach (WaterMesh value in Meshes)
            {
                value.Dispose();
            }

            Meshes.Clear();
            UnusedIDs.Clear();
            MeshesLookup.Clear();
            Renderables.GetRef().Clear();
        }

        public void OnQuit()
        {
            foreach (WaterMesh value in Meshes)
            {
                value.Dispose();
            }

            Meshes.Clear();
            UnusedIDs.Clear();
            Planes.Dispose();
            MeshesLookup.Dispose();
            Renderables.GetRef().Dispose();
            // The inner list is disposed through GetRef first, while the reference holding it is
            // still live.
            Renderables.Dispose();
        }
    }

    public struct WaterMesh
    {
        public int3 Position;
        public Mesh Mesh;

        public WaterMesh(int3 Position, Mesh mesh)
        {
            this.Position = Position;
            Mesh = mesh;
        }

        /// <summary>
        /// Setting Mesh to null changes only this struct copy; other copies, such as the list entry
        /// behind a foreach value, still point at the destroyed mesh.
        /// </summary>
        public void Dispose()
        {
            if (Mesh != null)
            {
                UnityEngine.Object.Destroy(Mesh);
                Mesh = null;
            }
        }
    }

    public struct WaterMeshID
    {
        private int _ID;

        /// <summary>
        /// The ID is stored plus one, so a default struct (_ID 0) is invalid, while new
        /// WaterMeshID(0) stores 1 and reports ID 0.
        /// </summary>
        public bool IsValid => _ID > 0;
        public int ID => _ID - 1;

        public WaterMeshID(int iD)
        {
            this._ID = iD + 1;
        }
    }

    private struct WaterMeshEntry
    {
        public WaterMeshID ID;

        public float3 BoundsMin;
        public float3 BoundsMax;

        public WaterMeshEntry(WaterMeshID iD, float3 boundsMin, float3 boundsMax)
        {
            ID = iD;
            // Pads each side by half a unit: local min (0,0,0) at position (32,0,0) gives
            // BoundsMin (31.5,-0.5,-0.5).
            BoundsMin = boundsMin - 0.5f;
            BoundsMax = boundsMax + 0.5f;
        }
    }

    [BurstCompile(OptimizeFor = OptimizeFor.Performance)]
    private struct FrustumJob : IJob
    {
        public UnsafeNativeArray<Plane, UnsafePersistentAllocator> Planes;
        public UnsafeNativeDictionary<int3, WaterMeshEntry, UnsafeInt3Hasher, UnsafePersistentAllocator> MeshesLookup;
        public float3 Origin;

        public UnsafeReference<UnsafeNativeList<Renderable, UnsafePersistentAllocator>, UnsafePersistentAllocator> Renderables;

        public void Execute()
        {
            ref UnsafeNativeList<Renderable, UnsafePersistentAllocator> result = ref Renderables.GetRef();

            var enumerator = MeshesLookup.GetEnumeratorRaw();
            while (enumerator.MoveNext())
            {
                ref WaterMeshEntry water = ref enumerator.GetCurrentValue();

                // Stored boxes are in global coordinates, so they are shifted by Origin before the
                // plane test.
                if (!Welremex.Math.TestPlanesAABB(Planes, water.BoundsMin - Origin, water.BoundsMax - Origin)) continue;

                // The key minus the origin becomes the draw translation in GetDraws.
                result.Add(new Renderable() { ID = water.ID, FakePos = (float3)enumerator.GetCurrentKey() - Origin });
            }
            return;
        }
    }

    private struct Renderable
    {
        public WaterMeshID ID;
        public Vector3 FakePos;
    }

    private static UnsafeNativeArray<Plane, UnsafePersistentAllocator> Planes;
    private static UnsafeNativeDictionary<int3, WaterMeshEntry, UnsafeInt3Hasher, UnsafePersistentAllocator> MeshesLookup;
    private static List<WaterMesh> Meshes;
    private static Queue<WaterMeshID> UnusedIDs;
    private static UnsafeReference<UnsafeNativeList<Renderable, UnsafePersistentAllocator>, UnsafePersistentAllocator> Renderables;

    public static WaterMeshID StartTracking(int3 position, Mesh mesh)
    {
        // Freed slots are reused first; otherwise an empty placeholder is appended so the indexer
        // assignment below has a slot at Meshes.Count.
        if (!UnusedIDs.TryDequeue(out WaterMeshID id))
        {
            id = new WaterMeshID(Meshes.Count);
            Meshes.Add(new WaterMesh());
        }
        Meshes[id.ID] = new WaterMesh(position, mesh);

        Bounds bounds = mesh.bounds;
        MeshesLookup.Insert(position, new WaterMeshEntry(id, (float3)bounds.min + (float3)position, (float3)bounds.max + (float3)position));

        return id;
    }

    public static void StopTracking(WaterMeshID meshID)
    {
        // The slot is reset instead of removed, so the indices of other IDs stay the same; the
        // caller must not use meshID after this.
        WaterMesh mesh = Meshes[meshID.ID];
        MeshesLookup.Remove(mesh.Position);
        mesh.Dispose();
        Meshes[meshID.ID] = new WaterMesh();
        UnusedIDs.Enqueue(meshID);
    }

    public static void GetDraws(CommandBuffer commandbuffer, Material material)
    {
        // The job only appends, so last frame's results have to be cleared first.
        Renderables.GetRef().Clear();

        FrustumJob job = new FrustumJob
        {
            Origin = FloatingOrigin.OriginFloats,
            Planes = Planes,
            MeshesLookup = MeshesLookup,
            Renderables = Renderables
        };

        Welremex.Math.CalculateFrustumPlanes(Planes);
        JobHandle dependsOn = new JobHandle();
        dependsOn = job.Schedule(dependsOn);
        // Completing at once lets the main thread read the results right away.
        dependsOn.Complete();

        Matrix4x4 mat = Matrix4x4.identity;

        ref UnsafeNativeList<Renderable, UnsafePersistentAllocator> ren = ref Renderables.GetRef();
        for (int i = 0; i < ren.Count; i++)
        {
            ref Renderable renderable = ref ren.GetRef(i);
            // Only the translation column is set, so the mesh keeps identity rotation and scale.
            mat.SetColumn(3, new UnityEngine.Vector4(renderable.FakePos.x, renderable.FakePos.y, renderable.FakePos.z, 1));
            commandbuffer.DrawMesh(Meshes[renderable.ID.ID].Mesh, mat, material);
        }
    }

    public static bool Overlaps(Bounds unityWorldBounds)
    {
        // Transform the given cords from unity coords to elemental and then to global coords
        int3 min = new int3((int3)math.floor((float3)unityWorldBounds.min)) + (int3)FloatingOrigin.Origin;
        int3 max = new int3((int3)math.ceil((float3)unityWorldBounds.max)) + (int3)FloatingOrigin.Origin;

        // Loop through global coords 
        int3 minChunksColumn = min & ~(32 - 1);
        int3 maxChunksColumn = max & ~(32 - 1);

        for (int chunkX = minChunksColumn.x; chunkX <= maxChunksColumn.x; chunkX += 32)
        {
            for (int chunkY = minChunksColumn.y; chunkY <= maxChunksColumn.y; chunkY += 32)
            {
                for (int chunkZ = minChunksColumn.z; chunkZ <= maxChunksColumn.z; chunkZ += 32)
                {
                    int3 chunkCords = new int3(chunkX, chunkY, chunkZ);

                    if (MeshesLookup.TryGetValue(chunkCords, out WaterMeshEntry water))
                    {
                        Bounds bounds = new Bounds();
                        // The stored global box is moved back into Unity space to compare it with
                        // the input bounds.
                        bounds.SetMinMax((Vector3)water.BoundsMin - FloatingOrigin.OriginFloats, (Vector3)water.BoundsMax - FloatingOrigin.OriginFloats);

                        if (bounds.Intersects(unityWorldBounds))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }
}
