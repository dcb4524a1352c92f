/*
 * Holds one mesh's vertex and index lists, filled off the main thread, with local bounds, and
 * copies them into a Unity Mesh.MeshData. Each vertex is a float3 position followed by a uint that
 * goes to TexCoord0 as a raw UInt32. SetTo sets the vertex buffer layout before reading the vertex
 * data, copies the vertices, does the same for the indices, then describes one triangle submesh
 * with the stored bounds. Dispose releases both lists.
 */
using Welremex;
using Welremex.Collections.Native;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Profiling;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using BoundsRalreDex = Welremex.BoundsPip;

namespace Meshing
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MeshBuffersNativeStruct<TAlloc> : IDisposable where TAlloc : struct, IUnsafeAllocator
    {
        public UnsafeNativeList<Vertex, TAlloc> Vertices;
        public UnsafeNativeList<uint, TAlloc> Indices;

        public BoundsRalreDex VertexLocalBounds;

        /// <summary>
        /// The field order must match the descriptors in SetTo: Position as three Float32 values
        /// (12 bytes), then LUT as one UInt32.
        /// </summary>
        public struct Vertex
        {
            public float3 Position;
            public uint LUT;
        }

        /// <summary>
        /// Only the vertex list is checked; the index list is assumed to be allocated alongside it.
        /// </summary>
        public bool IsAllocated => Vertices.IsAllocated;

        public void SetBoundsTo(Mesh mesh)
        {
            mesh.bounds = VertexLocalBounds.UnityBounds;
        }

        public MeshBuffersNativeStruct(int vertCount, int indexCount)
        {
            Vertices = new UnsafeNativeList<Vertex, TAlloc>(vertCount);
            Indices = new UnsafeNativeList<uint, TAlloc>(indexCount);
            // Bounds start as default and stay so until the caller fills them.
            VertexLocalBounds = default(BoundsRalreDex);
        }

        ///<summary>
        ///Code that should be run on the main thread rather than the job.
        ///</summary>
        public void SetTo(Mesh.MeshData mesh, ProfilerMarker copyDataMarker)
        {
            var vertexParams = new NativeArray<VertexAttributeDescriptor>(2, Allocator.Temp, NativeArrayOptions.ClearMemory);

            vertexParams[0] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
            vertexParams[1] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.UInt32, 1, 0);

            // This sizes the mesh vertex buffer to Vertices.Count, so it must run before
            // GetVertexData.
            mesh.SetVertexBufferParams(Vertices.Count, vertexParams);
            vertexParams.Dispose();

            NativeArray<Vertex> vertexData = mesh.GetVertexData<Vertex>();

            // Only the first Vertices.Count elements are copied.
            UnsafeNativeArrayUtility.Copy(Vertices.BorrowArray(), 0, vertexData, 0, Vertices.Count);

            mesh.SetIndexBufferParams(Indices.Count, IndexFormat.UInt32);
            NativeArray<uint> indexData = mesh.GetIndexData<uint>();
            UnsafeNativeArrayUtility.Copy(Indices.BorrowArray(), 0, indexData, 0, Indices.Count);

            mesh.subMeshCount = 1;

            Bounds bound = VertexLocalBounds.UnityBounds;

            var submeshdescriptor = new SubMeshDescriptor
            {
                indexStart = 0,
                indexCount = Indices.Count,
                topology = MeshTopology.Triangles,
                baseVertex = 0,
                bounds = bound,
                firstVertex = 0,
                vertexCount = Vertices.Count,
            };

            // DontRecalculateBounds keeps the stored VertexLocalBounds on the submesh; the
            // mesh-level bounds are set only through SetBoundsTo.
            mesh.SetSubMesh(0, submeshdescriptor, MeshUpdateFlags.DontRecalculateBounds);
        }

        public void Dispose()
        {
            Vertices.Dispose();
            Indices.Dispose();
        }
    }
}
