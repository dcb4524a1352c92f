/*
 * Maps chunk positions to the renderers that draw them: a terrain renderer wrapper and, when there
 * is water, a water tracking id. WriteMesh replaces whatever a position already had. The removal
 * methods release a chunk's resources before dropping its entry. ChunkRenderer is a struct, so a
 * copy read from the dictionary must be stored back after it changes.
 */
using Welremex;
using Welremex.Collections.Native;
using Welremex.JSON;
using System.Collections.Generic;
using System.Linq;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;

namespace Meshing
{
    public class MeshTrackerSimple
    {
        /// <summary>
        /// Changes made to a copy from Meshes are lost unless the copy is written back, as
        /// WriteMesh does.
        /// </summary>
        struct ChunkRenderer
        {
            WorldRenderer.TerrainRenderWrapper TerrainRenderer;
            WaterMeshTracker.WaterMeshID WaterRendererID;

            public void WriteMesh(Vector3Int chunkPosition, UnityEngine.Mesh meshTerrain, UnityEngine.Mesh meshWater)
            {
                // Any earlier terrain renderer and water tracking for this chunk are released
                // first, so writing twice leaves only one of each.
                Clean();
                if (meshTerrain != null)
                {
                    this.TerrainRenderer = WorldRenderer.GetRenderer();
                    this.TerrainRenderer.Set(meshTerrain, TerrainMaterial.Get(), chunkPosition);
                }

                // With no water mesh the id stays default after Clean, so a later Clean skips
                // StopTracking.
                if(meshWater != null)
                    this.WaterRendererID = WaterMeshTracker.StartTracking((int3)chunkPosition, meshWater);
            }

            public void Clean()
            {
                // The terrain wrapper is released and reset every time; only the water id is
                // guarded by IsValid.
                this.TerrainRenderer.Release();
                this.TerrainRenderer = default(WorldRenderer.TerrainRenderWrapper);

                if (this.WaterRendererID.IsValid)
                {
                    WaterMeshTracker.StopTracking(this.WaterRendererID);
                    this.WaterRendererID = default(WaterMeshTracker.WaterMeshID);
                }
            }

            public void OnNewOrigin(Vector3Int chunkPosition)
            {
                // Only the terrain renderer is repositioned here; water tracking is left as it is.
                this.TerrainRenderer.UpdatePosition(chunkPosition);
            }
        }

        Dictionary<Vector3Int, ChunkRenderer> Meshes { get; } = new Dictionary<Vector3Int, ChunkRenderer>();

        public void Dispose()
        {
            // Each renderer is cleaned, but the entries stay in Meshes.
            foreach (ChunkRenderer val in Meshes.Values)
            {
                val.Clean();
            }
        }

        public void RemoveMeshFromMesher(int3 position)
        {
            if (Meshes.TryGetValue((Vector3Int)position, out ChunkRenderer renderer))
            {
                renderer.Clean();
                Meshes.Remove((Vector3Int)position);
            }
        }

        public void RemoveMeshesOutside(int3 minKeep, int3 maxKeep)
        {
            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int3> outside = new List<int3>();
            foreach(KeyValuePair<Vector3Int, ChunkRenderer> val in Meshes)
            {
                int3 p = (int3)val.Key;
                // For example, with minKeep (0,0,0) and maxKeep (64,64,64), key (96,0,0) has x >
                // 64 and is removed.
                if (math.any(p < minKeep | p > maxKeep))
                {
                    val.Value.Clean();
                    outside.Add(p);
                }
            }

            foreach(int3 o in outside)
            {
                Meshes.Remove((Vector3Int)o);
            }
        }

        public void RemakeAllMeshes()
        {
            foreach (KeyValuePair<Vector3Int, ChunkRenderer> val in Meshes)
            {
                val.Value.Clean();
            }

            // The keys are copied before Clear so they can still be queued after the dictionary is
            // emptied.
            List<Vector3Int> meshes = Meshes.Keys.ToList();
            Meshes.Clear();

            //not ideal to convert positions / just write out a full chunk mesh request
            foreach (Vector3Int pos in meshes)
            {
                ChunkManager.QueueMeshBlockEdited(pos.Add(1, 1, 1));
            }
        }

        public void RemoveMeshArea(int3 positionMin, int3 positionMaxInclusive)
        {
            // Each axis moves in steps of 32 from positionMin, so only keys on that grid are
            // checked; min (0,0,0) to max (64,0,0) visits x = 0, 32 and 64.
            for(int cx = positionMin.x; cx <= positionMaxInclusive.x; cx += 32)
            {
                for (int cy = positionMin.y; cy <= positionMaxInclusive.y; cy += 32)
                {
                    for (int cz = positionMin.z; cz <= positionMaxInclusive.z; cz += 32)
                    {
                        Vector3Int key = new Vector3Int(cx, cy, cz);
                        if (Meshes.TryGetValue(key, out ChunkRenderer renderer))
                        {
                            renderer.Clean();
                            Meshes.Remove(new Vector3Int(cx, cy, cz));
                        }
                    }
                }
            }
        }

        public void OnNewOrigin()
        {
            foreach (KeyValuePair<Vector3Int, ChunkRenderer> val in Meshes)
            {
                val.Value.OnNewOrigin(val.Key);
            }
        }

        public void WriteMesh(Vector3Int position, UnityEngine.Mesh meshTerrain, UnityEngine.Mesh meshWater)
        {
            if (!Meshes.TryGetValue(position, out ChunkRenderer renderer))
            {
                renderer = new ChunkRenderer();
            }

            renderer.WriteMesh(position, meshTerrain, meshWater);

            // The renderer is stored back because it is a struct and was changed as a copy.
            Meshes[position] = renderer;
        }
    }
}
